/*
 * Handles the main window's secondary features: subscription expiry and traffic alerts, the
 * diagnostics report, restarting with administrator rights, sleep and wake recovery, favorites,
 * checking every server, and the modal used for messages and subscription import. These flows
 * share the window's fields. User-started work stores its task in activeOperation and its
 * cancellation source in action, so suspend can cancel it and then wait for it. Power events chain
 * through powerOperation, so a resume always awaits the suspend before it. Delegate-valued members
 * (NotificationSink, ReportSaver, ClipboardReader, ElevationLauncher) stand in for platform
 * behaviour, and InitializeFeatures must run to wire the Opened and KeyDown handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds at most one expiry event and one traffic event, then sends each through
    /// NotificationSink unless the same kind was sent for the active subscription within the last
    /// 24 hours. For example, with NotifyDays 3 and an end date 2.3 days away, the text rounds the
    /// days up to 3. With 100 units total and 95 used, 5% remains, which is at or below a 10%
    /// threshold.
    /// </summary>
    internal void CheckSubscriptionNotifications()
    {
        // Stays silent while settings are loading, while the window is closing, when alerts are
        // off, or when no sink is set.
        if (loading || closing || !saved.NotifySubscription || NotificationSink is null) return;
        var now = SubscriptionClock();
        var events = new List<(string Key, string Text)>();
        // One comparison with now picks between "expired" (end already passed) and "expiring" (end
        // falls inside the NotifyDays window).
        if (saved.ExpiresAt is { } end && end <= now.AddDays(saved.NotifyDays))
            events.Add((end <= now ? "expired" : "expiring", end <= now ? L10n.Text("Срок подписки истёк. Откройте подписку, чтобы связаться с провайдером.") : L10n.Format("Подписка заканчивается через {0:0} дн.", Math.Ceiling((end - now).TotalDays))));
        if (saved.UsedBytes is { } used && saved.TotalBytes is { } total && total > 0)
        {
            // Usage above the total is clamped to zero remaining, so the percentage never goes
            // negative. The total > 0 guard prevents a division by zero.
            var remaining = Math.Max(0, total - used);
            if (remaining * 100d / total <= saved.NotifyTrafficPercent)
                events.Add((used >= total ? "exhausted" : "traffic", used >= total ? L10n.Text("Трафик подписки закончился.") : L10n.Format("Остаток трафика подписки — меньше {0}%.", saved.NotifyTrafficPercent)));
        }
        foreach (var item in events)
        {
            // Keying by subscription id plus kind keeps "expiring", "expired", "traffic" and
            // "exhausted" throttled separately, and keeps each subscription separate.
            var key = saved.ActiveSubscriptionId + "-" + item.Key;
            if (saved.NotificationHistory.TryGetValue(key, out var sent) && sent > now.AddHours(-24)) continue;
            try
            {
                // When the sink returns false, nothing is recorded, so the next check tries that
                // event again.
                if (!NotificationSink(L10n.Text("Dalneto · Подписка"), item.Text)) continue;
                // Prunes the history to entries from the last 7 days and keeps the newest 39. With
                // the new key added, it holds at most 40 entries.
                var history = saved.NotificationHistory.Where(p => p.Value > now.AddDays(-7)).OrderByDescending(p => p.Value).Take(39)
                    .ToDictionary(p => p.Key, p => p.Value);
                history[key] = now;
                // Commits after each sent event, so an earlier success stays recorded even if a
                // later event throws. The empty catch keeps one failure from stopping the loop.
                CommitPreferences(saved with { NotificationHistory = history });
            }
            catch { }
        }
    }
    /// <summary>
    /// When set, SaveDiagnostics passes it the suggested file name and the ZIP bytes instead of
    /// opening a save picker. The result reports whether the file was written.
    /// </summary>
    internal Func<string, byte[], Task<bool>>? ReportSaver { get; set; }

    private void ShowDiagnostics(object sender, RoutedEventArgs e)
    {
        // The snapshot is kept in diagnosticPreview, so the export writes exactly the events the
        // user previewed.
        diagnosticPreview = DiagnosticJournal.Current.Create(new(
            saved.Mode.ToString(), engine.State.ToString(), saved.Servers.Count, saved.AutoRecover,
            saved.SubscriptionUpdateHours > 0));
        DiagnosticsPreview.Text = DiagnosticJournal.Preview(diagnosticPreview);
        DiagnosticsSummary.Text = L10n.Format("{0} событий · последние 7 дней · без личных ключей",
            diagnosticPreview.Events.Count);
        // The consent wording appears only when a report URL is configured and the stored consent
        // was given for that same URL.
        DiagnosticsStatus.Text = saved.AutomaticReportConsent?.Endpoint == ProductIdentity.Current.ReportUrl &&
            ProductIdentity.Current.ReportUrl is not null
            ? L10n.Text("Только версия приложения, система, режим соединения и коды ошибок. Без ссылок подписок, ключей, адресов серверов и истории сайтов. Не чаще раза в час. Можно отключить в любой момент.")
            : L10n.Text("Отчёт остаётся на вашем устройстве, пока вы сами его не отправите.");
        UpdateAutomaticReportsUi();
        UpdateDeliveryUi();
        SetPage("diagnostics");
    }

    /// <summary>
    /// The button is disabled for the whole export so a second click cannot start a parallel save.
    /// The finally block re-enables it on every path.
    /// </summary>
    private async void SaveDiagnostics(object sender, RoutedEventArgs e)
    {
        if (diagnosticPreview is null) return;
        SaveDiagnosticsButton.IsEnabled = false;
        try
        {
            var bytes = DiagnosticJournal.Export(diagnosticPreview);
            // The name carries the UTC time to the second, so repeated exports suggest distinct
            // file names.
            var name = $"Dalneto-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
            bool written;
            if (ReportSaver is not null) written = await ReportSaver(name, bytes);
            else
            {
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = L10n.Text("Сохранить отчёт Dalneto"), SuggestedFileName = name, DefaultExtension = "zip",
                    FileTypeChoices = [new(L10n.Text("Архив отчёта")) { Patterns = ["*.zip"] }], ShowOverwritePrompt = true
                });
                // A cancelled picker returns null. That leaves written false, so the status and
                // journal stay unchanged.
                written = file is not null;
                if (file is not null) await using (var stream = await file.OpenWriteAsync()) await stream.WriteAsync(bytes);
            }
            if (written)
            {
                // Recorded only after a successful write, so this event appears in the next
                // preview.
                DiagnosticJournal.Current.Record(DiagnosticCode.ReportExported);
                DiagnosticsStatus.Text = L10n.Text("Отчёт сохранён. Прикрепите ZIP-файл к обращению в поддержку.");
            }
        }
        catch (Exception reportError)
        {
            // Failures from the saver delegate, the picker or the stream write all land here with
            // the exception attached.
            DiagnosticJournal.Current.Record(DiagnosticCode.ReportFailed, reportError);
            DiagnosticsStatus.Text = L10n.Text("Не удалось сохранить отчёт. Выберите другую папку.");
        }
        finally { SaveDiagnosticsButton.IsEnabled = true; }
    }

    /// <summary>
    /// ShowDiagnostics rebuilds the now-empty preview and sets its own status first. The cleared
    /// message is written afterwards so it replaces that status.
    /// </summary>
    private void ClearDiagnostics(object sender, RoutedEventArgs e)
    {
        DiagnosticJournal.Current.Clear();
        ShowDiagnostics(sender, e);
        DiagnosticsStatus.Text = L10n.Text("История технических событий очищена.");
    }

    /// <summary>
    /// Turns the message modal into a restart prompt. PresentModal restores the icon, button style
    /// and hidden restart button the next time any modal opens.
    /// </summary>
    private void ShowElevationPrompt()
    {
        ShowMessage(L10n.Text("Нужен перезапуск Dalneto"),
            L10n.Text("Чтобы включить VPN для всего компьютера, Dalneto нужны права администратора. Перезапустите приложение и подтвердите запрос Windows. Перезагружать компьютер не нужно."));
        ModalIcon.Kind = "refresh";
        ModalAcknowledge.Classes.Set("primary", false);
        ModalRestartButton.IsVisible = true;
        ModalAcknowledge.Content = L10n.Text("Позже");
        ModalRestartButton.Focus(NavigationMethod.Unspecified);
    }

    private async void ConfirmElevation(object sender, RoutedEventArgs e) => await TryRestartInTunModeAsync(true);

    /// <summary>
    /// This path restarts without reconnecting afterwards, unlike ConfirmElevation, which passes
    /// true.
    /// </summary>
    private async void RestartAsAdmin(object sender, RoutedEventArgs e) => await RestartElevatedAsync(false);
    /// <summary>
    /// Cancels pending work, disconnects and stops the guard, ignoring any failure so the relaunch
    /// still goes ahead. The connect flag is set before ElevationLauncher runs. If the launch
    /// fails, savedConnection is reset and a message asks the user to start the app as
    /// administrator.
    /// </summary>
    private async Task RestartElevatedAsync(bool connect)
    {
        action?.Cancel();
        recoveryAction?.Cancel();
        try { await engine.DisconnectAsync(); }
        catch { }
        try { await GuardController!.StopAsync(); } catch { }
        wantsConnection = connect;
        if (connect) savedConnection = true;
        if (!ElevationLauncher(connect))
        {
            savedConnection = false;
            ShowMessage(L10n.Text("Не удалось перезапустить"), L10n.Text("Откройте Dalneto через меню «Пуск» с помощью «Запуск от администратора»."));
            return;
        }
        // The elevating flag makes DismissModal ignore every close request from here on.
        // quitRequested lets Close() proceed as a real exit.
        elevating = true;
        quitRequested = true;
        Close();
    }

    /// <summary>
    /// When set, PasteAsync reads through this delegate instead of the window clipboard.
    /// </summary>
    internal Func<Task<string?>>? ClipboardReader { get; set; }
    /// <summary>
    /// True only while ResumeAsync is in its retry phase.
    /// </summary>
    internal bool IsRecovering => resuming;
    private void InitializeFeatures()
    {
        AutoRecover.IsChecked = saved.AutoRecover;
        InitializeAutomaticSelection();
        AutoSelectButton.Classes.Set("selected", saved.AutomaticSelection);
        Opened += (_, _) =>
        {
            // Power callbacks are posted to the UI thread, so HandlePower and the recovery it
            // starts run there.
            powerNotifications = new PowerNotifications(resume => Dispatcher.UIThread.Post(() => HandlePower(resume)));
            // Only warns about a conflicting adapter; it does not block connecting.
            if (activeTunnel() is { } conflict)
                ShowMessage(L10n.Text("Обнаружен другой VPN"),
                    L10n.Format("Активен адаптер «{0}». Перед подключением TUN отключите другой VPN. Режим прокси может работать поверх него.", conflict));
            if (!powerNotifications.Registered) Notice.Text = L10n.Text("Windows не предоставила события сна. Автовосстановление недоступно.");
        };
        KeyDown += (_, e) =>
        {
            // Ctrl+F and Ctrl+D work only while no modal is open, and Escape acts only while one
            // is open.
            if (!ModalOverlay.IsVisible && e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F)
            {
                SetPage("connection"); ServerSearch.Focus(); e.Handled = true;
            }
            else if (!ModalOverlay.IsVisible && e.KeyModifiers == KeyModifiers.Control && e.Key == Key.D)
            {
                ToggleFavorite(null, new()); e.Handled = true;
            }
            else if (e.Key == Key.Escape && ModalOverlay.IsVisible)
            {
                DismissModal(null, new()); e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The suspended flag drops repeated suspend or resume signals, so each transition is handled
    /// once.
    /// </summary>
    internal void HandlePower(bool resume)
    {
        if (closing) return;
        if (!resume)
        {
            if (suspended) return;
            DiagnosticJournal.Current.Record(DiagnosticCode.PowerSuspend);
            suspended = true;
            // Suspend cancels the subscription update, any recovery in progress and the user's
            // current action before disconnecting.
            CancelSubscriptionUpdate();
            resumeCancellation?.Cancel();
            action?.Cancel();
            recoveryAction?.Cancel();
            // Passing activeOperation and the previous powerOperation makes the disconnect wait
            // until the cancelled work and earlier power handling finish.
            powerOperation = SuspendAsync(activeOperation, powerOperation);
        }
        else
        {
            if (!suspended) return;
            DiagnosticJournal.Current.Record(DiagnosticCode.PowerResume);
            suspended = false;
            var previous = powerOperation;
            // Resume awaits the previous power task, so reconnecting never overlaps the suspend's
            // disconnect.
            powerOperation = ResumeAsync(previous);
        }
    }

    /// <summary>
    /// Every exception is caught here, so the chained powerOperation task never faults. The user
    /// only sees a notice.
    /// </summary>
    private async Task SuspendAsync(Task? pending, Task? previous)
    {
        try
        {
            if (pending is not null) await pending;
            if (previous is not null) await previous;
            if (!closing) await engine.DisconnectAsync();
        }
        catch
        {
            if (!closing) Notice.Text = L10n.Text("Соединение будет проверено после пробуждения.");
        }
    }

    /// <summary>
    /// Tries up to four reconnects within 90 seconds overall. The waits before the attempts are 1,
    /// 3, 6 and 9 seconds, 19 seconds in total. A null reason falls back to the sleep wording.
    /// </summary>
    private async Task ResumeAsync(Task? pending, string? reason = null)
    {
        reason ??= L10n.Text("сна");
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            // The source is published so that suspend and turning auto-recovery off can cancel
            // this recovery.
            resumeCancellation = cancellation;
            if (pending is not null) await pending;
            // If the user no longer wants a connection, or auto-recovery is off, it stops without
            // retrying. The finally block still runs.
            if (closing || suspended || !wantsConnection || !saved.AutoRecover) return;
            measurements.Clear();
            resuming = true;
            SetBusy(true);
            for (var attempt = 0; attempt < 4; attempt++)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The delay uses attempt * 3 after the first try: attempt 2 waits 6 seconds.
                await RecoveryDelay(TimeSpan.FromSeconds(attempt == 0 ? 1 : attempt * 3), cancellation.Token);
                if (closing || suspended || !wantsConnection) return;
                // Stops quietly if the saved mode is no longer allowed.
                if (!ModeAllowed(saved.Mode))
                    return;
                DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryAttempt);
                Notice.Text = L10n.Format("Восстанавливаем соединение после {0}… {1}/4", reason, attempt + 1);
                try
                {
                    activeProfile = await ResolveAsync(Selected, cancellation.Token);
                    activeMode = saved.Mode;
                    await ConnectConfiguredAsync(activeProfile, activeMode == ConnectionMode.Tun,
                        saved.BypassLan, cancellation.Token, activeMode == ConnectionMode.Proxy);
                    // If the user disconnected or the overall timeout fired while connecting, the
                    // new connection is torn down rather than kept.
                    if (!wantsConnection || cancellation.IsCancellationRequested)
                    {
                        await engine.DisconnectAsync();
                        return;
                    }
                    DiagnosticJournal.Current.Record(DiagnosticCode.RecoverySucceeded);
                    Notice.Text = L10n.Format("Соединение восстановлено после {0}.", reason);
                    return;
                }
                catch (Exception error) when (error is ProfileException or OperationCanceledException)
                {
                    // A profile or cancellation error from a single attempt leads to the next
                    // attempt, unless the overall token fired. Any other exception goes to the
                    // general catch.
                    cancellation.Token.ThrowIfCancellationRequested();
                }
            }
            // Reached only after all four attempts failed without cancellation.
            ShowMessage(L10n.Text("Не удалось восстановить VPN"), L10n.Text("Сеть или сервер ещё недоступны. Нажмите круглую кнопку питания, чтобы повторить."));
        }
        catch (OperationCanceledException)
        {
            if (!closing && !suspended) Notice.Text = L10n.Text("Восстановление соединения остановлено.");
        }
        catch
        {
            if (!closing) Notice.Text = L10n.Text("Восстановить соединение не удалось. Повторите подключение.");
        }
        finally
        {
            // A newer recovery may have replaced the field, so it is cleared only if it still
            // points at this source.
            if (ReferenceEquals(resumeCancellation, cancellation)) resumeCancellation = null;
            resuming = false;
            // Restarts the subscription schedule that the suspend cancelled.
            if (!closing) { SetBusy(false); ProcessSubscriptionSchedule(); }
        }
    }
    private void RecoveryChanged(object? s, RoutedEventArgs e)
    {
        if (loading) return;
        saved = saved with { AutoRecover = AutoRecover.IsChecked == true };
        // Turning the option off cancels a recovery already in progress.
        if (!saved.AutoRecover) resumeCancellation?.Cancel();
        TrySave();
    }
    private IVpnEngine CreateProbe()
    {
        // Each call returns a new engine configured with the current network policy.
        // ServerSelection receives this method as its factory.
        var probe = probeFactory();
        probe.Configure(saved.NetworkPolicy);
        return probe;
    }
    private void ToggleFavorite(object? s, RoutedEventArgs e)
    {
        var item = Selected;
        if (item is null) return;
        var favorites = saved.FavoriteIds.ToHashSet();
        // Add returns false when the id is already present, so the same call adds or removes it.
        // Rebuilding from a set may reorder the favorites.
        if (!favorites.Add(item.Id)) favorites.Remove(item.Id);
        saved = saved with { FavoriteIds = [.. favorites] };
        TrySave();
        FilterServers();
    }
    private void UpdateFavorite()
    {
        var favorite = Selected is not null && saved.FavoriteIds.Contains(Selected.Id);
        FavoriteButton.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = {
            new DalnetoIcon { Kind = "star", Width = 16, Height = 16, Stroke = Brush.Parse("#F5BD32"), Opacity = favorite ? 1 : .75 },
            new TextBlock { Text = L10n.Text(favorite ? "★  В избранном" : "☆  В избранное").TrimStart('★', '☆', ' '), VerticalAlignment = VerticalAlignment.Center } } };
        Avalonia.Automation.AutomationProperties.SetName(FavoriteButton, L10n.Text(favorite ? "★  В избранном" : "☆  В избранное"));
    }
    private async void CheckAllServers(object? s, RoutedEventArgs e)
    {
        // Pressing the button again while a check is running cancels that check instead of
        // starting another.
        if (probing) { action?.Cancel(); return; }
        if (busy || closing || saved.Servers.Count == 0) return;
        activeOperation = CheckAllAsync();
        await activeOperation;
    }
    private async Task CheckAllAsync()
    {
        probing = true;
        action = new();
        SetBusy(true);
        try
        {
            // The progress callback updates the notice with done/total as each server answers.
            var checks = await new ServerSelection(CreateProbe).MeasureAsync(saved.Servers, action.Token,
                (done, total) => Notice.Text = L10n.Format("Проверяем серверы… {0}/{1}", done, total));
            stability.Record(checks);
            // New results overwrite older measurements for the same profile id.
            foreach (var check in checks) measurements[check.Profile.Id] = check;
            // The total counts distinct leaf profiles, since groups are expanded through Leaves()
            // and deduplicated by Id.
            Notice.Text = L10n.Format("Ответили {0} из {1}. Быстрые серверы подняты выше.", checks.Count(c => c.Available), saved.Servers.SelectMany(p => p.Leaves()).DistinctBy(p => p.Id).Count());
            FilterServers();
        }
        catch (OperationCanceledException) { Notice.Text = L10n.Text("Проверка остановлена."); }
        catch { Notice.Text = L10n.Text("Не удалось завершить проверку пинга."); }
        finally { action?.Dispose(); action = null; probing = false; SetBusy(false); }
    }
    /// <summary>
    /// Resets every part of the modal that the delete, update and elevation flows may have changed.
    /// It remembers the focused element so DismissModal can restore it.
    /// </summary>
    private void PresentModal(string title, string description, bool import)
    {
        ModalDeleteButton.IsVisible = false; pendingDeleteId = null;
        ModalUpdateArea.IsVisible = false;
        previousFocus = FocusManager?.GetFocusedElement();
        ModalIcon.Kind = import ? "plus" : "shield";
        ModalAcknowledge.Classes.Set("primary", true);
        ModalRestartButton.IsVisible = false;
        ModalAcknowledge.Content = L10n.Text("Понятно");
        ModalTitle.Text = title; ModalDescription.Text = description;
        ModalInputArea.IsVisible = import; ModalAcknowledge.IsVisible = !import;
        ModalCancel.IsVisible = import; ModalStatus.Text = ""; ModalInput.Text = "";
        // Disabling the main content keeps keyboard and pointer input inside the modal.
        ModalOverlay.IsVisible = true; MainContent.IsHitTestVisible = false; MainContent.IsEnabled = false;
        (import ? PasteButton : ModalAcknowledge).Focus(NavigationMethod.Unspecified);
    }
    private void ShowMessage(string title, string description) => PresentModal(title, description, false);
    private void DismissModal(object? s, RoutedEventArgs e)
    {
        // The modal cannot be dismissed once a restart is under way. While busy, Escape or Cancel
        // stops the operation instead of closing the modal; a clipboard read still pending finds
        // the modal closed and drops its text.
        if (elevating) return;
        if (busy) { action?.Cancel(); return; }
        ModalOverlay.IsVisible = false; MainContent.IsHitTestVisible = true; MainContent.IsEnabled = true; ModalInput.Text = "";
        previousFocus?.Focus(NavigationMethod.Unspecified); previousFocus = null;
        // Any pending update offer is shown only after the modal has closed.
        Dispatcher.UIThread.Post(TryPresentUpdateOffer);
    }
    internal void OpenAddForTest() => AddSubscriptionDialog(null, new());
    private async void AddSubscriptionDialog(object? s, RoutedEventArgs e)
    {
        if (busy || refreshingSubscription || closing) return;
        // Uses a non-explicit paste: a link in the clipboard is imported at once, and an empty
        // clipboard shows no status message.
        PresentModal(L10n.Text("Добавить подписку"),
            L10n.Text("Вставьте ссылку от провайдера. Если она уже в буфере, Dalneto добавит её автоматически."), true);
        activeOperation = PasteAsync(false);
        await activeOperation;
    }
    private async void OpenPasteDialog(object? s, RoutedEventArgs e)
    {
        if (busy || refreshingSubscription || closing) return;
        PresentModal(L10n.Text("Добавить подписку"),
            L10n.Text("Вставьте ссылку от провайдера. Если она уже в буфере, Dalneto добавит её автоматически."), true);
        // Uses an explicit paste, so the user is told when the clipboard holds nothing usable.
        activeOperation = PasteAsync(true);
        await activeOperation;
    }
    private async void PasteSubscription(object? s, RoutedEventArgs e)
    {
        if (busy || clipboardReading) return;
        activeOperation = PasteAsync(true);
        await activeOperation;
    }
    private async Task PasteAsync(bool explicitPaste)
    {
        clipboardReading = true;
        try
        {
            // Each clipboard read is limited to 3 seconds. On timeout, WaitAsync throws and the
            // catch shows the "clipboard unavailable" message.
            var text = ClipboardReader is not null
                ? await ClipboardReader().WaitAsync(TimeSpan.FromSeconds(3))
                : Clipboard is null ? null : await Clipboard.TryGetTextAsync().WaitAsync(TimeSpan.FromSeconds(3));
            // The user may have closed the modal while the read was pending, in which case the
            // text is dropped.
            if (closing || !ModalOverlay.IsVisible) return;
            if (text is not null && LooksLikeSubscription(text))
            {
                // Cleared before the import so the flag covers only the clipboard read.
                clipboardReading = false;
                await ImportModalAsync(text);
                return;
            }
            if (explicitPaste) ModalStatus.Text = L10n.Text("В буфере нет ссылки или конфигурации. Введите её вручную.");
        }
        catch
        {
            if (!closing) ModalStatus.Text = L10n.Text("Буфер недоступен. Вставьте ссылку вручную.");
        }
        finally
        {
            clipboardReading = false;
        }
    }
    internal static bool LooksLikeSubscription(string value)
    {
        // The raw length is checked before normalizing, so oversized input is rejected without
        // further work.
        if (value.Length > SubscriptionParser.MaxBytes) return false;
        value = SubscriptionInputNormalizer.Normalize(value);
        return new[] { "https://", "vless://", "vmess://", "trojan://", "ss://", "happ://add/" }
            .Any(p => value.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || ((value.StartsWith('{') || value.StartsWith('[')) && value.Contains("\"outbounds\"", StringComparison.Ordinal));
    }
    private async void ManualImport(object? s, RoutedEventArgs e)
    {
        if (busy || clipboardReading) return;
        // A null text box is imported as an empty string.
        activeOperation = ImportModalAsync(ModalInput.Text ?? "");
        await activeOperation;
    }
    private async Task ImportModalAsync(string text)
    {
        await ImportAsync(text);
        if (closing) return;
        // The status copies the import notice and, on success, adds at most the first two warning
        // lines.
        ModalStatus.Text = Notice.Text + (lastImportSucceeded && !string.IsNullOrEmpty(ImportWarnings.Text) ? "\n" + string.Join("\n", ImportWarnings.Text.Split('\n').Take(2)) : "");
        if (lastImportSucceeded)
        {
            ModalInput.Text = ""; ModalInputArea.IsVisible = false; ModalAcknowledge.IsVisible = true; ModalCancel.IsVisible = false;
            ModalTitle.Text = L10n.Text("Подписка добавлена");
            // The description depends on the connection state, because a new subscription does not
            // replace the one in use while connected.
            ModalDescription.Text = engine.State == ConnectionState.Connected
                ? L10n.Text("Подписка сохранена в библиотеке. Текущий VPN продолжает работать. Переключить подписку можно после отключения.")
                : L10n.Format("Доступно локаций и автогрупп: {0}. Можно подключаться.", saved.Servers.Count);
            ModalAcknowledge.Focus();
        }
    }
    /// <summary>
    /// RestartElevatedAsync stops this guard before relaunching.
    /// </summary>
    internal IGuardController? GuardController { get; set; }
}
