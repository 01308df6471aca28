/*
 * Starts an elevated restart for tunnel mode: it commits the requested preferences, launches off
 * the UI thread, then closes on success or restores the earlier preferences on failure.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System.Net.NetworkInformation;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private async Task TryRestartInTunModeAsync(bool connect)
    {
        // Blocks overlap with busy work, closing or another elevation.
        if (busy || closing || elevating) return;
        var original = saved;
        // Only a connecting restart switches Mode to Tun.
        var requested = connect ? saved with { Mode = ConnectionMode.Tun } : saved;
        if (!CommitPreferences(requested)) return;
        elevating = true;
        ModalRestartButton.IsEnabled = ModalAcknowledge.IsEnabled = false;
        try
        {
            var started = await Task.Run(() => ElevationLauncher(connect));
            // A false result is handled like a thrown failure.
            if (!started) throw new InvalidOperationException();
            quitRequested = true;
            Close();
        }
        catch
        {
            CommitPreferences(original);
            if (!closing)
            {
                UpdateModeUi(saved.Mode);
                ModalStatus.Text = L10n.Text("Перезапуск отменён. Можно повторить или продолжить в режиме прокси.");
                Notice.Text = ModalStatus.Text;
            }
        }
        finally
        {
            elevating = false;
            // Re-enabled only if the window is still open.
            if (!closing) ModalRestartButton.IsEnabled = ModalAcknowledge.IsEnabled = true;
        }
    }
}
