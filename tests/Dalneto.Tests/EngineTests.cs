/*
 * Integration tests for the VPN engine, run against stub core executables in a stubs folder found
 * above the test binaries and a local server at DALNETO_STUB_URL. Each test instance points TMPDIR
 * at its own new folder; the engine's core configurations land there, and Cores finds running
 * cores by scanning /proc for that folder in their command lines. Dispose restores TMPDIR and
 * deletes the folder. The tests check state changes, traffic counters, cleanup after disconnect or
 * failure, and the generated sing-box rules. Server measurement, portal and public address checks,
 * and hysteresis in server choice are tested too.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

/// <summary>
/// The engine against the stand-in cores and the local VPN server of stubs/local-services. Each
/// test gets its own temporary folder, so its cores are found by their configuration paths.
/// </summary>
public sealed class EngineTests : IDisposable
{
    static readonly string Stub = Environment.GetEnvironmentVariable("DALNETO_STUB_URL")!;
    /// <summary>
    /// Both profiles are parsed from share links set outside the tests, so the servers they name
    /// must already be running.
    /// </summary>
    static readonly ServerProfile Vmess = SubscriptionParser.ParseLink(Environment.GetEnvironmentVariable("DALNETO_VMESS")!);
    static readonly ServerProfile Shadowsocks = SubscriptionParser.ParseLink(Environment.GetEnvironmentVariable("DALNETO_SHADOWSOCKS")!);
    /// <summary>
    /// The health check goes only to the stub server's 204 endpoint, so latency is measured against
    /// it.
    /// </summary>
    static readonly NetworkPolicy Policy = new() { HealthCheckUrls = [Stub + "/generate_204"] };
    static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    /// <summary>
    /// The trailing slash lets Cores match temp + "dalneto-", meaning files named directly in this
    /// folder.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("dalneto-engine-").FullName + "/";
    /// <summary>
    /// Saved before the constructor overrides it; setting it back to null in Dispose removes the
    /// variable again.
    /// </summary>
    readonly string? previousTemp = Environment.GetEnvironmentVariable("TMPDIR");

    /// <summary>
    /// Path.GetTempPath on Unix follows TMPDIR, so temporary paths taken after this point resolve
    /// to this test's folder.
    /// </summary>
    public EngineTests() => Environment.SetEnvironmentVariable("TMPDIR", temp);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", previousTemp);
        // The recursive delete also removes any configuration a core left behind.
        Directory.Delete(temp, true);
    }

    [Theory]
    [InlineData("vmess")]
    [InlineData("shadowsocks")]
    public async Task ConnectsInProxyModeCountsTrafficAndDisconnects(string protocol)
    {
        await using var engine = Engine(Policy);
        var states = new List<ConnectionState>();
        // Collects every state change, so the next assertion demands exactly Connecting then
        // Connected and nothing in between.
        engine.Changed += update => states.Add(update.State);
        await engine.ConnectAsync(protocol == "vmess" ? Vmess : Shadowsocks, false, false, default, systemProxy: true);
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected], states);
        // The latency comes from the health check through the new connection and must lie between
        // 1 and 8000 ms.
        Assert.InRange(engine.LatencyMs, 1, 8000);

        var port = engine.HttpProxyPort!.Value;
        using var client = ProxiedClient(port);
        var before = await engine.ReadTrafficAsync(default);
        Assert.Equal("127.0.0.1", await client.GetStringAsync(Stub + "/ip"));
        var after = await engine.ReadTrafficAsync(default);
        Assert.Equal(before!.Session, after!.Session);
        // The session must be the same before and after, and both counters must grow, so the
        // counters track this one connection.
        Assert.True(after.Uploaded > before.Uploaded && after.Downloaded > before.Downloaded);

        await engine.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, engine.State);
        // After disconnecting, nothing listens on the old proxy port, so a TCP connect to it must
        // fail.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        Assert.Empty(Cores());
        // Traffic is null once no connection exists.
        Assert.Null(await engine.ReadTrafficAsync(default));
    }

    [Fact]
    public async Task DeadServerFailsWithItsMessageAndLeavesNothingRunning()
    {
        await using var engine = Engine(Policy);
        var error = await Assert.ThrowsAsync<ProfileException>(() =>
            engine.ConnectAsync(Vmess with { Port = ClosedPort() }, false, false, default, true));
        Assert.Contains("не ответил", error.Message);
        Assert.Equal(ConnectionState.Error, engine.State);
        Assert.Empty(Cores());
        // A failed connect must leave no core running and no files in the temporary folder.
        Assert.Empty(Directory.GetFiles(temp));
    }

    [Fact]
    public async Task CoreThatExitsWhileConnectedGivesAnError()
    {
        await using var engine = Engine(Policy);
        var error = new TaskCompletionSource<ConnectionUpdate>();
        // The TaskCompletionSource captures the first Error update, raised by the engine without
        // any call from the test.
        engine.Changed += update => { if (update.State == ConnectionState.Error) error.TrySetResult(update); };
        await engine.ConnectAsync(Vmess, false, false, default);
        // Killing the only running core makes it exit while the engine believes it is connected.
        Process.GetProcessById(Cores().Single()).Kill();
        // The wait is bounded to ten seconds so a missing Error update fails the test instead of
        // hanging it.
        Assert.Contains("остановилось", (await error.Task.WaitAsync(TimeSpan.FromSeconds(10))).Message);
        Assert.Equal(ConnectionState.Error, engine.State);
        Assert.Empty(Directory.GetFiles(temp));
    }

    [Fact]
    public async Task TunStartsSingBoxWithTheApplicationRulesAndWaitsForItsApi()
    {
        await using var engine = Engine(Policy with
        {
            Dns = DnsProfile.Quad9,
            Applications = [new AppRoute("/usr/bin/curl", RouteAction.Block), new AppRoute("/usr/bin/wget", RouteAction.Direct)]
        });
        await engine.ConnectAsync(Vmess, true, true, default);
        Assert.Equal(ConnectionState.Connected, engine.State);
        // This mode runs two core processes at once, where proxy mode runs one.
        Assert.Equal(2, Cores().Length);

        var tunnel = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(temp, "*-sing-box.json").Single()))!;
        var rules = tunnel["route"]!["rules"]!.AsArray();
        // The sing-box rules must come in this order: sniff, hijack-dns, a reject rule, a route
        // rule and a final rule without an action.
        Assert.Equal(["sniff", "hijack-dns", "reject", "route", null], rules.Select(r => r!["action"]?.GetValue<string>()));
        Assert.Equal("direct", rules[3]!["outbound"]!.GetValue<string>());
        Assert.Equal("9.9.9.9", tunnel["dns"]!["servers"]![0]!["server"]!.GetValue<string>());

        await engine.DisconnectAsync();
        Assert.Empty(Cores());
    }

    [Fact]
    public async Task BlockedDomainIsRefusedThroughTheProxy()
    {
        // The policy blocks the name localhost.
        await using var engine = Engine(Policy with { Domains = [new DomainRoute("localhost", RouteAction.Block)] });
        await engine.ConnectAsync(Vmess, false, false, default, true);
        using var client = ProxiedClient(engine.HttpProxyPort!.Value);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(Stub + "/generate_204")).StatusCode);
        // The request naming localhost is refused, while the request to the stub URL on the line
        // above still gets 204 through the same proxy.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://localhost:47443/generate_204"));
    }

    [Fact]
    public async Task MeasuresEachServerOnceWithValuesOnlyForLiveOnes()
    {
        var dead = Vmess with { Id = "dead", Port = ClosedPort() };
        var group = new ServerProfile { Id = "group", Protocol = "auto", Members = [Vmess, Shadowsocks] };
        var reports = new List<(int, int)>();
        // ServerSelection gets a factory, not a ready engine, so it can build engines as it needs
        // them.
        var results = await new ServerSelection(() => Engine(Policy))
            .MeasureAsync([Vmess, group, dead], default, (done, total) => reports.Add((done, total)));

        // The group is replaced by its members, and Vmess, listed both alone and inside the group,
        // is measured once, so three results come back in first-seen order.
        Assert.Equal([Vmess.Id, Shadowsocks.Id, "dead"], results.Select(r => r.Profile.Id));
        Assert.All(results.Take(2), r => Assert.True(r.Available && r.Milliseconds > 0));
        Assert.False(results[2].Available);
        Assert.Null(results[2].Milliseconds);
        // Progress is reported once per measured server, with the total of 3 fixed from the start.
        Assert.Equal([(1, 3), (2, 3), (3, 3)], reports);
        Assert.Empty(Cores());
    }

    [Theory]
    [InlineData("/generate_204", PortalStatus.Internet, null)]
    [InlineData("/portal", PortalStatus.SignInRequired, "/login")]
    [InlineData(null, PortalStatus.Unknown, null)]
    public async Task PortalCheckTellsInternetFromSignIn(string? path, PortalStatus status, string? signIn)
    {
        // Rewrite sends the fixed probe address to the chosen stub path. With no path, it targets
        // https on a closed port, so the probe cannot connect and the status must be Unknown.
        using var client = new HttpClient(new Rewrite(path is null ? $"https://127.0.0.1:{ClosedPort()}/" : Stub + path));
        var result = await NetworkInspection.CheckPortalAsync(client, default);
        Assert.Equal(status, result.Status);
        // For the portal case, SignIn must be the /login address from the stub's answer; Rewrite
        // turns off automatic redirects, so the check sees that answer itself.
        Assert.Equal(signIn, result.SignIn?.AbsolutePath);
    }

    [Theory]
    [InlineData(false, "127.0.0.1")]
    [InlineData(true, null)]
    public async Task PublicAddressOnlyOfTheAskedFamily(bool ipv6, string? expected)
    {
        using var client = new HttpClient(new Rewrite(Stub + "/ip"));
        // /ip answers with an IPv4 address, so asking for IPv4 returns it, and asking for IPv6
        // must return null rather than the wrong family.
        Assert.Equal(expected, await NetworkInspection.PublicAddressAsync(client, ipv6, default));
    }

    [Theory]
    [InlineData(-1, 100, 60, false, "b")] // the current server failed
    [InlineData(100, 80, 60, false, "a")] // another is only slightly faster
    [InlineData(300, 100, 60, false, "b")] // another is clearly faster
    [InlineData(300, 100, 2, false, "a")] // ... but the last choice was minutes ago
    [InlineData(300, 100, 60, true, "a")] // ... but it missed an answer recently
    [InlineData(-1, -1, 60, false, null)]
    public void StabilityChoosesWithHysteresis(int current, int other, int minutesAgo, bool otherMissed, string? expected)
    {
        // A negative time stands for a failed measurement: not available and no milliseconds.
        static ServerMeasurement Measured(string id, int ms) => new(new ServerProfile { Id = id }, ms >= 0, ms >= 0 ? ms : null);
        var stability = new ServerStability();
        // Records a failed answer for b before the choice, as a recent miss.
        if (otherMissed) stability.Record([Measured("b", -1)]);
        var now = DateTimeOffset.UtcNow;
        // "a" is the current server and the last choice was minutesAgo. For example, 100 ms
        // against 80 ms keeps a, 300 against 100 switches to b unless the last choice was recent
        // or b missed, and with both failed nothing is chosen.
        var chosen = stability.Choose([Measured("a", current), Measured("b", other)], "a", now.AddMinutes(-minutesAgo), now);
        Assert.Equal(expected, chosen?.Id);
    }

    static VpnEngine Engine(NetworkPolicy policy)
    {
        var engine = new VpnEngine(Stubs);
        // The policy is applied before the engine is handed to any test.
        engine.Configure(policy);
        return engine;
    }

    static HttpClient ProxiedClient(int port) => new(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{port}"), UseProxy = true });

    /// <summary>
    /// Binding port 0 lets the system pick a free port; disposing the listener leaves that port
    /// with nothing listening.
    /// </summary>
    static int ClosedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Running cores of this test: their command lines name its temporary folder.</summary>
    int[] Cores() => Directory.GetDirectories("/proc").Where(dir =>
    {
        // Each numeric /proc entry has a cmdline file; processes that exit meanwhile or cannot be
        // read raise errors and count as not ours.
        try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(temp + "dalneto-"); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }).Select(dir => int.Parse(Path.GetFileName(dir))).ToArray();

    /// <summary>
    /// Walks up from the test binaries, one parent at a time, until a folder holds stubs/xray.
    /// </summary>
    static string FindStubs(string folder) => File.Exists(Path.Combine(folder, "stubs", "xray"))
        ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    /// <summary>Sends every request to one address instead, as the probe addresses are fixed.</summary>
    sealed class Rewrite(string target) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request keeps its method and headers but goes to the one target address.
            request.RequestUri = new Uri(target);
            return base.SendAsync(request, ct);
        }
    }
}
