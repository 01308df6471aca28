/*
 * Handles several jobs for the main window. It applies and deletes saved routing presets, and
 * connects with fallback to other protocols in the same country. It schedules and runs
 * subscription refreshes, derives the subscription status and health panel, samples live traffic
 * rates, and checks for signed application updates. All of these read and replace the shared
 * immutable `saved` state and respect the window's `loading`, `closing`, `busy`, `suspended` and
 * `resuming` flags. A 30-second background timer drives `ProcessSubscriptionSchedule`, which goes
 * through `StartSubscriptionRefresh`. That method reuses any refresh already running rather than
 * starting a second one. `UpdateSubscriptionStatus` rebuilds the whole subscription panel from
 * `saved` and these flags after every change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using ZXing;
using ZXing.Common;
using ZXing.Multi.QrCode;
using ZXing.QrCode;
using SkiaSharp;

namespace Dalneto.Desktop;

public partial class MainWindow {
    /// <summary>
    /// Looks up the selected preset by id and narrows the state to the preset's subscription when
    /// it has one. It fails with a notice if the preset's server is gone, then overlays the
    /// preset's mode, LAN bypass, automatic selection and validated policy. A `ProfileException`
    /// from any of these steps shows its message and commits nothing.
    /// </summary>
    private void ApplyPreset(object? sender, RoutedEventArgs e) {
        if (!CanEditPolicy() || PresetSelector.SelectedItem is not PresetItem item) return;
        var preset = saved.Presets.First(x => x.Id == item.Id);
        SavedState scoped;
        try {
            scoped = preset.SubscriptionId == null ? saved : SubscriptionLibrary.Select(saved, preset.SubscriptionId);
            if (preset.ServerId != null && scoped.Servers.All(s => s.Id != preset.ServerId))
                throw new ProfileException(L10n.Text("Сервер профиля больше не доступен. Сохраните профиль заново."));
            // A preset without a server keeps the scoped state's current selection instead of
            // clearing it.
            scoped = scoped with { SelectedId = preset.ServerId ?? scoped.SelectedId, Mode = preset.Mode,
                BypassLan = preset.BypassLan, AutomaticSelection = preset.AutomaticSelection,
                NetworkPolicy = preset.Policy.Validate() };
        } catch (ProfileException ex) { Notice.Text = ex.Message; return; }
        // Only after a successful commit are the migration cancelled and the measurements cleared,
        // since those measurements belonged to the previous server list.
        if (CommitPreferences(scoped)) {
            migrationCancellation?.Cancel();
            measurements.Clear(); SyncSubscriptionControls();
            BypassLan.IsChecked = saved.BypassLan; UpdateRoutingUi(); RefreshUi();
            Notice.Text = L10n.Text("Профиль применён. Можно подключаться.");
        }
    }
    private void DeletePreset(object? sender, RoutedEventArgs e) {
        if (!CanEditPolicy() ||
            PresetSelector.SelectedItem is not PresetItem item) return;
        // Every preset except the selected id is kept, and the routing UI is refreshed only if the
        // commit succeeds.
        var presets = saved.Presets.Where(p => p.Id != item.Id).ToList();
        if (CommitPreferences(saved with { Presets = presets })) UpdateRoutingUi();
    }
private async Task ConnectConfiguredAsync(ServerProfile profile, bool fullTun, bool bypassLan,
                                              CancellationToken token, bool systemProxy = false) {
        engine.Configure(saved.NetworkPolicy);
        // No fallback is tried when fallback is turned off or the profile is Xray JSON or
        // automatic; the engine's own exceptions reach the caller unchanged.
        if (!saved.ProtocolFallback || profile.IsXrayJson || profile.IsAutomatic) {
            await engine.ConnectAsync(profile, fullTun, bypassLan, token, systemProxy);
            return;
        }
        // Automatic groups are flattened into their members. Up to two alternatives are picked,
        // each using a different protocol from the requested one and from each other, in the same
        // two-letter country other than "UN". Example: a DE server on protocol A, with DE servers
        // on B, B, C and D, gives candidates A, then the first B, then C.
        var sameCountry = saved.Servers.SelectMany(p => p.IsAutomatic ? p.Members : [p])
            .Where(p => !p.IsXrayJson && p.Id != profile.Id && p.CountryCode == profile.CountryCode &&
                        profile.CountryCode.Length == 2 && profile.CountryCode != "UN" && p.Protocol != profile.Protocol)
            .DistinctBy(p => p.Protocol).Take(2).ToArray();
        var candidates = new[] { profile }.Concat(sameCountry).ToArray();
        // Each candidate gets its own 30-second budget linked to the caller's token, and
        // `activeProfile` names the candidate while it is being tried.
        foreach (var candidate in candidates) {
            token.ThrowIfCancellationRequested();
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            attempt.CancelAfter(TimeSpan.FromSeconds(30));
            try {
                activeProfile = candidate;
                await engine.ConnectAsync(candidate, fullTun, bypassLan, attempt.Token, systemProxy);
                // A cancellation by the caller during a successful connect still wins over the
                // success.
                token.ThrowIfCancellationRequested();
                return;
            }
            catch (Exception ex) when (ex is ProfileException or OperationCanceledException) {
                token.ThrowIfCancellationRequested();
                await engine.DisconnectAsync();
            }
        }
        // Once every candidate has failed, `activeProfile` points back at the requested profile
        // before the error is raised.
        activeProfile = profile;
        throw new ProfileException(L10n.Text("Серверы доступных протоколов не ответили. Выберите другую страну."));
    }
internal bool IsUpdatingSubscription => refreshingSubscription;
    void InitializeSubscriptionUpdates() {
        // The selected index is used directly as an index into `SubscriptionUpdates.Intervals`,
        // both on load and on change, so this list's order must match that array.
        SubscriptionInterval.ItemsSource = new[] { L10n.Text("Выключено"), L10n.Text("Раз в 24 часа"), L10n.Text("Раз в 12 часов"),
            L10n.Text("Раз в 6 часов"), L10n.Text("Раз в 3 часа"), L10n.Text("Каждый час") };
        SyncSubscriptionControls();
        // The timer starts only once the window opens, and the check also runs once right away so
        // the first check does not wait 30 seconds.
        subscriptionTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => ProcessSubscriptionSchedule());
        Opened += (_, _) => { subscriptionTimer.Start(); ProcessSubscriptionSchedule(); };
    }
    void SyncSubscriptionControls()
    { settingSubscriptionControls = true; try { SubscriptionInterval.SelectedIndex = Array.IndexOf(SubscriptionUpdates.Intervals, saved.SubscriptionUpdateHours);
            SubscriptionOnConnect.IsChecked = saved.UpdateSubscriptionOnConnect; } finally { settingSubscriptionControls = false; } }
    void SubscriptionIntervalChanged(object? sender, SelectionChangedEventArgs e) {
        if (loading || settingSubscriptionControls || SubscriptionInterval.SelectedIndex < 0) return;
        saved = saved with { SubscriptionUpdateHours = SubscriptionUpdates.Intervals[SubscriptionInterval.SelectedIndex] };
        // Choosing zero hours drops any pending after-connect refresh and cancels a refresh
        // already in flight.
        if (saved.SubscriptionUpdateHours == 0) { pendingConnectionRefresh = false; CancelSubscriptionUpdate(); }
        TrySave(); UpdateSubscriptionStatus(); ProcessSubscriptionSchedule(); }
    void SubscriptionOnConnectChanged(object? sender, RoutedEventArgs e) {
        if (loading || settingSubscriptionControls) return;
        saved = saved with { UpdateSubscriptionOnConnect = SubscriptionOnConnect.IsChecked.GetValueOrDefault() };
        TrySave(); UpdateSubscriptionStatus(); }
    void ProcessSubscriptionSchedule() {
        if (loading || closing || suspended || busy || resuming) return; UpdateSubscriptionStatus();
        // A pending after-connect refresh is consumed on the first tick that finds the engine
        // connected. If that refresh is not due, the tick falls through to the ordinary scheduled
        // check.
        if (pendingConnectionRefresh && engine.State == ConnectionState.Connected) { pendingConnectionRefresh=false; if (SubscriptionUpdates.IsDue(saved,SubscriptionRefreshReason.Connected,SubscriptionClock())) { _=CheckSubscriptionUpdatesAsync(true); return; } }
        _ = CheckSubscriptionUpdatesAsync(false);
    }
    internal Task CheckSubscriptionUpdatesAsync(bool afterConnection = false)
        => StartSubscriptionRefresh(afterConnection ? SubscriptionRefreshReason.Connected : SubscriptionRefreshReason.Scheduled);
    Task StartSubscriptionRefresh(SubscriptionRefreshReason reason) {
        // While a refresh runs, every caller gets the same task, so a manual click and a timer
        // tick never download twice.
        if (closing || suspended || busy || resuming) return Task.CompletedTask;
        if (refreshingSubscription) return subscriptionOperation ?? Task.CompletedTask;
        if (!SubscriptionUpdates.IsDue(saved, reason, SubscriptionClock())) {
            // Only a manual request explains why nothing happened. It shows the retry time when
            // one lies in the future, and otherwise a short wait message; timer ticks stay silent.
            if (reason == SubscriptionRefreshReason.Manual) {
                refreshMessage = saved.SubscriptionRetryAt is { } retryAt && retryAt > SubscriptionClock()
                    ? L10n.Format("Повторное обновление доступно после {0:dd.MM HH:mm}.", retryAt.ToLocalTime())
                    : L10n.Text("Подождите несколько секунд перед следующей проверкой.");
                UpdateSubscriptionStatus();
            }
            return Task.CompletedTask; }
        // The task is stored so that later callers in the branch above can await the same
        // operation.
        return subscriptionOperation = RefreshSavedSubscriptionAsync();
    }
    SubscriptionClient CreateSubscriptionDownloader() {
        // When the engine is connected in proxy mode and exposes an HTTP proxy port, the
        // subscription is downloaded through that local proxy with redirects off and every
        // decompression method on. In every other case the default factory is used.
        if (engine is VpnEngine vpn && engine.State == ConnectionState.Connected &&
            activeMode == ConnectionMode.Proxy && vpn.HttpProxyPort is int port)
            return new SubscriptionClient(new HttpClientHandler {
                AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All,
                UseProxy = true, Proxy = new WebProxy($"http://127.0.0.1:{port}") });
        return subscriptionFactory();
    }
    /// <summary>
    /// The flag is set before the token is signalled, so any code observing the cancellation
    /// already sees the flag.
    /// </summary>
    void CancelSubscriptionUpdate() { subscriptionCancellationRequested = true; subscriptionCancellation?.Cancel(); }
    async void RefreshCurrentSubscription(object? sender, RoutedEventArgs e) {
        // The same button cancels a running refresh or starts a manual one, matching its caption
        // in `UpdateSubscriptionStatus`.
        if (refreshingSubscription) { CancelSubscriptionUpdate(); return; }
        await StartSubscriptionRefresh(SubscriptionRefreshReason.Manual);
    }
    void RestorePreviousSubscription(object? sender, RoutedEventArgs e) {
        if (busy || refreshingSubscription || closing || saved.PreviousSubscription == null) return;
        try {
            // The current state is pushed into history and any pending migration URL is dropped.
            // The result is written to the store before `saved` is replaced, so a failing save
            // leaves the in-memory list untouched and lands in the catch.
            var restored = SubscriptionUpdates.Restore(saved) with { SubscriptionHistory = SubscriptionLibrary.PushHistory(saved), PendingMigrationUrl = null };
            store.Save(restored);
            saved = restored;
            measurements.Clear();
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionRestored, null, null);
            SyncSubscriptionControls();
            refreshMessage = L10n.Text("Предыдущая подписка восстановлена. Автообновление выключено.") +
                (engine.State == ConnectionState.Connected ? L10n.Text(" Текущее соединение продолжает работать.") : "");
            RefreshUi();
            UpdateSubscriptionStatus();
        } catch {
            refreshMessage = L10n.Text("Не удалось восстановить подписку. Текущий список сохранён.");
            UpdateSubscriptionStatus();
        }
    }
    void UpdateSubscriptionStatus() {
        // Returns while the controls are not yet created.
        if (SubscriptionInterval == null) return;
        UpdateProviderUi(); UpdateLibraryUi(); CheckSubscriptionNotifications();
        ImportWarnings.IsVisible = !string.IsNullOrEmpty(ImportWarnings.Text);
        var now = SubscriptionClock();
        SubscriptionOnConnect.IsEnabled = saved.SubscriptionUpdateHours != 0;
        SubscriptionRefreshNow.IsEnabled = !busy && !closing && saved.SubscriptionUrl != null;
        SubscriptionRefreshNow.Content = refreshingSubscription ? L10n.Text("Отменить обновление") : L10n.Text("Обновить сейчас");
        RestoreSubscriptionButton.IsEnabled = !busy && !refreshingSubscription && saved.PreviousSubscription != null;
        RestoreSubscriptionButton.IsVisible = saved.PreviousSubscription != null;
        SubscriptionLastUpdate.Text = saved.UpdatedAt is { } updated
            ? L10n.Format("Последнее обновление: {0:dd.MM.yyyy HH:mm}", updated.ToLocalTime())
            : L10n.Text("Обновлений ещё не было");
        // The text is chosen in order: a missing URL, then auto-update off, then an overdue or
        // null next time, then the scheduled time.
        var next = SubscriptionUpdates.Next(saved, now);
        SubscriptionNextUpdate.Text = saved.SubscriptionUrl == null ? L10n.Text("Для автоматического обновления нужна ссылка подписки.")
            : saved.SubscriptionUpdateHours == 0 ? L10n.Text("Автообновление выключено.")
            : next <= now ? L10n.Text("Следующая проверка — при доступной сети.")
            : L10n.Format("По таймеру: {0:dd.MM.yyyy HH:mm}", next!.Value.ToLocalTime());
        SubscriptionUpdateStatus.Text = refreshingSubscription ? L10n.Text("Проверяем подписку в фоне…")
            : refreshMessage ?? (saved.SubscriptionRefreshFailures > 0
                ? L10n.Text("Последнее обновление не удалось. Сохранён прежний список.")
                : L10n.Text("Обновление сохраняет текущее VPN-соединение."));
        SubscriptionUpdateProgress.IsVisible = refreshingSubscription;
        SubscriptionUpdateProgress.IsIndeterminate = !saved.ReducedMotion;
        SubscriptionDaysLeft.Text = SubscriptionUpdates.RemainingTime(saved.ExpiresAt, now);
        SubscriptionTrafficLeft.Text = SubscriptionUpdates.RemainingTraffic(saved.UsedBytes, saved.TotalBytes);
        // The bar appears only with a positive quota and a known non-negative usage. Example: 9.5
        // GB used of 10 GB gives 95, which adds the under-10% warning. The clamp keeps an overused
        // quota at 100.
        TrafficUsage.IsVisible = saved.TotalBytes > 0 && saved.UsedBytes >= 0;
        TrafficUsage.Value = TrafficUsage.IsVisible
            ? Math.Clamp((double)saved.UsedBytes!.Value / saved.TotalBytes!.Value * 100, 0, 100) : 0;
        // A null expiry compares false both times, giving no expiry text. The expired case is
        // checked before the three-day warning, so only one of them appears.
        var health = saved.ExpiresAt <= now ? L10n.Text("Срок подписки закончился.")
            : saved.ExpiresAt <= now.AddDays(3) ? L10n.Text("Подписка скоро закончится.") : "";
        if (saved.TotalBytes > 0 && saved.UsedBytes >= saved.TotalBytes)
            health += L10n.Text(" Доступный трафик израсходован.");
        else if (TrafficUsage.IsVisible && TrafficUsage.Value >= 90)
            health += L10n.Text(" Осталось меньше 10% трафика.");
        // `Trim` removes the leading space when only a traffic warning was added.
        SubscriptionHealth.Text = health.Trim();
        SubscriptionHealth.IsVisible = health.Length > 0;
        SubscriptionHealthHint.Text = L10n.Text("По данным провайдера на момент последнего обновления");
    }
    static string? ApplicationSupportUrl => ProductIdentity.Current.SupportUrl;
    void OpenApplicationSupport(object? sender, RoutedEventArgs e) {
        // Without an application support address the button opens diagnostics instead.
        if (ApplicationSupportUrl == null) { ShowDiagnostics(sender, e); return; }
        OpenSupport(ApplicationSupportUrl);
    }
    void OpenProviderSupport(object? sender, RoutedEventArgs e) {
        if (saved.ProviderSupportUrl is { } address) OpenSupport(address);
    }
    void OpenSupport(string address) {
        var normalized = SubscriptionMetadata.NormalizeSupportUrl(address);
        // An address that does not normalize opens nothing, and no message is shown.
        if (normalized == null) return;
        try { OpenSupportLink(new Uri(normalized)); }
        catch { ShowMessage(L10n.Text("Не удалось открыть поддержку"), L10n.Text("Браузер не открыл ссылку. Попробуйте ещё раз.")); }
    }
    void UpdateProviderUi() {
        // When the provider gave no name, the subscription URL's internationalized host is used;
        // with neither, only the label gets a fallback text and the connection name is hidden.
        var name = saved.ProviderName ?? (saved.SubscriptionUrl is { } address ? new Uri(address).IdnHost : null);
        ProviderNameLabel.Text = name ?? L10n.Text("Текущая подписка");
        ProviderConnectionName.Text = name;
        ProviderConnectionName.IsVisible = name != null;
        ProviderSupportButton.IsEnabled = saved.ProviderSupportUrl != null;
        ProviderSupportAddress.Text = saved.ProviderSupportUrl ?? L10n.Text("Провайдер не указал контакт поддержки");
    }
    internal async Task ReadTrafficTick() {
        // `readingTraffic` keeps a slow read from overlapping the next tick.
        if (closing || readingTraffic) return;
        if (engine.State != ConnectionState.Connected) {
            // Resetting only when a sample exists makes the disconnected display reset once, not
            // on every tick.
            if (lastTraffic != null) {
                lastTraffic = null;
                TrafficChart.Reset();
                TrafficSpeed.Text = "—";
                TrafficTotals.Text = L10n.Text("Нет активного соединения");
            }
            return;
        }
        readingTraffic = true;
        try {
            var current = await engine.ReadTrafficAsync(trafficCancellation.Token);
            if (closing) return;
            if (current == null) { TrafficSpeed.Text = L10n.Text("Данные временно недоступны"); return; }
            var previous = lastTraffic;
            // The first sample of a session only sets a baseline and totals, because a rate needs
            // two samples from the same session.
            if (previous == null || previous.Session != current.Session) {
                TrafficChart.Reset();
                lastTraffic = current;
                TrafficTotals.Text = L10n.Format("Получено {0} · отправлено {1}", FormatTraffic(current.Downloaded), FormatTraffic(current.Uploaded));
                return;
            }
            // The elapsed time has a 0.1-second floor so it never divides by zero, and negative
            // deltas count as zero. Example: 5,000,000 to 7,000,000 bytes downloaded over 2 s
            // gives 1,000,000 B/s, shown as 976.6 КБ/с.
            var seconds = Math.Max(0.1, (current.At - previous.At).TotalSeconds);
            var upload = Math.Max(0L, current.Uploaded - previous.Uploaded) / seconds;
            var download = Math.Max(0L, current.Downloaded - previous.Downloaded) / seconds;
            TrafficChart.Add(upload, download);
            TrafficSpeed.Text = L10n.Format("↓ {0}/с     ↑ {1}/с", FormatTraffic(download), FormatTraffic(upload));
            TrafficTotals.Text = L10n.Format("Получено {0} · отправлено {1}", FormatTraffic(current.Downloaded), FormatTraffic(current.Uploaded));
            lastTraffic = current;
        } catch (OperationCanceledException) {
        } catch {
            if (!closing) TrafficSpeed.Text = L10n.Text("Данные временно недоступны");
        } finally { readingTraffic = false; }
    }
    internal static string FormatTraffic(double bytes) {
        // The thresholds are binary multiples. Example: 1,572,864 bytes is below 1073741824 but at
        // least 1048576, so it shows as 1.5 МБ.
        if (bytes >= 1073741824d) return L10n.Format("{0:F2} ГБ", bytes / 1073741824d);
        if (bytes >= 1048576d) return L10n.Format("{0:F1} МБ", bytes / 1048576d);
        if (bytes >= 1024d) return L10n.Format("{0:F1} КБ", bytes / 1024d);
        return L10n.Format("{0:0} Б", bytes);
    }
    /// <summary>
    /// Holds the task of the most recently started application update check, so callers can await
    /// it.
    /// </summary>
    internal Task? ApplicationUpdateOperation { get; private set; }
    void InitializeApplicationUpdates() {
        Opened += (_, _) => BeginStartupUpdateCheck();
    }
    internal void BeginStartupUpdateCheck() {
        if (startupUpdateChecked || closing) return;
        // The flag is set before the check starts, so repeated `Opened` events check at startup
        // only once.
        startupUpdateChecked = true;
        ApplicationUpdateOperation = CheckForApplicationUpdateAsync();
    }
    async void CheckApplicationUpdate(object? sender, RoutedEventArgs e) {
        // A manual click always calls the check, which returns at once if another check is still
        // running.
        ApplicationUpdateOperation = CheckForApplicationUpdateAsync();
        await ApplicationUpdateOperation;
    }
    internal async Task CheckForApplicationUpdateAsync() {
        // A non-null `updateCancellation` marks a check in progress, and the finally block always
        // clears it.
        if (updateCancellation != null || closing) return;
        var feed = UpdateFeedAddress();
        if (feed == null) {
            AppUpdateStatus.Text = L10n.Text("Онлайн-обновления появятся после подключения сайта издателя. Можно открыть подписанный пакет вручную.");
            return;
        }
        // A single 25-second budget covers validating the feed address, fetching the manifest and
        // parsing it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        updateCancellation = timeout;
        SetUpdateBusy(true);
        AppUpdateStatus.Text = L10n.Text("Проверяем обновления приложения…");
        try {
            SubscriptionClient.ValidateUrl(feed);
            var document = await UpdateManifestFetcher(feed, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            // The fetched document goes through `SignedDocuments.Release` with the trust key, app
            // id, current version and current UTC time. Its exceptions are handled by the catch
            // blocks below.
            var manifest = SignedDocuments.Release(document, UpdateTrustKey(), ProductIdentity.Current.AppId,
                UpdateCoordinator.CurrentVersion, DateTimeOffset.UtcNow, true);
            // An equal or older version clears any earlier offer, so nothing stale is presented
            // later.
            if (Version.Parse(manifest.Version) <= Version.Parse(UpdateCoordinator.CurrentVersion)) {
                pendingUpdateOffer = null;
                AppUpdateStatus.Text = L10n.Text("Установлена актуальная версия.");
                return;
            }
            if (!SignedDocuments.RolloutEligible(manifest,
                    AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "|" + Environment.UserName)) {
                AppUpdateStatus.Text = L10n.Text("Обновление выпускается постепенно. Dalneto проверит доступность при следующем запуске.");
                return;
            }
            // The manifest and the raw document are kept together, and the offer is shown from the
            // finally block.
            pendingUpdateOffer = (manifest, document);
            AppUpdateStatus.Text = L10n.Format("Доступна версия {0}. Рекомендуем обновить приложение.", manifest.Version);
        } catch (ProfileException ex) {
            AppUpdateStatus.Text = ex.Message;
        } catch (OperationCanceledException) {
            if (!closing) AppUpdateStatus.Text = L10n.Text("Проверка обновления отменена или истекло время ожидания.");
        } catch {
            if (!closing) AppUpdateStatus.Text = L10n.Text("Не удалось проверить обновления. Приложение продолжает работать; повторите проверку позже.");
        } finally {
            updateCancellation = null;
            // A closing window skips re-enabling the controls and presenting the offer.
            if (!closing) { SetUpdateBusy(false); TryPresentUpdateOffer(); }
        }
    }
}
