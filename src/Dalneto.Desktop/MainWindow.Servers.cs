/*
 * Builds the main window's startup state, switches between its pages, and turns the saved server
 * list into the filtered, ordered list shown to the user. Picking a server or a connection mode
 * only updates the saved state while disconnected; while connected it goes through SwitchAsync,
 * which probes the new server before dropping the old connection and tries to restore the old one
 * if the switch fails. The loading flag mutes change handlers until the constructor finishes, and
 * the filtering flag mutes selection events while the list is rebuilt. The internal delegate
 * properties hold default factories, clocks and launchers that can be replaced.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The default reports that high contrast is off.
    /// </summary>
    internal Func<bool> HighContrastDetector { get; set; } = static () => false;
    private readonly HashSet<string> contrastResources = new();

    internal Func<AutomaticReportClient> AutomaticReportFactory { get; set; } =
        () => new AutomaticReportClient();

    private SavedState saved = new();
    private readonly Stopwatch connectedTime = new();
    private bool loading = true;
    /// <summary>
    /// Restarts the current executable through the shell with the "runas" verb to ask for
    /// elevation, adding --connect-once when connect is true. It returns false when no process is
    /// returned or Win32Exception is thrown, such as when the elevation prompt is refused.
    /// </summary>
    internal Func<bool, bool> ElevationLauncher { get; set; } = static connect =>
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!) {UseShellExecute = true, Verb = "runas"};
        start.Arguments = connect ? "--elevated --connect-once" : "--elevated";
        // Disposing only releases this process handle; the started instance keeps running.
        try { using var process = Process.Start(start); return process != null; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    };
    /// <summary>
    /// Latest latency result per server Id; FilterServers uses it for ordering and for each item's
    /// MeasuredLatency.
    /// </summary>
    private readonly Dictionary<string, ServerMeasurement> measurements = new();
    private readonly ServerStability stability = new();

    internal Func<TimeSpan, CancellationToken, Task> RecoveryDelay { get; set; } = Task.Delay;
    internal Action<bool> RegisterBrowserImport { get; set; } = enabled =>
        BrowserImport.Register(enabled, Environment.ProcessPath!);
    /// <summary>
    /// Ignores the system proxy settings and does not follow redirects; connecting is limited to 4
    /// seconds and each whole request to 10 seconds.
    /// </summary>
    internal Func<HttpClient> InspectionClient { get; set; } = static () =>
        new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(4)
        })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    internal Action<bool> RegisterStartup { get; set; } = StartupRegistration.Set;
    internal Func<ControlClient> ControlFactory { get; set; } = () => new ControlClient();
    internal Func<DateTimeOffset> SubscriptionClock { get; set; } = () => DateTimeOffset.UtcNow;
    internal Action<Uri> OpenSupportLink { get; set; } = uri =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) {UseShellExecute = true});
    private readonly CancellationTokenSource trafficCancellation = new();

    // Tests replace the feed and signing key so network/package paths stay local.
    internal Func<string?> UpdateFeedAddress { get; set; } =
        () => ProductIdentity.Current.UpdateUrl;
    internal Func<string, CancellationToken, Task<string>> UpdateManifestFetcher { get; set; } =
        UpdateCoordinator.FetchManifestAsync;
    internal Func<string> UpdateTrustKey { get; set; } = () => Branding.PublicKey;

    internal MainWindow(SecureStore storage, IVpnEngine vpn,
        Func<IVpnEngine> probes, Func<bool> admin, Func<string?> tunnel,
        Func<SubscriptionClient> downloads)
    {
        store = storage;
        engine = vpn;
        probeFactory = probes;
        isAdministrator = admin;
        activeTunnel = tunnel;
        subscriptionFactory = downloads;
        string? storageError = null;
        // If loading fails, saved keeps its default empty state and the error text later takes the
        // place of the usual hint in Notice.
        try { saved = store.Load(); }
        catch (ProfileException error) { storageError = error.Message; }
        // Runs before every L10n.Text call in this constructor, so all of them use the saved
        // language.
        L10n.Configure(saved.Language);
        InitializeComponent();
        HomeProviders.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<HomeProvider>((_, _) => ProviderCard.Build(new RootProvider(this)));
        InitializeBranding();
        InitializeLocalization();
        // Posts engine updates to the UI thread and checks closing when the post runs, because the
        // window may start closing between posting and running.
        engine.Changed += update => Dispatcher.UIThread.Post(() =>
        {
            if (!closing) UpdateConnection(update);
        });
        // Ticks once a second at background priority; the tick awaits the traffic read after the
        // elapsed time and the update offer are refreshed.
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            async (_, _) =>
            {
                ElapsedText.Text = FormatElapsed(connectedTime.Elapsed);
                TryPresentUpdateOffer();
                await ReadTrafficTick();
            });
        timer.Start();
        // A storage error takes precedence; otherwise the hint depends on whether any servers are
        // saved.
        Notice.Text = storageError ?? (saved.Servers.Count > 0
            ? L10n.Text("Выберите страну и подключитесь.")
            : L10n.Text("Добавьте подписку, чтобы увидеть доступные страны."));
        BypassLan.IsChecked = saved.BypassLan;
        ReducedMotion.IsChecked = saved.ReducedMotion;
        Classes.Set("reduced-motion", saved.ReducedMotion);
        // The elevation button is only shown when the process is not already elevated.
        AdminButton.IsVisible = !isAdministrator();
        InitializeFeatures();
        InitializeApplicationUpdates();
        InitializeRouting();
        InitializeImports();
        InitializeConvenience();
        InitializeAccessibility();
        InitializeSubscriptionUpdates();
        InitializeAppearance();
        InitializeLifecycle();
        UpdateAutomaticReportsUi();
        RefreshUi();
        // Cleared only after every initializer has run, so events raised while controls receive
        // their saved values do not trigger filtering, selection or mode changes.
        loading = false;
        Closing += OnClosing;
    }

    /// <summary>
    /// Null when the list is empty or no server has the saved SelectedId.
    /// </summary>
    private ServerProfile? Selected => saved.Servers.FirstOrDefault(p => p.Id == saved.SelectedId);

    /// <summary>
    /// Shows the page whose name matches and hides the others. "diagnostics" has no navigation item
    /// marked active here, and an unknown name hides every page while the titles fall back to the
    /// connection texts.
    /// </summary>
    private void SetPage(string page)
    {
        ToolsPage.IsVisible = page == "tools"; ToolsNav.Classes.Set("active", page == "tools");
        RoutingPage.IsVisible = page == "routing"; RoutingNav.Classes.Set("active", page == "routing");
        DiagnosticsPage.IsVisible = page == "diagnostics";
        ConnectionPage.IsVisible = page == "connection";
        SubscriptionPage.IsVisible = page == "subscription";
        SettingsPage.IsVisible = page == "settings";
        ConnectionNav.Classes.Set("active", page == "connection");
        SubscriptionNav.Classes.Set("active", page == "subscription");
        SettingsNav.Classes.Set("active", page == "settings");
        PageTitle.Text = page switch
        {
            "tools" => L10n.Text("Инструменты"),
            "routing" => L10n.Text("Маршруты"),
            "diagnostics" => L10n.Text("Поддержка"),
            "subscription" => L10n.Text("Подписка"),
            "settings" => L10n.Text("Настройки"),
            _ => L10n.Text("Подключение"),
        };
        PageSubtitle.Text = page switch
        {
            "tools" => L10n.Text("Статистика и проверка соединения"),
            "routing" => L10n.Text("Ваши приложения, сайты и профили DNS"),
            "diagnostics" => L10n.Text("Помощь, диагностика и технические отчёты"),
            "subscription" => L10n.Text("Серверы вашего провайдера"),
            "settings" => L10n.Text("Соединение и поведение приложения"),
            _ => L10n.Text("Выберите страну и режим соединения"),
        };
    }
    private void ShowConnection(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("connection");
    private void ShowSubscription(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("subscription");
    private void ShowTools(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("tools");
    private void ShowRouting(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("routing");
    private void ShowSettings(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("settings");
    private void RevealChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // '\0' removes the mask so the link is shown as typed; otherwise each character is drawn
        // as '●'.
        if (SubscriptionInput != null)
            SubscriptionInput.PasswordChar = RevealLink.IsChecked == true ? '\0' : '●';
    }
    private void SearchChanged(object? s, TextChangedEventArgs e) { if (!loading) FilterServers(); }

    /// <summary>
    /// Matching is case-insensitive: substring on display name, name and description, exact match
    /// on country code, and an empty query matches every server. Favorites come first, then lowest
    /// latency, with unmeasured or failed servers at int.MaxValue. Example: favorite A unmeasured,
    /// favorite B at 120 ms, and C at 40 ms are ordered B, A, C.
    /// </summary>
    private void FilterServers()
    {
        EnsureMeasurementScope();
        string q = ServerSearch.Text?.Trim() ?? "";
        var filtered = saved.Servers
            .Where(p => p.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || p.CountryCode.Equals(q, StringComparison.OrdinalIgnoreCase)
                || p.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => saved.FavoriteIds.Contains(p.Id))
            .ThenBy(p => measurements.TryGetValue(p.Id, out var measurement) ? measurement.Milliseconds ?? int.MaxValue : int.MaxValue)
            .Select(p =>
            {
                var favorite = saved.FavoriteIds.Contains(p.Id);
                // MeasuredLatency is null when the server was never measured and -1 when a
                // measurement exists without milliseconds.
                return p with { IsFavorite = favorite, MeasuredLatency = measurements.TryGetValue(p.Id, out var measurement) ? measurement.Milliseconds ?? -1 : null };
            })
            .ToList();
        // Resetting ItemsSource and SelectedItem raises selection changes; the flag makes
        // ServerSelected ignore them, and the finally block clears it even if binding throws.
        filtering = true;
        try
        {
            ServersList.ItemsSource = filtered;
            // Stays null when the selected server is filtered out by the search.
            ServersList.SelectedItem = filtered.FirstOrDefault(p => p.Id == saved.SelectedId);
        }
        finally { filtering = false; }
        UpdateFavorite();
        // EmptyServers covers having no servers at all, while ServerHint covers a search that
        // matches nothing.
        EmptyServers.IsVisible = saved.Servers.Count == 0;
        ServerHint.IsVisible = filtered.Count == 0 && saved.Servers.Count > 0;
        ServerHint.Text = (filtered.Count == 0 && saved.Servers.Count > 0
            ? L10n.Text("Ничего не найдено")
            : engine.State == ConnectionState.Connected
                ? L10n.Text("Нажмите на страну, чтобы сменить маршрут")
                : L10n.Text("Доступные локации вашей подписки"));
        // While connected this names the server actually in use, which can differ from the saved
        // selection.
        ConnectionDescription.SourceText = (engine.State == ConnectionState.Connected ? activeProfile : Selected)?.DisplayName
            ?? L10n.Text("Добавьте подписку для подключения");
    }

    private async void ServerSelected(object? s, SelectionChangedEventArgs e)
    {
        // Any manual pick below turns automatic selection off and clears its summary.
        if (loading || filtering || busy || ServersList.SelectedItem is not ServerProfile target) return;
        saved = saved with { AutomaticSelection = false };
        AutoSelectionSummary.Text = ""; AutoSelectButton.Classes.Set("selected", false);
        // Choosing the server that is already selected only persists the cleared automatic flag.
        if (target.Id == saved.SelectedId)
        {
            TrySave();
            SetBusy(busy);
            return;
        }
        if (engine.State == ConnectionState.Connected)
        {
            // Goes through ResolveAsync for the target, then probes it before the live connection
            // is replaced.
            activeOperation = SwitchAsync(target, saved.Mode, true, true);
            await activeOperation;
        }
        else
        {
            // Latency is reset to a placeholder because the stored reading belonged to the
            // previous selection.
            saved = saved with { SelectedId = target.Id }; LatencyText.Text = L10n.Text("— мс"); TrySave();
            ConnectionDescription.SourceText = target.DisplayName;
            UpdateFavorite();
            SetBusy(busy);
        }
    }

    private void UpdateModeUi(ConnectionMode mode)
    {
        TunModeButton.Classes.Set("selected", mode == ConnectionMode.Tun);
        ProxyModeButton.Classes.Set("selected", mode == ConnectionMode.Proxy);
        ModeHint.Text = mode == ConnectionMode.Tun
            ? L10n.Text("TUN — VPN для всех приложений и игр. При первом запуске Windows запросит разрешение.")
            : L10n.Text("Прокси — VPN для браузера и приложений, которые используют настройки Windows. Некоторые программы и игры обходят его.");
        RouteSummary.Text = mode == ConnectionMode.Tun
            ? L10n.Text("TUN / ВСЁ УСТРОЙСТВО")
            : L10n.Text("ПРОКСИ / СИСТЕМНЫЕ ПРИЛОЖЕНИЯ");
        ModeBadge.Text = mode == ConnectionMode.Tun ? "TUN" : L10n.Text("ПРОКСИ");
    }

    private async void ChooseMode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading || busy || closing) return;
        // Any sender other than the proxy button counts as a request for TUN.
        ConnectionMode target = sender == ProxyModeButton ? ConnectionMode.Proxy : ConnectionMode.Tun;
        if (target == saved.Mode) return;
        if (engine.State == ConnectionState.Connected && activeProfile != null)
        {
            // reselect is false, so SwitchAsync keeps the current server as target and skips the
            // probe; only the saved SelectedId takes the passed profile's Id.
            activeOperation = SwitchAsync(Selected ?? activeProfile, target, false, true);
            await activeOperation;
        }
        else
        {
            saved = saved with { Mode = target };
            TrySave();
            UpdateModeUi(target);
        }
    }

    /// <summary>
    /// Proxy is refused while the kill switch is on or partial. TUN is refused when a tunnel
    /// adapter exists that is not this app's own live TUN connection, which includes this app's
    /// adapter name while the engine is not connected. It is also refused without administrator
    /// rights, in which case the elevation prompt is shown.
    /// </summary>
    private bool ModeAllowed(ConnectionMode mode)
    {
        if (mode == ConnectionMode.Proxy)
        {
            if (guardState is GuardState.On or GuardState.Partial)
            {
                ShowMessage(L10n.Text("Kill Switch включён"), L10n.Text("Для режима прокси сначала отключите постоянную защиту в настройках."));
                return false;
            }
            return true;
        }
        string? tunnelOwner = activeTunnel();
        bool ownedByUs = engine.State == ConnectionState.Connected
            && activeMode == ConnectionMode.Tun
            && tunnelOwner == ProductIdentity.TunnelName;
        if (tunnelOwner != null && !ownedByUs)
        {
            Notice.Text = L10n.Format("Уже активен VPN-адаптер «{0}». Для TUN сначала отключите другой VPN.", tunnelOwner);
            ShowMessage(L10n.Text("Другой VPN уже подключён"), L10n.Format(
                "Обнаружен адаптер «{0}». Два VPN в режиме TUN могут мешать друг другу. Отключите другой VPN перед подключением Dalneto или выберите режим прокси.", tunnelOwner));
            return false;
        }
        if (!isAdministrator())
        {
            Notice.Text = L10n.Text("Для TUN нужны права администратора. Прокси доступен без перезапуска.");
            ShowElevationPrompt();
            return false;
        }
        return true;
    }

    private async Task SwitchAsync(ServerProfile target, ConnectionMode mode, bool reselect = true,
        bool resolveTarget = true)
    {
        // Without an active connection there is nothing to switch, so the list and mode buttons
        // are redrawn from the saved state.
        if (activeProfile is not { } previous || !ModeAllowed(mode))
        {
            FilterServers(); UpdateModeUi(saved.Mode); return;
        }
        var previousMode = activeMode;
        var selection = target;
        bool stopped = false;
        switching = true;
        action = new CancellationTokenSource();
        SetBusy(true);
        UpdateModeUi(mode);
        Notice.Text = L10n.Text("Проверяем новый маршрут…");
        try
        {
            // With reselect false, target becomes the current server, so the probe below is
            // skipped.
            target = reselect
                ? (resolveTarget ? await ResolveAsync(target, action.Token) : target)
                : previous;
            if (previous.Id != target.Id)
            {
                await using (var probe = CreateProbe())
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(action.Token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(3));
                    // A probe failure or timeout ends the switch here, before the old connection
                    // is stopped, as does a cancellation of the whole action, since deadline is
                    // linked to it.
                    await probe.ConnectAsync(target, false, false, deadline.Token);
                }
            }
            // Checked before disconnecting so that a cancellation during probing keeps the working
            // connection.
            action.Token.ThrowIfCancellationRequested();
            Notice.Text = L10n.Text("Переключаем соединение…");
            await engine.DisconnectAsync();
            // Marks that the old connection is gone; the catch block only attempts recovery after
            // this point.
            stopped = true;
            activeProfile = target; activeMode = mode;
            await ConnectConfiguredAsync(target, mode == ConnectionMode.Tun, saved.BypassLan,
                action.Token, mode == ConnectionMode.Proxy);
            // Saves the Id of the profile passed in, not of the resolved target, so ResolveAsync
            // may connect to a different server than the one stored as selected.
            saved = saved with { SelectedId = selection.Id, Mode = mode };
            TrySave();
            Notice.Text = L10n.Format("Подключено: {0}.", target.DisplayName);
        }
        catch
        {
            // Rolls back the active profile and mode. Recovery runs only if the old connection was
            // already stopped and the window is not closing or suspended and a connection is still
            // wanted, within a 30-second limit held in recoveryAction.
            activeProfile = previous; activeMode = previousMode;
            if (stopped && !closing && !suspended && wantsConnection)
            {
                try
                {
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    recoveryAction = deadline;
                    Notice.Text = L10n.Text("Восстанавливаем предыдущее соединение…");
                    await ConnectConfiguredAsync(previous, previousMode == ConnectionMode.Tun,
                        saved.BypassLan, deadline.Token, previousMode == ConnectionMode.Proxy);
                    Notice.Text = L10n.Text("Новый маршрут не подключился. Предыдущее соединение восстановлено.");
                }
                catch { Notice.Text = L10n.Text("Не удалось подключить новый или прежний маршрут. Соединение остановлено."); }
            }
            else if (!closing)
                Notice.Text = L10n.Text("Переключение отменено или новый сервер не ответил. Текущее соединение сохранено.");
        }
        finally
        {
            recoveryAction = null;
            action.Dispose(); action = null; switching = false; SetBusy(false);
            FilterServers(); UpdateModeUi(saved.Mode);
            // Posting the captured text queues it behind engine updates already posted to the UI
            // thread, so the outcome message is the one left visible.
            var conclusion = Notice.Text;
            Dispatcher.UIThread.Post(() => { if (!closing) Notice.Text = conclusion; });
        }
    }

    private void RefreshUi()
    {
        FilterServers();
        UpdateModeUi(saved.Mode);
        ServerCount.Text = saved.Servers.Count.ToString();
        // Shows the subscription host, or the key-import label when there is no subscription URL,
        // plus the expiry date and usage when known. Bytes are divided by 1073741824, so
        // 5368709120 shows as 5.00.
        SubscriptionSummary.Text = saved.Servers.Count > 0
            ? L10n.Format("{0} серверов · ", saved.Servers.Count) +
              (saved.SubscriptionUrl == null ? L10n.Text("Импорт ключей") : new Uri(saved.SubscriptionUrl).Host) +
              (saved.ExpiresAt == null ? "" : L10n.Format("\nДействует до: {0:dd.MM.yyyy}", saved.ExpiresAt.Value.ToLocalTime())) +
              (saved.UsedBytes == null ? "" : L10n.Format("\nИспользовано: {0:F2} ГБ", saved.UsedBytes.Value / 1073741824.0) +
                  (saved.TotalBytes == null ? "" : L10n.Format(" из {0:F2} ГБ", saved.TotalBytes.Value / 1073741824.0)))
            : L10n.Text("Подписка пока не добавлена.");
        // The power button's accessible name is only updated when disconnected or in error: "add
        // subscription" with no servers, otherwise "connect".
        if (engine.State is ConnectionState.Disconnected or ConnectionState.Error)
        {
            AutomationProperties.SetName(PowerButton, saved.Servers.Count == 0 ? L10n.Text("Добавить подписку") : L10n.Text("Подключиться"));
            ConnectionHeadline.Text = L10n.Text("VPN выключен");
        }

        // Connected and connecting have their own headlines; every other state, including Error,
        // shows the VPN as off.
        ConnectionHeadline.Text = engine.State == ConnectionState.Connected
            ? L10n.Text("VPN включён")
            : engine.State == ConnectionState.Connecting
                ? L10n.Text("Подключаемся…")
                : L10n.Text("VPN выключен");
        // Reapplies the current busy state to the controls after the refresh.
        SetBusy(busy);
        UpdateSubscriptionStatus();
    }
}
