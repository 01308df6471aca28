/*
 * MainWindow's share of accessibility, theming, automatic server choice and consented error
 * reports. High contrast comes from the saved preference or the system, and it overrides brand
 * brushes with tracked resource keys. Automatic selection probes candidate servers and caches
 * results per profile id in measurements, which is scoped to the active subscription. After each
 * await the subscription and server list are checked against a snapshot, and a manual check or a
 * 3-minute timer picks a server and may switch the live connection. A 1-minute timer and the
 * Opened event send pending reports. Preference changes go through CommitPreferences, whose false
 * result aborts or reverts the step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    public MainWindow() : this(new SecureStore(null))
    {
    }

    public MainWindow(SecureStore storage) : this(storage, new VpnEngine(null), () => new VpnEngine(null),
        () => VpnEngine.IsAdministrator, VpnEngine.FindActiveTunnel, () => new SubscriptionClient(null, null))
    {
        // These initializers run only on this path; a caller that uses the injected-dependency
        // constructor directly skips them.
        RefreshDesktopRegistrations();
        InitializeNetworkMonitoring();
        InitializeLaunchBehavior();
        InitializeNativeIntegration();
        InitializeGuard();
        InitializeAutomaticReports();
    }

    private void InitializeAccessibility()
    {
        HighContrastToggle.IsChecked = saved.HighContrast;
        // Cycle keeps Tab focus inside the modal overlay instead of letting it reach controls
        // behind it.
        KeyboardNavigation.SetTabNavigation(ModalOverlay, KeyboardNavigationMode.Cycle);
        RefreshAccessibility();
    }

    private void HighContrastChanged(object? sender, RoutedEventArgs e)
    {
        if (loading) return;
        if (CommitPreferences(saved with { HighContrast = HighContrastToggle.IsChecked == true })) RefreshAccessibility();
    }

    private void RefreshAccessibility()
    {
        // Either the user's saved choice or the system detector turns the contrast palette on.
        var enabled = saved.HighContrast || HighContrastDetector();
        // Removes every key added by the previous call before re-adding, so switching contrast off
        // leaves no stale overrides behind.
        foreach (var resource in contrastResources) Resources.Remove(resource);
        contrastResources.Clear();
        Classes.Set("high-contrast", enabled);
        if (!enabled)
        {
            RestoreBrandColors();
            return;
        }

        Color NativeColor(int index, Color fallback)
        {
            // System colors are read only on Windows with system high contrast active; a
            // user-forced contrast mode elsewhere uses the fallback colors.
            if (!OperatingSystem.IsWindows() || !HighContrastDetector()) return fallback;
            var color = GetSysColor(index);
            // GetSysColor packs red in the low byte, then green, then blue, so 0x0000FFFF becomes
            // R=255, G=255, B=0.
            return Color.FromRgb((byte)color, (byte)(color >> 8), (byte)(color >> 16));
        }
        void Put(string name, object value)
        {
            Resources[name] = value;
            contrastResources.Add(name);
        }

        var canvas = NativeColor(5, Colors.Black);
        var text = NativeColor(8, Colors.White);
        var accent = NativeColor(13, Color.Parse("#FFFF66"));
        var on = NativeColor(14, Colors.Black);
        // Background-like brushes all collapse to the single canvas color.
        foreach (var name in new[] { "Canvas", "Surface", "Inset", "Hover", "SelectedHover", "Disabled", "Sidebar", "Support", "Power", "WarningSurface", "NavHover", "HeroRing", "ProgressTrack" })
            Put("Dalneto" + name, new SolidColorBrush(canvas));
        foreach (var name in new[] { "Text", "Muted", "Faint", "NavText", "OnNavy", "HeroMuted", "SupportIcon", "Border", "SupportBorder", "NavyLine", "PowerBorder", "HeroRingInner", "DisabledText" })
            Put("Dalneto" + name, new SolidColorBrush(text));
        foreach (var name in new[] { "Accent", "AccentHover", "StateConnected", "StateConnecting", "Warning", "PowerConnectedBorder", "StateIdle" })
            Put("Dalneto" + name, new SolidColorBrush(accent));
        // Selected and active states also use the canvas color.
        foreach (var name in new[] { "Selected", "NavActive", "PowerConnected" })
            Put("Dalneto" + name, new SolidColorBrush(canvas));
        Put("DalnetoOnAccent", new SolidColorBrush(on));
        // The hero start and end keys hold raw Color values rather than brushes.
        Put("DalnetoHeroStart", canvas);
        Put("DalnetoHeroEnd", canvas);
        // Alpha 230 of 255 makes the overlay about 90% opaque canvas.
        Put("DalnetoOverlay", new SolidColorBrush(Color.FromArgb(230, canvas.R, canvas.G, canvas.B)));
    }

    private void InitializeAppearance()
    {
        // The item order must match the numeric values of AppTheme, because the selected index and
        // the enum are cast into each other.
        ThemeSelector.ItemsSource = new[] { L10n.Text("Как на устройстве"), L10n.Text("Светлая"), L10n.Text("Тёмная") };
        ThemeSelector.SelectedIndex = (int)saved.Theme;
        ApplyAppearance(saved.Theme);
    }

    private void ApplyAppearance(AppTheme theme)
    {
        RequestedThemeVariant = theme switch { AppTheme.Light => ThemeVariant.Light, AppTheme.Dark => ThemeVariant.Dark, _ => ThemeVariant.Default };
        QuickSystemTheme.Classes.Set("selected", theme == AppTheme.System);
        QuickLightTheme.Classes.Set("selected", theme == AppTheme.Light);
        QuickDarkTheme.Classes.Set("selected", theme == AppTheme.Dark);
    }

    private void ChooseTheme(AppTheme theme)
    {
        // changingTheme blocks re-entry, because setting SelectedIndex below raises ThemeChanged,
        // which calls back into this method.
        if (loading || closing || changingTheme) return;
        if (!CommitPreferences(saved with { Theme = theme }))
        {
            // If the save fails, the selector snaps back to the stored theme without applying
            // anything.
            changingTheme = true;
            ThemeSelector.SelectedIndex = (int)saved.Theme;
            changingTheme = false;
            return;
        }
        changingTheme = true;
        try { ThemeSelector.SelectedIndex = (int)theme; ApplyAppearance(theme); }
        finally { changingTheme = false; }
    }

    private void ThemeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The unsigned cast rejects -1 (no selection) and any index above 2 in one comparison.
        if ((uint)ThemeSelector.SelectedIndex <= 2) ChooseTheme((AppTheme)ThemeSelector.SelectedIndex);
    }

    private void QuickThemeChanged(object? sender, RoutedEventArgs e) =>
        ChooseTheme(sender == QuickLightTheme ? AppTheme.Light : sender == QuickDarkTheme ? AppTheme.Dark : AppTheme.System);

    private void EnsureMeasurementScope()
    {
        // The measurement cache and stability state are reset whenever the active subscription
        // differs from the one they were gathered for.
        if (measurementSubscriptionId == saved.ActiveSubscriptionId) return;
        measurementSubscriptionId = saved.ActiveSubscriptionId;
        measurements.Clear();
        stability.Clear();
        selectedAutomaticallyAt = null;
        selectedAutomaticallyId = null;
        if (AutoSelectionSummary is not null) AutoSelectionSummary.Text = "";
    }

    private void VerifyAutomaticScope(string subscription, IReadOnlyList<ServerProfile> snapshot)
    {
        // Throws if the subscription or its server list changed while an await was in progress, so
        // results are never applied to a different list.
        if (saved.ActiveSubscriptionId != subscription || !saved.Servers.SequenceEqual(snapshot))
            throw new ProfileException(L10n.Text("Список текущей подписки изменился. Повторите автовыбор."));
    }

    private void InitializeAutomaticSelection()
    {
        automaticTimer = new DispatcherTimer(TimeSpan.FromMinutes(3), DispatcherPriority.Background, (_, _) => RecheckAutomatic());
        automaticTimer.Start();
    }

    internal void RecheckAutomatic()
    {
        // The timer re-check runs only while connected, idle, with no modal shown and automatic
        // selection on; the task is stored, not awaited.
        if (closing || suspended || busy || refreshingSubscription || ModalOverlay.IsVisible || !saved.AutomaticSelection || engine.State != ConnectionState.Connected)
            return;
        activeOperation = ChooseAutomaticAsync(false);
    }

    private IReadOnlyList<ServerProfile> AutomaticCandidates()
    {
        EnsureMeasurementScope();
        // Automatic group profiles expand into their members, and DistinctBy keeps the first
        // profile for each id.
        var expanded = saved.Servers.SelectMany(p =>
            p.IsAutomatic ? p.Members : new[] { p })
            .DistinctBy(p => p.Id).ToArray();
        var regular = expanded.Where(p => !ProfileSelection.IsNativeAutomatic(p)).ToArray();
        // Native automatic profiles are used only when nothing else remains.
        return regular.Length == 0 ? expanded : regular;
    }

    private async Task<ServerProfile> ResolveAsync(ServerProfile selected, CancellationToken ct)
    {
        // The profile is returned untouched unless it is automatic or global automatic selection
        // is on.
        if (!selected.IsAutomatic && !saved.AutomaticSelection) return selected;
        EnsureMeasurementScope();
        var subscription = saved.ActiveSubscriptionId;
        var snapshot = saved.Servers.ToArray();
        // With global selection off, an automatic profile is resolved only among its own members.
        var candidates = selected.IsAutomatic && !saved.AutomaticSelection ? selected.Members : AutomaticCandidates();
        var candidateIds = candidates.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var cached = measurements.Values.Where(p => candidateIds.Contains(p.Profile.Id)).ToArray();
        IReadOnlyList<ServerMeasurement> results = cached;
        // Cached results are reused only when every candidate id has one; a single missing id
        // re-measures all candidates.
        if (cached.Length != candidateIds.Count)
        {
            results = await new ServerSelection(CreateProbe).MeasureAsync(candidates, ct, (d, t) =>
                ResolvingStatus(L10n.Format("Переподключение: проверяем серверы… {0}/{1}", d, t)));
            VerifyAutomaticScope(subscription, snapshot);
            // Candidates are removed first so an id absent from the new results does not keep an
            // old measurement.
            foreach (var item in candidates) measurements.Remove(item.Id);
            foreach (var item in results) measurements[item.Profile.Id] = item;
        }
        VerifyAutomaticScope(subscription, snapshot);
        // Picks the lowest latency among available results; OrderBy is stable, so ties keep
        // candidate order.
        var best = results.Where(p => p.Available).OrderBy(p => p.Milliseconds).FirstOrDefault()
            ?? throw new ProfileException(L10n.Text("Серверы не ответили на проверку. Выберите сервер вручную или повторите позже."));
        selectedAutomaticallyId = best.Profile.Id;
        selectedAutomaticallyAt = DateTimeOffset.UtcNow;
        AutoSelectionSummary.Text = L10n.Format("Выбран {0} · {1} мс", best.Profile.DisplayName, best.Milliseconds);
        return best.Profile;
    }

    /// <summary>
    /// Progress of the re-check that precedes a reconnect; ServerSelection reports it on the UI
    /// thread.
    /// </summary>
    private void ResolvingStatus(string text) => AutoSelectionSummary.Text = text;

    private void UseManualSelection(object? s, RoutedEventArgs e)
    {
        if (busy || closing) return;
        var active = activeProfile;
        // Only an id that still exists in the current subscription is kept.
        var activeId = active is not null && saved.Servers.Any(p => p.Id == active.Id)
            ? active.Id : saved.SelectedId;
        if (CommitPreferences(saved with { AutomaticSelection = false, SelectedId = activeId }))
        {
            AutoSelectionSummary.Text = "";
            FilterServers();
            SetBusy(false);
        }
    }

    private async void AutomaticSelection(object? s, RoutedEventArgs e)
    {
        // A second click while a check runs cancels it instead of starting another.
        if (automaticCheck) { action?.Cancel(); return; }
        if (busy || closing || refreshingSubscription || saved.Servers.Count == 0) return;
        activeOperation = ChooseAutomaticAsync(true);
        await activeOperation;
    }

    private async Task ChooseAutomaticAsync(bool requested)
    {
        EnsureMeasurementScope();
        // When connected, the stored SelectedId is left alone and the switch happens after the
        // check; when disconnected, the pick becomes SelectedId.
        var wasConnected = engine.State == ConnectionState.Connected;
        // The prior preferences are kept so AutomaticSelection can be restored if the switch
        // fails.
        var before = saved;
        var snapshot = saved.Servers.ToArray();
        automaticCheck = true;
        probing = true;
        action = new CancellationTokenSource();
        SetBusy(true);
        ServerProfile? chosen = null;
        AutoSelectionSummary.Text = L10n.Text("Проверяем доступность и пинг серверов…");
        try
        {
            var candidates = AutomaticCandidates();
            var results = await new ServerSelection(CreateProbe).MeasureAsync(candidates, action.Token, (d, t) =>
                AutoSelectionSummary.Text = L10n.Format("Проверяем серверы… {0}/{1}", d, t));
            action.Token.ThrowIfCancellationRequested();
            VerifyAutomaticScope(before.ActiveSubscriptionId, snapshot);
            foreach (var item in candidates) measurements.Remove(item.Id);
            foreach (var item in results) measurements[item.Profile.Id] = item;
            // A user request takes the fastest available server, while a timer re-check defers to
            // stability.Choose with the current id and the time of the last automatic pick.
            var best = requested
                ? results.Where(p => p.Available).OrderBy(p => p.Milliseconds).FirstOrDefault()?.Profile
                : stability.Choose(results, activeProfile?.Id, selectedAutomaticallyAt, null);
            if (best is null) throw new ProfileException(L10n.Text("Серверы не ответили на проверку. Выберите сервер вручную или повторите позже."));
            chosen = best;
            var next = saved with { AutomaticSelection = true, SelectedId = wasConnected ? saved.SelectedId : best.Id };
            if (!CommitPreferences(next)) { chosen = null; return; }
            // The timestamp moves only when the pick changes, so it records how long the current
            // automatic choice has held.
            if (best.Id != selectedAutomaticallyId)
            {
                selectedAutomaticallyId = best.Id;
                selectedAutomaticallyAt = DateTimeOffset.UtcNow;
            }
            var milliseconds = results.First(p => p.Profile.Id == best.Id).Milliseconds;
            AutoSelectionSummary.Text = L10n.Format("Выбран {0} · {1} мс. Ответили {2}/{3}.", best.DisplayName, milliseconds, results.Count(p => p.Available), candidates.Count);
            Notice.Text = L10n.Text("Автовыбор обновляется каждые 3 минуты. Нажмите на страну для ручного выбора.");
            FilterServers();
        }
        catch (OperationCanceledException) { AutoSelectionSummary.Text = L10n.Text("Проверка отменена. Выбор сервера сохранён."); }
        catch (ProfileException ex) { AutoSelectionSummary.Text = ex.Message; }
        catch { AutoSelectionSummary.Text = L10n.Text("Не удалось проверить серверы. Текущее соединение сохранено."); }
        finally
        {
            action?.Dispose();
            action = null;
            automaticCheck = false;
            probing = false;
            // Busy state is not touched while the window is closing.
            if (!closing) SetBusy(false);
        }
        // The switch runs after the finally block, so busy and probing flags are already cleared
        // for SwitchAsync.
        if (chosen is not null && wasConnected && !closing && !suspended && engine.State == ConnectionState.Connected && activeProfile?.Id != chosen.Id)
        {
            await SwitchAsync(chosen, saved.Mode, true);
            if (activeProfile?.Id != chosen.Id)
            {
                // Only the AutomaticSelection flag is restored; SelectedId was not changed for a
                // connected session.
                CommitPreferences(saved with { AutomaticSelection = before.AutomaticSelection });
                AutoSelectionSummary.Text = L10n.Text("Новый сервер не подключился. Прежний выбор сохранён.");
            }
        }
    }

    private void InitializeAutomaticReports()
    {
        automaticReportTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            async (_, _) => await SendAutomaticReportTick());
        automaticReportTimer.Start();
        // Opening the window triggers an immediate tick instead of waiting for the first minute.
        Opened += async (_, _) => await SendAutomaticReportTick();
    }

    private void UpdateAutomaticReportsUi()
    {
        // The flag stops AutomaticReportsChanged from treating these programmatic updates as user
        // input.
        updatingAutomaticReports = true;
        try
        {
            var endpoint = ProductIdentity.Current.ReportUrl;
            AutomaticReportsLabel.Text = L10n.Text("Разрешаю автоматически отправлять отчёты об ошибках");
            AutomaticReportsHelp.Text = L10n.Text("Только версия приложения, система, режим соединения и коды ошибок. Без ссылок подписок, ключей, адресов серверов и истории сайтов. Не чаще раза в час. Можно отключить в любой момент.");
            // Consent given for another endpoint counts as off, so a changed report URL needs a
            // fresh opt-in.
            AutomaticReportsToggle.IsChecked = endpoint is not null && saved.AutomaticReportConsent?.Endpoint == endpoint;
            // Stays enabled without an endpoint when an old consent exists, so it can still be
            // withdrawn.
            AutomaticReportsToggle.IsEnabled = endpoint is not null || saved.AutomaticReportConsent is not null;
            AutomaticReportsDestination.Text = endpoint is null ? L10n.Text("Сервер отчётов ещё не подключён. Пока можно сохранить отчёт в файл.") : L10n.Format("Получатель отчётов: {0}. Хранение — до 30 дней. Сервер видит IP соединения, но не сохраняет его в отчёте.", new Uri(endpoint).IdnHost);
        }
        finally { updatingAutomaticReports = false; }
    }

    private void AutomaticReportsChanged(object? sender, RoutedEventArgs e)
    {
        if (loading || updatingAutomaticReports) return;
        var endpoint = ProductIdentity.Current.ReportUrl;
        // Consent records the endpoint and time; unchecking or lacking an endpoint stores null.
        var consent = AutomaticReportsToggle.IsChecked == true && endpoint is not null
            ? new ReportConsent(endpoint, DateTimeOffset.UtcNow)
            : null;
        // A send already in flight is cancelled, and both delivery stamps are cleared so the new
        // consent starts fresh.
        automaticReportCancellation?.Cancel();
        CommitPreferences(saved with { AutomaticReportConsent = consent, ReportDeliveredAt = null, ReportAttemptedAt = null });
        UpdateAutomaticReportsUi();
    }

    internal async Task SendAutomaticReportTick()
    {
        // automaticReportSending prevents overlapping sends from the timer and the Opened handler.
        if (closing || automaticReportSending) return;
        var endpoint = ProductIdentity.Current.ReportUrl;
        var context = new DiagnosticContext(saved.Mode.ToString(), engine.State.ToString(), saved.Servers.Count, saved.AutoRecover, saved.SubscriptionUpdateHours > 0);
        // AutomaticReports.Pending decides from consent, endpoint and both stamps whether a report
        // is due; null means nothing to send.
        if (AutomaticReports.Pending(DiagnosticJournal.Current.Create(context), saved.AutomaticReportConsent, endpoint, saved.ReportDeliveredAt, saved.ReportAttemptedAt, DateTimeOffset.UtcNow) is not { } report) return;
        // The attempt is persisted before sending, so later ticks see it even if the send fails or
        // the app closes.
        if (!CommitPreferences(saved with { ReportAttemptedAt = DateTimeOffset.UtcNow })) return;
        automaticReportSending = true;
        // Captured so delivery is recorded only if consent was not changed during the send.
        var consent = saved.AutomaticReportConsent;
        using var stop = new CancellationTokenSource();
        automaticReportCancellation = stop;
        try
        {
            using var client = AutomaticReportFactory();
            await client.SendAsync(endpoint!, report, stop.Token);
            // A cancel from a consent change or a close skips recording delivery.
            if (!closing && !stop.IsCancellationRequested && saved.AutomaticReportConsent == consent)
            {
                // Delivery is stamped with the report's creation time, not the time it was sent.
                CommitPreferences(saved with { ReportDeliveredAt = report.CreatedAt });
                DiagnosticJournal.Current.Record(DiagnosticCode.ReportSent);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidOperationException or OperationCanceledException or ProfileException) { }
        finally { automaticReportSending = false; automaticReportCancellation = null; }
    }
}
