/*
 * Shows and changes the state of a Windows kill switch through a WindowsGuard instance. The state
 * is read when the window opens and on a 5-second background timer, while EnableGuard and
 * DisableGuard change it off the UI thread and then read it back. The guardChanging, guardPolling
 * and closing flags keep polls from overlapping with each other or with a change. guardGeneration
 * lets a poll that began before a change discard its stale result.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The kill-switch state is read when the window opens and then every 5 seconds on the UI
    /// dispatcher, so changes made outside Dalneto still show up.
    /// </summary>
    private void InitializeGuard()
    {
        GuardController = new WindowsGuard();
        Opened += async (_, _) => await RefreshGuardStateAsync();
        guardTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, async (_, _) => await RefreshGuardStateAsync());
        guardTimer.Start();
    }

    internal async Task RefreshGuardStateAsync()
    {
        // Skipping while a read is still pending keeps slow ReadState calls from piling up under
        // the 5-second timer.
        if (closing || guardChanging || guardPolling || GuardController == null) return;
        guardPolling = true;
        long generation = guardGeneration;
        try
        {
            var observed = await Task.Run(GuardController.ReadState);
            // A stale poll is dropped: if a poll starts at generation 3 and Enable raises it to 4
            // before the read returns, the observed value is never applied.
            if (!closing && !guardChanging && generation == guardGeneration) { guardState = observed; UpdateGuardUi(); }
        }
        finally { guardPolling = false; }
    }

    private void UpdateGuardUi()
    {
        GuardStatus.Text = guardState switch
        {
            GuardState.On => L10n.Text("Защита включена. Без VPN интернет заблокирован, даже после закрытия Dalneto."),
            GuardState.Partial => L10n.Text("Набор правил неполный. Восстановите защиту или отключите её."),
            GuardState.Unavailable => L10n.Text("Windows не предоставила доступ к состоянию защиты."),
            _ => L10n.Text("Kill Switch выключен.")
        };
        EnableGuardButton.IsEnabled = !guardChanging;
        // Disable stays available for Partial and Unavailable as well, so an incomplete rule set
        // can still be removed.
        DisableGuardButton.IsEnabled = !guardChanging && guardState != GuardState.Off;
    }

    private async void EnableGuard(object? sender, RoutedEventArgs e)
    {
        if (guardChanging || busy || GuardController == null) return;
        if (!isAdministrator()) { GuardStatus.Text = L10n.Text("Перезапустите Dalneto с правами администратора."); return; }
        if (engine.State != ConnectionState.Connected || activeMode != ConnectionMode.Tun)
        {
            GuardStatus.Text = L10n.Text("Сначала подключите TUN в Dalneto. После включения защиты обычный интернет будет заблокирован при обрыве.");
            return;
        }
        guardChanging = true;
        // Bumping the generation invalidates any poll already in flight.
        guardGeneration++;
        string? failure = null;
        UpdateGuardUi();
        try
        {
            await Task.Run(GuardController.Enable);
            guardState = await Task.Run(GuardController.ReadState);
            // A Partial or other non-On result after Enable counts as failure; the
            // ProfileException only carries this message to the catch below.
            if (guardState != GuardState.On) throw new ProfileException(L10n.Text("Windows не подтвердила все правила защиты."));
        }
        catch (ProfileException ex) { failure = ex.Message; }
        catch { failure = L10n.Text("Windows отклонила изменение правил защиты. Проверьте состояние перед продолжением."); }
        finally
        {
            guardChanging = false;
            // Reading again here, whatever happened above, makes the shown state match what
            // Windows reports even after a failed change.
            guardState = await Task.Run(GuardController.ReadState);
            UpdateGuardUi();
            if (failure != null) GuardStatus.Text += " " + failure;
        }
    }

    private async void DisableGuard(object? sender, RoutedEventArgs e)
    {
        if (guardChanging || GuardController == null) return;
        guardChanging = true;
        guardGeneration++;
        string? failure = null;
        UpdateGuardUi();
        try { await Task.Run(GuardController.Disable); guardState = await Task.Run(GuardController.ReadState); }
        catch { failure = L10n.Text("Не удалось отключить защиту. Нужны права администратора."); }
        finally
        {
            guardChanging = false;
            guardState = await Task.Run(GuardController.ReadState);
            UpdateGuardUi();
            if (failure != null) GuardStatus.Text += " " + failure;
        }
    }
}
