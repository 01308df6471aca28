/*
 * Drives the window's controls for a VPN client: importing a subscription, connecting or
 * disconnecting, testing one server, saving settings, branding, native integration and shutdown.
 * SetBusy recomputes every button's enabled state, label and accessible name from shared flags
 * (busy, probing, automaticCheck, switching, resuming, suspended, connectingRequest,
 * refreshingSubscription) and the engine state, so each flow calls it after changing a flag.
 * Import, connect and test share the single action CancellationTokenSource, and pressing the same
 * button again cancels it. Each flow stores its task in activeOperation so OnClosing can await it.
 * Settings become a new SavedState through `with` and are persisted by store.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using ZXing;
using ZXing.Common;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Called with true when a long operation starts and false when it ends; UpdateConnection also
    /// calls it with the current busy value to re-apply the rules after an engine state change.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        ManualSelectionButton.Content = L10n.Text("Вручную");
        // The manual selection button is only shown while automatic selection is on, and is
        // disabled during any busy operation.
        ManualSelectionButton.IsVisible = saved.AutomaticSelection;
        ManualSelectionButton.IsEnabled = !value;
        FavoriteButton.IsEnabled = !value && saved.Servers.Count > 0;
        // While an automatic check runs, this button stays enabled even though busy is set,
        // because it now acts as the stop button.
        AutoSelectButton.IsEnabled = automaticCheck || FavoriteButton.IsEnabled;
        AutoSelectButton.Content = automaticCheck ? L10n.Text("Остановить") : L10n.Text("Автовыбор");
        AutoSelectButton.Classes.Set("selected", saved.AutomaticSelection);
        // Probing keeps the ping-all button clickable so it can cancel the probe. Otherwise it
        // needs an idle window and at least one server.
        CheckAllButton.IsEnabled = probing || (!value && saved.Servers.Count > 0);
        CheckAllButton.Content = probing ? L10n.Text("Отменить проверку") : L10n.Text("Пинг всех");
        bool importControls = !value;
        PasteButton.IsEnabled = importControls;
        ModalImportButton.IsEnabled = importControls;
        ModalCancel.Content = value ? L10n.Text("Отменить") : L10n.Text("Закрыть");
        // "direct" means the engine is idle, either disconnected or failed. Error counts as idle
        // so the user can retry or change settings.
        bool direct = engine.State is ConnectionState.Disconnected or ConnectionState.Error;
        // Importing is allowed when idle or fully connected, but not mid-connect, mid-disconnect
        // or during a subscription refresh.
        ImportButton.IsEnabled = !value && !refreshingSubscription && (direct || engine.State == ConnectionState.Connected);
        SubscriptionInput.IsEnabled = ImportButton.IsEnabled;
        RefreshButton.IsEnabled = !value && saved.SubscriptionUrl is not null;
        RefreshButton.Content = refreshingSubscription ? L10n.Text("Отменить обновление") : L10n.Text("↻  Обновить подписку");
        // A single-server test is only started from the idle state, since the probe opens its own
        // connection. While probing the button stays enabled to cancel it.
        TestButton.IsEnabled = probing || (!value && direct && Selected is not null);
        TestButton.Content = probing ? L10n.Text("Отменить проверку") : L10n.Text("Проверить сервер");
        ServersList.IsEnabled = !value && (direct || engine.State == ConnectionState.Connected);
        ServerSearch.IsEnabled = !closing;
        TunModeButton.IsEnabled = ProxyModeButton.IsEnabled = !value && (direct || engine.State == ConnectionState.Connected);
        // LAN bypass cannot be edited for Xray JSON profiles or while a connection is active.
        BypassLan.IsEnabled = direct && Selected is not null && !Selected.IsXrayJson;
        AdminButton.IsEnabled = direct;
        // The power button stays enabled in every cancellable phase (automatic check, connect
        // request, resume, suspend, switch, engine connecting), because ToggleConnection turns a
        // press in those phases into a cancel.
        PowerButton.IsEnabled = automaticCheck || connectingRequest || resuming || suspended || switching || engine.State == ConnectionState.Connecting || (!value && (direct || engine.State == ConnectionState.Connected));
        ConnectionProgress.IsVisible = value || engine.State == ConnectionState.Connecting;
        ConnectionProgress.IsIndeterminate = !saved.ReducedMotion;
        // The default accessible name applies only when no transient phase is active. The checks
        // below run in order and overwrite it, so with several flags set, the automatic-check name
        // wins.
        if (!value && !resuming && !suspended && !switching && !connectingRequest)
            AutomationProperties.SetName(PowerButton, engine.State == ConnectionState.Connected
                ? L10n.Text("Отключиться") : saved.Servers.Count == 0
                ? L10n.Text("Добавить подписку") : L10n.Text("Подключиться"));
        if (resuming || suspended)
            AutomationProperties.SetName(PowerButton, L10n.Text("Остановить восстановление"));
        if (switching)
            AutomationProperties.SetName(PowerButton, L10n.Text("Отменить переключение"));
        if (automaticCheck)
            AutomationProperties.SetName(PowerButton, L10n.Text("Отменить проверку"));
        UpdateSubscriptionStatus();
    }

    /// <summary>
    /// A failed save is recorded and shown to the user, not thrown. The in-memory saved state keeps
    /// the change, so later edits still build on it.
    /// </summary>
    private void TrySave()
    {
        try
        {
            store.Save(saved);
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.StoreFailed, exception);
            Notice.Text = L10n.Text("Не удалось сохранить настройки в профиле Windows.");
        }
    }

    /// <summary>
    /// async void event handler. Blank input opens the add-subscription dialog instead of
    /// importing.
    /// </summary>
    private async void ImportSubscription(object? s, RoutedEventArgs e)
    {
        if (busy || closing)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SubscriptionInput.Text))
        {
            AddSubscriptionDialog(s, e);
            return;
        }

        // The task is kept in activeOperation so a window close can wait for the import to finish
        // or cancel.
        activeOperation = ImportAsync(SubscriptionInput.Text ?? "");
        await activeOperation;
    }

    private void RefreshSubscription(object? s, RoutedEventArgs e) => RefreshCurrentSubscription(s, e);
    private void CancelImport(object? s, RoutedEventArgs e) => action?.Cancel();
    /// <summary>
    /// Downloads or parses a subscription and replaces the server list. The new state is committed
    /// only after store.Save succeeds, so a failure leaves the current subscription untouched.
    /// </summary>
    private async Task ImportAsync(string input)
    {
        // Reset first so every early return reports failure.
        lastImportSucceeded = false;
        ConnectionState state = engine.State;
        // Refuses while another operation runs or the engine is between states. Connected is
        // allowed: the import then keeps the active subscription selected.
        if (busy || refreshingSubscription || state is ConnectionState.Connecting or ConnectionState.Disconnecting)
        {
            return;
        }

        input = SubscriptionInputNormalizer.Normalize(input);
        if (input.StartsWith("happ://add/", StringComparison.OrdinalIgnoreCase))
            input = Uri.UnescapeDataString(input[11..]);
        if (input.Length == 0)
        {
            Notice.Text = L10n.Text("Сначала вставьте ссылку подписки.");
            return;
        }

        // The URL is checked and normalized through AbsoluteUri before the duplicate check, so two
        // spellings of the same address compare equal.
        if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                input = SubscriptionClient.ValidateUrl(input).AbsoluteUri;
            }
            catch (ProfileException exception)
            {
                Notice.Text = exception.Message;
                return;
            }

            // Duplicates are matched against the subscription URL stored in each library entry's
            // snapshot.
            if (SubscriptionLibrary.Entries(saved).Any(entry => entry.Snapshot.SubscriptionUrl == input))
            {
                Notice.Text = L10n.Text("Эта подписка уже добавлена. Обновите её рядом с названием.");
                return;
            }
        }

        SetBusy(true);
        CancelImportButton.IsVisible = true;
        // The same token is passed to the download below, so CancelImport can stop it.
        action = new CancellationTokenSource();
        Notice.Text = L10n.Text("Загружаем подписку…");
        try
        {
            SavedState next = SubscriptionLibrary.BeginImport(saved);
            string? originalId = saved.ActiveSubscriptionId;
            // Captured before any await, so later engine changes don't alter whether the active
            // subscription is restored.
            bool keepActive = engine.State == ConnectionState.Connected;
            ImportResult result;
            if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using SubscriptionClient downloader = CreateSubscriptionDownloader();
                // The download runs on the thread pool so the UI stays responsive. Cancelling the
                // token ends the wait even if the download is slow to notice.
                SubscriptionDownload download = await Task.Run(
                    () => downloader.DownloadAsync(input, action.Token), action.Token);
                result = download.Import;
                next = next with
                {
                    SubscriptionUrl = input,
                    UpdatedAt = download.FetchedAt,
                    ExpiresAt = download.ExpiresAt,
                    UsedBytes = download.UsedBytes,
                    TotalBytes = download.TotalBytes,
                    ProviderName = download.ProviderName,
                    ProviderSupportUrl = download.SupportUrl,
                    PendingMigrationUrl = download.SuggestedUrl
                };
            }
            else
            {
                // Plain HTTP links are rejected. Any other non-HTTPS input is read as inline
                // subscription content with optional metadata.
                if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    throw new ProfileException(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."));
                SubscriptionEnvelope envelope = SubscriptionMetadata.Read(input);
                result = SubscriptionParser.Parse(envelope.Content);
                next = next with
                {
                    SubscriptionUrl = null,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    ExpiresAt = envelope.ExpiresAt,
                    UsedBytes = envelope.UsedBytes,
                    TotalBytes = envelope.TotalBytes,
                    ProviderName = envelope.ProviderName,
                    ProviderSupportUrl = envelope.SupportUrl
                };
            }

            // Cancellation requested while parsing or right after the download still aborts before
            // anything is saved.
            action.Token.ThrowIfCancellationRequested();
            SavedState installed = next;
            // The base state is rebuilt from the current saved value, because other handlers may
            // have replaced saved during the await. Only the subscription metadata from the fetch
            // is carried over.
            next = SubscriptionLibrary.BeginImport(saved) with
            {
                SubscriptionUrl = installed.SubscriptionUrl,
                UpdatedAt = installed.UpdatedAt,
                ExpiresAt = installed.ExpiresAt,
                UsedBytes = installed.UsedBytes,
                TotalBytes = installed.TotalBytes,
                ProviderName = installed.ProviderName,
                ProviderSupportUrl = installed.ProviderSupportUrl,
                PendingMigrationUrl = installed.PendingMigrationUrl
            };
            // A fresh subscription starts with no rollback copy and no pending refresh retries or
            // failure count.
            next = next with
            {
                PreviousSubscription = null,
                SubscriptionRetryAt = null,
                SubscriptionRefreshFailures = 0,
                SubscriptionLastAttemptAt = null
            };
            // Favorites are cleared because they refer to the previous server list. The first
            // parsed server becomes the selection.
            next = next with
            {
                Servers = result.Servers.ToList(),
                SelectedId = result.Servers[0].Id,
                FavoriteIds = [],
            };
            // When connected, the original subscription is reselected so the running connection
            // still matches the active entry. The new one is only added to the library.
            if (keepActive)
                next = SubscriptionLibrary.Select(next, originalId!);
            // Saved to disk before saved is assigned. If Save throws, the general catch reports
            // failure and the in-memory state is unchanged.
            store.Save(next);
            saved = next;
            refreshMessage = null;
            lastImportSucceeded = true;
            measurements.Clear();
            SubscriptionInput.Text = "";
            RevealLink.IsChecked = false;
            ServerSearch.Text = "";
            LatencyText.Text = L10n.Text("— мс");
            // At most 8 warnings are listed, but the notice reports the full count.
            ImportWarnings.Text = string.Join("\n", result.Warnings.Take(8));
            Notice.Text = L10n.Format("Добавлено серверов: {0}. Замечаний: {1}.",
                result.Servers.Count, result.Warnings.Count);
            RefreshUi();
            // Stays on the subscription page when the connection was kept. Jumps to the connection
            // page only for a clean import with no warnings.
            if (keepActive)
            {
                SetPage("subscription");
                Notice.Text = L10n.Text("Новая подписка добавлена в библиотеку. Текущее VPN-соединение сохранено.");
            }
            else if (result.Warnings.Count == 0)
                SetPage("connection");
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
        catch (OperationCanceledException)
        {
            Notice.Text = L10n.Text("Загрузка отменена или истёк срок ожидания. Текущая подписка сохранена.");
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.ImportFailed, exception);
            Notice.Text = L10n.Text("Загрузка не удалась. Текущая подписка сохранена.");
        }
        finally
        {
            // action may be null here if an exception occurred before it was created.
            action?.Dispose();
            action = null;
            CancelImportButton.IsVisible = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// The power button means different things by phase, checked in this order: stop an automatic
    /// check, stop a resume or suspend, cancel a pending connect or switch, or start a
    /// connect/disconnect.
    /// </summary>
    private async void ToggleConnection(object? s, RoutedEventArgs e)
    {
        if (closing) return;
        if (automaticCheck)
        {
            action?.Cancel();
            return;
        }

        if (resuming || suspended)
        {
            // Clearing wantsConnection lets the resume logic and ToggleConnectionAsync see that
            // the user no longer wants a connection after their cancellable step ends.
            wantsConnection = false;
            resumeCancellation?.Cancel();
            action?.Cancel();
            return;
        }

        if (connectingRequest || switching || engine.State == ConnectionState.Connecting)
        {
            wantsConnection = false;
            action?.Cancel();
            recoveryAction?.Cancel();
            return;
        }

        // A plain toggle is ignored while another operation runs or the engine is already
        // disconnecting.
        if (busy || engine.State == ConnectionState.Disconnecting)
            return;
        activeOperation = ToggleConnectionAsync();
        await activeOperation;
    }

    /// <summary>
    /// Without a selected server, opens the add-subscription dialog instead of connecting.
    /// ModeAllowed can veto the saved mode before anything starts.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (engine.State != ConnectionState.Connected)
        {
            if (Selected is null)
            {
                AddSubscriptionDialog(null, new RoutedEventArgs());
                return;
            }

            if (!ModeAllowed(saved.Mode)) return;
        }

        DiagnosticJournal.Current.Record(engine.State == ConnectionState.Connected ? DiagnosticCode.DisconnectRequested : DiagnosticCode.ConnectRequested);
        // Only a connect sets connectingRequest. SetBusy then keeps the power button enabled so it
        // can cancel.
        connectingRequest = engine.State != ConnectionState.Connected;
        action = new();
        SetBusy(true);
        if (connectingRequest)
            AutomationProperties.SetName(PowerButton, L10n.Text("Отменить"));
        try
        {
            if (engine.State == ConnectionState.Connected)
            {
                wantsConnection = false;
                await engine.DisconnectAsync();
            }
            else
            {
                wantsConnection = true;
                // The profile and mode are stored in fields so UpdateConnection can show the name
                // of the profile actually in use.
                activeProfile = await ResolveAsync(Selected!, action.Token);
                activeMode = saved.Mode;
                await ConnectConfiguredAsync(activeProfile, saved.Mode == ConnectionMode.Tun,
                    saved.BypassLan, action.Token,
                    systemProxy: saved.Mode == ConnectionMode.Proxy);
                // If the user pressed cancel while the connect was finishing, the just-made
                // connection is torn down.
                if (!wantsConnection || action.IsCancellationRequested)
                    await engine.DisconnectAsync();
            }
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
        catch
        {
            Notice.Text = L10n.Text("Не удалось завершить операцию. Попробуйте другой сервер.");
        }
        finally
        {
            action.Dispose();
            action = null;
            connectingRequest = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Handles each engine state report: records a diagnostic, updates headline, status styles,
    /// accessible name and elapsed timer, then re-applies SetBusy.
    /// </summary>
    private void UpdateConnection(ConnectionUpdate update)
    {
        switch (update.State)
        {
            case ConnectionState.Connected:
                DiagnosticJournal.Current.Record(DiagnosticCode.Connected);
                break;
            case ConnectionState.Error:
                DiagnosticJournal.Current.Record(DiagnosticCode.ConnectionFailed);
                break;
            case ConnectionState.Disconnected:
                DiagnosticJournal.Current.Record(DiagnosticCode.Disconnected);
                break;
        }

        // During a server switch the engine's messages are hidden so the switch flow keeps control
        // of the notice.
        if (!switching)
            Notice.Text = update.Message;
        bool connected = update.State == ConnectionState.Connected;
        bool connecting = update.State == ConnectionState.Connecting;
        // Only a disconnected-to-connected transition schedules the subscription check, posted at
        // background priority so it runs after this update.
        if (connected && !wasConnected)
        {
            pendingConnectionRefresh = true;
            Dispatcher.UIThread.Post(ProcessSubscriptionSchedule, DispatcherPriority.Background);
        }

        wasConnected = connected;
        TopState.Text = update.State switch
        {
            ConnectionState.Connected => L10n.Text("Подключено"),
            ConnectionState.Connecting => L10n.Text("Подключение"),
            ConnectionState.Disconnecting => L10n.Text("Отключение"),
            ConnectionState.Error => L10n.Text("Нет соединения"),
            _ => L10n.Text("Не подключено"),
        };
        StateDot.Classes.Set("connected", connected);
        StateDot.Classes.Set("connecting", connecting);
        ConnectionCard.Classes.Set("connected", connected);
        PowerButton.Classes.Set("connected", connected);
        StatusPill.Classes.Set("connected", connected);
        ConnectionHeadline.Text = connected ? L10n.Text("VPN включён")
            : connecting ? L10n.Text("Подключаемся…") : L10n.Text("VPN выключен");
        // When connected, shows the profile in use, which may differ from the current list
        // selection.
        ConnectionDescription.SourceText = (connected ? activeProfile : Selected)?.DisplayName
            ?? L10n.Text("Добавьте подписку для подключения");
        AutomationProperties.SetName(PowerButton,
            switching ? L10n.Text("Отменить переключение") :
            connected ? L10n.Text("Отключить") : connecting ? L10n.Text("Отменить") : L10n.Text("Подключиться"));
        // The timer starts once per connection and is reset only on a state that is neither
        // connected nor connecting.
        if (connected)
        {
            if (!connectedTime.IsRunning)
                connectedTime.Start();
            LatencyText.Text = L10n.Format("{0} мс", engine.LatencyMs);
        }
        else if (!connecting)
        {
            connectedTime.Reset();
            ElapsedText.Text = "00:00:00";
        }

        ServerHint.Text = connected ? L10n.Text("Нажмите на страну, чтобы сменить маршрут") : L10n.Text("Доступные локации вашей подписки");
        SetBusy(busy);
    }

    private async void TestServer(object? s, RoutedEventArgs e)
    {
        if (probing)
        {
            action?.Cancel();
            return;
        }

        if (busy || closing || Selected is null) return;
        activeOperation = TestServerAsync(Selected);
        await activeOperation;
    }

    /// <summary>
    /// Uses its own probe, disposed by await using, with TUN, LAN bypass and system proxy off, so
    /// the main engine and system settings are not touched.
    /// </summary>
    private async Task TestServerAsync(ServerProfile selected)
    {
        probing = true;
        action = new();
        SetBusy(true);
        Notice.Text = L10n.Text("Проверяем выбранный сервер…");
        try
        {
            await using var probe = CreateProbe();
            selected = await ResolveAsync(selected, action.Token);
            await probe.ConnectAsync(selected, false, false, action.Token, systemProxy: false);
            LatencyText.Text = L10n.Format("{0} мс", probe.LatencyMs);
            Notice.Text = L10n.Format("Сервер отвечает. Пинг: {0} мс.", probe.LatencyMs);
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
        catch (OperationCanceledException)
        {
            Notice.Text = L10n.Text("Проверка отменена.");
        }
        catch
        {
            Notice.Text = L10n.Text("Проверить сервер не удалось.");
        }
        finally
        {
            action.Dispose();
            action = null;
            probing = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// loading is set while controls are filled programmatically. It stops those changes from being
    /// saved back.
    /// </summary>
    private void BypassChanged(object? s, RoutedEventArgs e)
    {
        if (loading) return;
        saved = saved with { BypassLan = BypassLan.IsChecked == true };
        TrySave();
    }

    private void MotionChanged(object? s, RoutedEventArgs e)
    {
        if (loading) return;
        saved = saved with { ReducedMotion = ReducedMotion.IsChecked == true };
        // The window class switches off animations in styles, and the progress bar stops being
        // indeterminate.
        Classes.Set("reduced-motion", saved.ReducedMotion);
        ConnectionProgress.IsIndeterminate = !saved.ReducedMotion;
        TrySave();
    }

    /// <summary>
    /// Hours are not wrapped at a day. For example, 1 day 2 h 3 min 4 s gives TotalHours 26 and
    /// formats as "26:03:04". Negative spans show as "00:00:00".
    /// </summary>
    internal static string FormatElapsed(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            value = TimeSpan.Zero;
        return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// Two-pass close. The first pass cancels the close, stops every timer and cancellation source,
    /// awaits running tasks and disposes the engine. It then sets allowClose and calls Close again,
    /// and this handler lets that second close through.
    /// </summary>
    private async void OnClosing(object? s, WindowClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        if (closing) return;
        // With a tray icon and close-to-tray enabled, closing only hides the window, unless quit
        // was explicitly requested.
        if (trayAvailable && saved.CloseToTray && !quitRequested)
        {
            Hide();
            return;
        }

        // Set before cancelling so handlers that check closing stop starting new work during the
        // awaits below.
        closing = true;
        automaticReportTimer?.Stop();
        automaticReportCancellation?.Cancel();
        wantsConnection = false;
        trafficCancellation.Cancel();
        inspectionCancellation?.Cancel();
        updateCancellation?.Cancel();
        migrationCancellation?.Cancel();
        reportCancellation?.Cancel();
        resumeCancellation?.Cancel();
        powerNotifications?.Dispose();
        windowsIntegration?.Dispose();
        action?.Cancel();
        recoveryAction?.Cancel();
        timer.Stop();
        automaticTimer?.Stop();
        guardTimer?.Stop();
        networkTimer?.Stop();
        subscriptionTimer?.Stop();
        CancelSubscriptionUpdate();
        try
        {
            try
            {
                if (activeOperation is not null)
                    await activeOperation;
                if (powerOperation is not null)
                    await powerOperation;
                if (subscriptionOperation is not null)
                    await subscriptionOperation;
            }
            catch { }
        }
        finally
        {
            // The nested finally closes the window even if engine disposal throws.
            try { await engine.DisposeAsync(); }
            finally
            {
                allowClose = true;
                Close();
            }
        }
    }

    /// <summary>
    /// The default identity without a custom logo keeps the layout's built-in name styling, icon
    /// and colors.
    /// </summary>
    private void InitializeBranding()
    {
        BrandManifest brand = ProductIdentity.Current;
        Title = brand.Name;
        if (brand.AppId == "pro.syberio.vpn" && brand.Name == "Dalneto" &&
            brand.LogoPng is null)
            return;
        BrandName.Text = brand.Name;
        BrandName.FontSize = 17;
        BrandName.LetterSpacing = 0;
        BrandName.TextWrapping = TextWrapping.Wrap;
        BrandName.MaxWidth = 120;
        if (brand.LogoPng is { } logo)
        {
            // The logo is stored as base64 PNG data. Decoding replaces the default icon.
            using var stream = new MemoryStream(Convert.FromBase64String(logo));
            BrandImage.Source = new Bitmap(stream);
            BrandImage.IsVisible = true;
            DefaultBrandIcon.IsVisible = false;
        }

        RestoreBrandColors();
    }

    /// <summary>
    /// Custom brands override the accent resources. The text color on the accent is picked from its
    /// luma (0.299 R + 0.587 G + 0.114 B). For example, #FFCC00 gives about 195.9, which is above
    /// 155, so black text is used.
    /// </summary>
    private void RestoreBrandColors()
    {
        BrandManifest brand = ProductIdentity.Current;
        if (brand.AppId == "pro.syberio.vpn")
            return;
        Color color = Color.Parse(brand.Accent);
        Resources["DalnetoAccent"] = new SolidColorBrush(color);
        Resources["DalnetoAccentHover"] = new SolidColorBrush(color);
        Resources["DalnetoOnAccent"] = new SolidColorBrush(
            0.299 * color.R + 0.587 * color.G + 0.114 * color.B > 155 ? Colors.Black : Colors.White);
    }

    /// <summary>
    /// Set once native integration starts on window open; null before that or if it failed.
    /// </summary>
    internal Func<bool, bool>? HotkeyRegistration { get; set; }
    internal Func<string, string, bool>? NotificationSink { get; set; }

    private void InitializeConvenience()
    {
        NotifySubscriptionToggle.IsChecked = saved.NotifySubscription;
        NotifyDaysInput.Value = saved.NotifyDays;
        NotifyTrafficInput.Value = saved.NotifyTrafficPercent;
        HotkeysToggle.IsChecked = saved.GlobalHotkey;
    }

    /// <summary>
    /// Native setup is deferred until the window opens. The first callback brings the window
    /// forward instead of toggling the connection while a modal dialog is shown. The accessibility
    /// callback is posted to the UI thread.
    /// </summary>
    private void InitializeNativeIntegration()
    {
        Opened += (_, _) =>
        {
            try
            {
                windowsIntegration = new WindowsIntegration(this,
                    () =>
                    {
                        if (ModalOverlay.IsVisible)
                        {
                            Show();
                            Activate();
                        }
                        else
                            ToggleConnection(null, new RoutedEventArgs());
                    },
                    () =>
                    {
                        Show();
                        Activate();
                    },
                    () => Dispatcher.UIThread.Post(RefreshAccessibility));
                HighContrastDetector = WindowsIntegration.IsHighContrast;
                HotkeyRegistration = windowsIntegration.SetHotkeys;
                NotificationSink = windowsIntegration.Notify;
                // A saved hotkey preference that can't be registered only produces a notice; the
                // preference itself is kept.
                if (saved.GlobalHotkey && !windowsIntegration.SetHotkeys(true))
                    Notice.Text = L10n.Text("Горячие клавиши заняты другим приложением. Измените его настройки или отключите сочетания в Dalneto.");
                RefreshAccessibility();
                CheckSubscriptionNotifications();
            }
            catch
            {
                Notice.Text = L10n.Text("Системные уведомления и горячие клавиши недоступны.");
            }
        };
    }

    /// <summary>
    /// The hotkeys are registered first and the preference saved second. If saving fails, the
    /// registration is reversed, so the system state and the saved setting stay in step.
    /// </summary>
    private void HotkeysChanged(object? sender, RoutedEventArgs e)
    {
        if (loading)
            return;
        bool requested = HotkeysToggle.IsChecked == true;
        try
        {
            // `is not true` also covers a null delegate, so toggling before native integration is
            // ready fails.
            if (HotkeyRegistration?.Invoke(requested) is not true)
                throw new InvalidOperationException();
            if (!CommitPreferences(saved with { GlobalHotkey = requested }))
            {
                HotkeyRegistration?.Invoke(!requested);
                throw new InvalidOperationException();
            }
        }
        catch
        {
            // loading is raised while the toggle is reset so this handler doesn't run again for
            // the programmatic change.
            loading = true;
            HotkeysToggle.IsChecked = saved.GlobalHotkey;
            loading = false;
            Notice.Text = L10n.Text("Не удалось назначить сочетания Ctrl+Alt+L и Ctrl+Alt+W. Они могут быть заняты.");
        }
    }

    private void SaveNotificationPreferences(object? sender, RoutedEventArgs e)
    {
        SavedState next = saved with
        {
            NotifySubscription = NotifySubscriptionToggle.IsChecked == true,
            NotifyDays = NotifyDaysInput.Value,
            NotifyTrafficPercent = NotifyTrafficInput.Value
        };
        // Notifications are rechecked only when the new preferences were committed.
        if (CommitPreferences(next))
        {
            Notice.Text = L10n.Text("Настройки уведомлений сохранены.");
            CheckSubscriptionNotifications();
        }
    }

}
