/*
 * Drives MainWindow end to end on the UI thread via Ui.Run, with the real VPN engine and a local
 * server behind Ui.Links and Ui.Stub. Most tests open a window over a fresh folder with Ui.Open,
 * subscribe with Ui.SubscribeAsync and close the window in finally, so no saved state reaches the
 * next test. Work in the window finishes asynchronously, so the tests poll with Ui.Until for the
 * visible result instead of awaiting the operation. Strings are compared through L10n, which keeps
 * the assertions valid in whichever language is configured.
 */
using Dalneto.Core;
using Dalneto.Desktop;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

/// <summary>Connecting, from the window through the real engine and the stand-in VPN server.</summary>
public class ConnectionTests
{
    // Same country as the stand-in servers, another protocol, nothing listening.
    const string DeadGerman = "trojan://p@127.0.0.1:9#%F0%9F%87%A9%F0%9F%87%AA%20Dead";

    /// <summary>
    /// The dead link shares its country with the working servers, so connecting to it has to end on
    /// a working server with another protocol.
    /// </summary>
    [Fact]
    public void ConnectsWithProtocolFallbackAndAutomaticSelection() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.SubscribeAsync(window);
            // Ui.Links holds the working servers' links; the dead one is appended on its own line.
            await Ui.ImportAsync(window, Ui.Links + "\n" + DeadGerman);
            // Selects the dead server explicitly, so the VMess server asserted next can only come
            // from fallback.
            window.ServersList.SelectedItem = window.ServersList.Items.Cast<ServerProfile>().Single(p => p.Name.EndsWith("Dead"));
            await Ui.ConnectAsync(window);
            Assert.EndsWith("Stand-in VMess", window.ConnectionDescription.Text);
            await Ui.ConnectAsync(window, false);

            Ui.Click(window.AutoSelectButton);
            // Auto-selection is over only when the button shows its idle label again and is
            // enabled.
            await Ui.Until(() => window.AutoSelectButton.Content as string == L10n.Text("Автовыбор") && window.AutoSelectButton.IsEnabled);
            Assert.Contains("Stand-in", window.AutoSelectionSummary.Text);
            // Ui.Saved reads the persisted settings, so the choice of automatic selection has to
            // be stored, not just shown.
            Assert.True(Ui.Saved(window).AutomaticSelection);
            await Ui.ConnectAsync(window);
            // The measured choice must skip the server that never answers.
            Assert.DoesNotContain("Dead", window.ConnectionDescription.Text);
            // The timed recheck measures again and keeps the working connection.
            window.RecheckAutomatic();
            // The list is re-enabled and the label restored only when the recheck has finished.
            await Ui.Until(() => window.ServersList.IsEnabled && window.AutoSelectButton.Content as string == L10n.Text("Автовыбор"));
            // The pill keeps its connected class, showing the recheck did not drop the connection.
            Assert.Contains("connected", window.StatusPill.Classes);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void TestsPingsAndKeepsTheConnectionWhenTheNewServerFails() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.SubscribeAsync(window);
            // Ui.Links plus one dead link gives three servers, which is where the "2 of 3" below
            // comes from.
            await Ui.ImportAsync(window, Ui.Links + "\ntrojan://p@127.0.0.1:9#Dead");
            Ui.Click(window.TestButton);
            await Ui.Until(() => window.ServersList.IsEnabled);
            // Only the text before the placeholder is compared, because the measured ping differs
            // from run to run.
            Assert.StartsWith(L10n.Text("Сервер отвечает. Пинг: {0} мс.").Split('{')[0], window.Notice.Text);
            Ui.Click(window.CheckAllButton);
            await Ui.Until(() => window.ServersList.IsEnabled);
            Assert.Equal(L10n.Format("Ответили {0} из {1}. Быстрые серверы подняты выше.", 2, 3), window.Notice.Text);
            // The server that did not answer ends up last, with -1 as its latency.
            Assert.Equal(-1, window.ServersList.Items.Cast<ServerProfile>().Last().MeasuredLatency);

            await Ui.ConnectAsync(window);
            // Choosing another server while connected starts a switch to it.
            window.ServersList.SelectedItem = window.ServersList.Items.Cast<ServerProfile>().Single(p => p.Name == "Dead");
            // The probe fails before the live connection is stopped; a working server is switched to.
            await Ui.Until(() => window.Notice.Text == L10n.Text("Переключение отменено или новый сервер не ответил. Текущее соединение сохранено.")
                && window.StatusPill.Classes.Contains("connected"));
            Assert.DoesNotContain("Dead", window.ConnectionDescription.Text);
            // Single requires exactly one working server other than the connected one, which holds
            // with the two working servers from Ui.Links.
            var other = window.ServersList.Items.Cast<ServerProfile>().Single(p => p.Name != "Dead" && !window.ConnectionDescription.Text!.EndsWith(p.Name));
            window.ServersList.SelectedItem = other;
            // The switch to a server that answers completes and re-enables the list.
            await Ui.Until(() => window.Notice.Text == L10n.Format("Подключено: {0}.", other.DisplayName) && window.ServersList.IsEnabled);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void TunAsksForElevationOrConnectsThroughSingBox() => Ui.Run(async () =>
    {
        // The engine's executables are looked up in the test output folder.
        var stubs = AppContext.BaseDirectory;
        var folder = Ui.NewFolder();
        // The delegate below reads this variable on each call, so setting it to null at 331
        // changes what the next click sees.
        string? otherTunnel = "wg0";
        var store = Path.Combine(folder, "state.dat");
        // Built by hand instead of through Ui.Open so the test can pass its own delegates, one
        // returning otherTunnel and one returning false.
        var restricted = new MainWindow(new SecureStore(store), new VpnEngine(stubs),
            () => new VpnEngine(stubs), () => false, () => otherTunnel, () => new SubscriptionClient());
        restricted.Show();
        try
        {
            await Ui.SubscribeAsync(restricted);
            await Ui.ConnectAsync(restricted);
            Ui.Click(restricted.TunModeButton);
            // While another tunnel is reported, the TUN button opens a modal about it instead of
            // the restart prompt.
            Assert.Equal(L10n.Text("Другой VPN уже подключён"), restricted.ModalTitle.Text);
            Ui.Click(restricted.ModalAcknowledge);
            otherTunnel = null;
            Ui.Click(restricted.TunModeButton);
            // Once no other tunnel is reported, the same button asks for a restart.
            Assert.Equal(L10n.Text("Нужен перезапуск Dalneto"), restricted.ModalTitle.Text);
            // The real launcher cannot elevate here: Dalneto stays, connected in the mode it had.
            Ui.Click(restricted.ModalRestartButton);
            // The restart is reported as cancelled when the launcher cannot elevate in the test
            // run.
            await Ui.Until(() => restricted.ModalStatus.Text == L10n.Text("Перезапуск отменён. Можно повторить или продолжить в режиме прокси."));
            Assert.True(restricted.IsVisible && restricted.StatusPill.Classes.Contains("connected"));
            // A new SecureStore over the same file reads the saved mode, which stays Proxy when
            // the restart fails.
            Assert.Equal(ConnectionMode.Proxy, new SecureStore(store).Load().Mode);
        }
        finally { await Ui.CloseAsync(restricted); }

        // A default window can use TUN: choosing it before connecting leaves the badge showing
        // TUN.
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.SubscribeAsync(window);
            Ui.Click(window.TunModeButton);
            await Ui.ConnectAsync(window);
            Assert.Equal("TUN", window.ModeBadge.Text);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void ShowsTrafficAddressesAndPortal() => Ui.Run(async () =>
    {
        // Every inspection request goes through LocalProbe, so the address and portal checks get
        // answers from the local server.
        var window = Ui.Open(Ui.NewFolder(), w => w.InspectionClient = () => new HttpClient(new LocalProbe()));
        try
        {
            await Ui.SubscribeAsync(window);
            await Ui.ConnectAsync(window);
            // One tick before and one after a local request give the counters traffic to show.
            await window.ReadTrafficTick();
            using (var client = new HttpClient()) await client.GetStringAsync(Ui.Stub("/sub"));
            await window.ReadTrafficTick();
            // Only the first word is compared, since the byte counts vary.
            Assert.StartsWith(L10n.Text("Получено {0} · отправлено {1}").Split(' ')[0], window.TrafficTotals.Text);
            Assert.NotEqual("—", window.TrafficSpeed.Text);

            Ui.Click(window.NetworkCheckButton);
            // The check has finished when the button shows its idle label again.
            await Ui.Until(() => window.NetworkCheckButton.Content as string == L10n.Text("Проверить IPv4 и IPv6"));
            // Only the direct route's answers are the test's own; the engine's go to the public echo.
            var direct = L10n.Format("Маршрут Windows · IPv4: {0}\nМаршрут Windows · IPv6: {1}\nЧерез Dalneto · IPv4: {2}\nЧерез Dalneto · IPv6: {3}",
                "127.0.0.1", L10n.Text("нет ответа — результат не определён"), "", "");
            // Only the first two lines, the direct route, are compared, because the engine-route
            // answers come from outside the test.
            Assert.Equal(direct.Split('\n')[..2], window.NetworkCheckResult.Text!.Split('\n')[..2]);
            Ui.Click(window.PortalCheckButton);
            await Ui.Until(() => window.PortalCheckButton.IsEnabled);
            // The probe path answers without a redirect, which the window reads as no login page.
            Assert.Equal(L10n.Text("Проверочный адрес доступен. Страница входа в сеть не обнаружена."), window.PortalResultText.Text);
        }
        finally { await Ui.CloseAsync(window); }
    });

    /// <summary>The public echo and probe addresses sent to the stand-in server's own.</summary>
    sealed class LocalProbe() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
    {
        // Hosts starting with ipv6 go to /none, which gives the "no answer" IPv6 result; the IPv4
        // echo host goes to /ip; everything else goes to /generate_204. With redirects switched
        // off on the inner handler, any redirect reaches the portal check as-is.
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.Host.StartsWith("ipv6") ? "/none" : request.RequestUri.Host.Contains("icanhazip") ? "/ip" : "/generate_204";
            request.RequestUri = new Uri(Ui.Stub(path));
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public void RecoversAfterSleepAndNetworkChangeAndConnectsOnLaunch() => Ui.Run(async () =>
    {
        var folder = Ui.NewFolder();
        // A recovery delay that completes at once lets recovery run without waiting.
        var window = Ui.Open(folder, w => w.RecoveryDelay = (_, _) => Task.CompletedTask);
        try
        {
            await Ui.SubscribeAsync(window);
            await Ui.ConnectAsync(window);
            // HandlePower(false) drops the connection; HandlePower(true) must bring it back once
            // recovery ends.
            window.HandlePower(false);
            await Ui.Until(() => !window.StatusPill.Classes.Contains("connected"));
            window.HandlePower(true);
            await Ui.Until(() => window.StatusPill.Classes.Contains("connected") && !window.IsRecovering);
            // A network change starts a recovery, which the test sees begin and then end in the
            // connected state.
            window.HandleNetworkChange();
            await Ui.Until(() => window.IsRecovering);
            await Ui.Until(() => window.StatusPill.Classes.Contains("connected") && !window.IsRecovering);
            // The auto-connect setting is saved in the folder, so the second window opened over it
            // connects on its own.
            window.AutoConnectOnLaunch.IsChecked = true;
        }
        finally { await Ui.CloseAsync(window); }

        var again = Ui.Open(folder);
        try { await Ui.Until(() => again.StatusPill.Classes.Contains("connected")); }
        finally { await Ui.CloseAsync(again); }
    });

    [Fact]
    public void SaysWhatThisSystemCannotDo() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            // The guard status arrives asynchronously and is filled in once the system query
            // returns.
            await Ui.Until(() => window.GuardStatus.Text is not null);
            Assert.Equal(L10n.Text("Windows не предоставила доступ к состоянию защиты."), window.GuardStatus.Text);
            Ui.Click(window.EnableGuardButton);
            // Enabling the guard without a TUN connection only explains the requirement.
            Assert.Equal(L10n.Text("Сначала подключите TUN в Dalneto. После включения защиты обычный интернет будет заблокирован при обрыве."), window.GuardStatus.Text);
            window.StartWithWindows.IsChecked = true;
            // A failed autostart change unticks the box again and explains why in the notice.
            Assert.False(window.StartWithWindows.IsChecked);
            Assert.Equal(L10n.Text("Не удалось изменить автозапуск. Запустите Dalneto из постоянной папки и повторите."), window.Notice.Text);
            window.HotkeysToggle.IsChecked = true;
            // The hotkeys toggle also unticks itself when hotkeys cannot be turned on here.
            Assert.False(window.HotkeysToggle.IsChecked);

            Ui.Click(window.AdminButton);
            // The admin restart fails in the test run and reports that in the modal.
            await Ui.Until(() => window.ModalOverlay.IsVisible);
            Assert.Equal(L10n.Text("Не удалось перезапустить"), window.ModalTitle.Text);
        }
        finally { await Ui.CloseAsync(window); }
    });
}
