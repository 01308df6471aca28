using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Runs the Xray core, and sing-box for TUN, as child processes found beside the application (or
/// in the folder given), with the network policy of Configure applied to their configurations.
/// </summary>
public sealed class VpnEngine : IVpnEngine
{
    // Public 204 endpoints, tried after the policy's own health addresses.
    private static readonly string[] HealthUrls = ["https://cp.cloudflare.com/generate_204", "https://www.google.com/generate_204"];
    private static readonly string[] PrivateRanges = ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "fc00::/7", "fe80::/10"];
    private static readonly TimeSpan StartBound = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HealthBound = TimeSpan.FromSeconds(8);

    private readonly string coreFolder;
    private readonly IProxySettings? proxySettings = OperatingSystem.IsWindows() ? new WindowsProxySettings() : null;
    private NetworkPolicy policy = new();
    private Run? run;

    /// <param name="coreFolder">Where the cores are; null means the application's folder.</param>
    public VpnEngine(string? coreFolder) => this.coreFolder = coreFolder ?? AppContext.BaseDirectory;

    public event Action<ConnectionUpdate>? Changed;
    public ConnectionState State { get; private set; }
    public int LatencyMs { get; private set; }
    /// <summary>The loopback HTTP inbound of the connection, when the system-proxy switch opened one.</summary>
    public int? HttpProxyPort => run?.HttpPort;

    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    /// <summary>The name of an up tunnel adapter (ours or another VPN's), or null.</summary>
    public static string? FindActiveTunnel()
    {
        try
        {
            // Teredo, 6to4 and ISATAP are tunnel adapters too but carry only IPv6; a VPN adapter
            // has an IPv4 address. A Linux TUN device reports its state as unknown while it works.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => IsTunnel(n)
                && n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))?.Name;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tunnel, PPP and the virtual type 53 that Wintun and WireGuard adapters report. A Linux TUN
    /// device reports no type, so ours is also known by its name.
    /// </summary>
    internal static bool IsTunnel(NetworkInterface adapter)
        => adapter.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
            || (int)adapter.NetworkInterfaceType == 53 || adapter.Name == ProductIdentity.TunnelName;

    public void Configure(NetworkPolicy policy) => this.policy = policy;

    public async Task ConnectAsync(ServerProfile profile, bool fullTun, bool bypassLan, CancellationToken ct,
        bool systemProxy = false)
    {
        await DisconnectAsync();
        // A group is resolved to one of its servers by the caller.
        if (profile.IsAutomatic) throw new ProfileException(L10n.Text("Выберите сервер из автогруппы."));
        var current = new Run(systemProxy ? ConfigurationBuilder.FreePort() : null);
        run = current;
        LatencyMs = 0;
        SetState(ConnectionState.Connecting, L10n.Format("Подключаемся: {0}…", profile.DisplayName));
        try
        {
            var xray = await XrayConfigurationAsync(profile, current, fullTun, bypassLan, ct);
            var core = Start(current, "xray", xray);
            await WaitUntilAsync(current, core, async () =>
            {
                using var socket = new TcpClient();
                try { await socket.ConnectAsync(IPAddress.Loopback, current.SocksPort, ct); return true; }
                catch (SocketException) { return false; }
            }, ct);
            if (fullTun) await StartTunnelAsync(current, profile, xray, bypassLan, ct);
            LatencyMs = await CheckHealthAsync(current, ct);
            if (current.HttpPort is { } port && proxySettings is not null)
            {
                current.PreviousProxy = proxySettings.Read();
                proxySettings.Write(new ProxySettings(true, $"127.0.0.1:{port}", Bypass(bypassLan), null));
            }
            SetState(ConnectionState.Connected, L10n.Format("Подключено: {0}", profile.DisplayName));
        }
        catch (Exception error)
        {
            Interlocked.CompareExchange(ref run, null, current);
            await StopAsync(current);
            if (error is OperationCanceledException)
            {
                SetState(ConnectionState.Disconnected, L10n.Text("Подключение отменено."));
                throw;
            }
            // Address lookup, the temporary file and starting a core fail for reasons of this
            // computer or network, which the user is told like any other failed connect.
            if (error is HttpRequestException or IOException or Win32Exception)
            {
                var message = L10n.Text("Не удалось запустить подключение. Проверьте сеть и попробуйте ещё раз.");
                SetState(ConnectionState.Error, message);
                throw new ProfileException(message);
            }
            SetState(ConnectionState.Error, error is ProfileException ? error.Message : L10n.Text("Не удалось подключиться."));
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        if (Interlocked.Exchange(ref run, null) is not { } stopping) return;
        SetState(ConnectionState.Disconnecting, L10n.Text("Отключаемся…"));
        try { await StopAsync(stopping); }
        finally { SetState(ConnectionState.Disconnected, L10n.Text("VPN отключён.")); }
    }

    public async Task<TrafficSnapshot?> ReadTrafficAsync(CancellationToken ct)
    {
        if (State != ConnectionState.Connected || run is not { } current) return null;
        var start = new ProcessStartInfo(CorePath("xray"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in new[] { "api", "statsquery", $"--server=127.0.0.1:{current.ApiPort}" })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync(ct);
            await process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0) return null;
            long uploaded = 0, downloaded = 0;
            foreach (var stat in JsonNode.Parse(await output)?["stat"] as JsonArray ?? [])
            {
                // Names are inbound>>>TAG>>>traffic>>>uplink|downlink; the API's own inbound is not
                // the user's traffic.
                if ((XrayDocument.Text(stat, "name") ?? "").Split(">>>") is not ["inbound", var tag, "traffic", var direction]
                    || tag == "api") continue;
                if (direction == "uplink") uploaded += Counter(stat!["value"]);
                if (direction == "downlink") downloaded += Counter(stat!["value"]);
            }
            return new TrafficSnapshot(current.Id, uploaded, downloaded, DateTimeOffset.UtcNow);
        }
        catch (Exception error) when (error is JsonException or Win32Exception)
        {
            return null;
        }
    }

    public async Task<string?> QueryPublicAddressAsync(bool ipv6, CancellationToken ct)
    {
        if (State != ConnectionState.Connected || run is not { } current) return null;
        using var client = ProxyClient(current, TimeSpan.FromSeconds(10));
        return await NetworkInspection.PublicAddressAsync(client, ipv6, ct);
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private async Task<JsonObject> XrayConfigurationAsync(ServerProfile profile, Run current, bool fullTun,
        bool bypassLan, CancellationToken ct)
    {
        string? resolved = null;
        if (fullTun && !profile.IsXrayJson)
        {
            // The TUN leaves the server's own addresses out of its routes, so the core must dial
            // exactly those.
            current.Endpoints = await DnsBootstrap.ResolveAsync(profile.Host, ct);
            resolved = current.Endpoints.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First().ToString();
        }
        var document = ConfigurationBuilder.Xray(profile, current.SocksPort, current.User, current.Password, resolved, current.HttpPort);
        if (fullTun && profile.IsXrayJson) document = await DnsBootstrap.PrepareProviderAsync(document, ct);
        if (fullTun)
            // sing-box hands over addresses, not names; sniffing gives the domain rules the name back.
            document["inbounds"]!.AsArray().First(i => XrayDocument.Text(i, "tag") == "local")!["sniffing"] =
                new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls") };
        if (!profile.IsXrayJson || policy.OverrideProviderSettings) ApplyPolicy(document, bypassLan && !fullTun);
        AddStatistics(document, current.ApiPort);
        return document;
    }

    /// <summary>The user's domain rules, LAN bypass, DNS and ad blocking replace the routing and DNS.</summary>
    private void ApplyPolicy(JsonObject document, bool bypassLan)
    {
        var outbounds = document["outbounds"]!.AsArray();
        // Xray sends whatever no rule names to its first outbound, the server.
        var proxy = outbounds[0]!.AsObject();
        if (XrayDocument.Text(proxy, "tag") is null) proxy["tag"] = "proxy";
        var proxyTag = XrayDocument.Text(proxy, "tag")!;
        var dns = ChosenDns();
        if (!outbounds.Any(o => XrayDocument.Text(o, "tag") == "direct"))
            // With a chosen DNS, direct connections resolve names through it as well.
            outbounds.Add(new JsonObject
            {
                ["tag"] = "direct", ["protocol"] = "freedom",
                ["settings"] = dns is null ? new JsonObject() : new JsonObject { ["domainStrategy"] = "UseIP" }
            });
        if (!outbounds.Any(o => XrayDocument.Text(o, "tag") == "block"))
            outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });

        var rules = new JsonArray();
        foreach (var rule in policy.Domains)
            rules.Add(Rule("domain", ["domain:" + rule.Domain],
                rule.Action switch { RouteAction.Direct => "direct", RouteAction.Block => "block", _ => proxyTag }));
        if (bypassLan) rules.Add(Rule("ip", PrivateRanges, "direct"));
        // AdGuard answers 0.0.0.0 or :: for a name it filters. IPIfNonMatch resolves the names no
        // domain rule matched, so those connections end at the block outbound.
        if (policy.BlockAdvertising) rules.Add(Rule("ip", ["0.0.0.0/32", "::/128"], "block"));
        if (document["routing"] is not JsonObject routing) document["routing"] = routing = new JsonObject();
        routing["domainStrategy"] = policy.BlockAdvertising ? "IPIfNonMatch" : "AsIs";
        routing["rules"] = rules;

        if (dns is not { } server) return;
        var section = new JsonObject { ["servers"] = new JsonArray(server.Address) };
        // The bootstrap IP spares looking up the DoH server's own name.
        if (server.Ip is not null && Uri.TryCreate(server.Address, UriKind.Absolute, out var doh) && doh.HostNameType == UriHostNameType.Dns)
            section["hosts"] = new JsonObject { [doh.Host] = server.Ip };
        document["dns"] = section;
    }

    /// <summary>
    /// The DNS server the policy asks for: a DoH address with the IP it is reached at, or a plain
    /// server's IP. Null keeps the provider's or the core's own DNS.
    /// </summary>
    private (string Address, string? Ip)? ChosenDns()
    {
        const string adGuard = "https://dns.adguard-dns.com/dns-query";
        // Ad blocking is AdGuard's filtering DNS, whichever profile is chosen.
        if (policy.BlockAdvertising) return (adGuard, "94.140.14.14");
        return policy.Dns switch
        {
            DnsProfile.Cloudflare => ("https://cloudflare-dns.com/dns-query", "1.1.1.1"),
            DnsProfile.Quad9 => ("https://dns.quad9.net/dns-query", "9.9.9.9"),
            DnsProfile.AdGuard => (adGuard, "94.140.14.14"),
            DnsProfile.Custom when (policy.CustomDnsAddress ?? policy.CustomDnsHost) is { } address => (address, policy.CustomDnsIp),
            _ => null
        };
    }

    /// <summary>Xray's statistics, read back through its API on a loopback dokodemo-door inbound.</summary>
    private static void AddStatistics(JsonObject document, int apiPort)
    {
        document["stats"] = new JsonObject();
        document["api"] = new JsonObject { ["tag"] = "api", ["services"] = new JsonArray("StatsService") };
        if (document["policy"] is not JsonObject limits) document["policy"] = limits = new JsonObject();
        if (limits["system"] is not JsonObject system) limits["system"] = system = new JsonObject();
        system["statsInboundUplink"] = true;
        system["statsInboundDownlink"] = true;
        var inbounds = document["inbounds"]!.AsArray();
        // A provider's own API inbound would clash with ours over the tag.
        foreach (var old in inbounds.Where(i => XrayDocument.Text(i, "tag") == "api").ToArray()) inbounds.Remove(old);
        inbounds.Add(new JsonObject
        {
            ["tag"] = "api", ["listen"] = "127.0.0.1", ["port"] = apiPort, ["protocol"] = "dokodemo-door",
            ["settings"] = new JsonObject { ["address"] = "127.0.0.1" }
        });
        if (document["routing"] is not JsonObject routing) document["routing"] = routing = new JsonObject();
        if (routing["rules"] is not JsonArray rules) routing["rules"] = rules = new JsonArray();
        rules.Insert(0, Rule("inboundTag", ["api"], "api"));
    }

    private static JsonObject Rule(string field, IEnumerable<string> values, string outbound) => new()
    {
        ["type"] = "field", [field] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
        ["outboundTag"] = outbound
    };

    /// <summary>sing-box in front of the core's SOCKS inbound, with the application rules and DNS.</summary>
    private async Task StartTunnelAsync(Run current, ServerProfile profile, JsonObject xray, bool bypassLan, CancellationToken ct)
    {
        var apiPort = ConfigurationBuilder.FreePort();
        var secret = RandomNumberGenerator.GetHexString(32, true);
        // A provider document with a dns outbound answers DNS itself.
        var tunnel = profile.IsXrayJson
            ? ConfigurationBuilder.ProviderTunnel(current.SocksPort, current.User, current.Password, apiPort, secret,
                CorePath("xray"), xray["outbounds"]!.AsArray().Any(o => XrayDocument.Text(o, "protocol") == "dns"))
            : ConfigurationBuilder.Tunnel(current.SocksPort, current.User, current.Password, current.Endpoints,
                apiPort, secret, bypassLan);

        // Application rules come right after DNS hijacking, so even a direct or blocked
        // application has its DNS answered inside the tunnel.
        var rules = tunnel["route"]!["rules"]!.AsArray();
        var at = rules.Select(r => XrayDocument.Text(r, "action")).ToList().IndexOf("hijack-dns") + 1;
        if (at == 0) at = rules.Count;
        foreach (var application in policy.Applications)
        {
            var rule = new JsonObject { ["process_path_regex"] = new JsonArray(NetworkPolicy.ExactWindowsProcessPath(application.Path)) };
            if (application.Action == RouteAction.Block) rule["action"] = "reject";
            else { rule["action"] = "route"; rule["outbound"] = application.Action == RouteAction.Direct ? "direct" : "proxy"; }
            rules.Insert(at++, rule);
        }

        if ((!profile.IsXrayJson || policy.OverrideProviderSettings) && ChosenDns() is { } dns
            && tunnel["dns"]?["servers"] is JsonArray servers)
            servers[0] = Uri.TryCreate(dns.Address, UriKind.Absolute, out var doh)
                ? new JsonObject
                {
                    ["type"] = "https", ["tag"] = "secure-dns", ["server"] = dns.Ip ?? doh.DnsSafeHost,
                    ["server_port"] = doh.Port, ["path"] = doh.AbsolutePath, ["detour"] = "proxy",
                    ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = doh.DnsSafeHost }
                }
                : new JsonObject { ["type"] = "udp", ["tag"] = "secure-dns", ["server"] = dns.Address, ["server_port"] = 53, ["detour"] = "proxy" };

        var singBox = Start(current, "sing-box", tunnel);
        using var api = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };
        api.DefaultRequestHeaders.Authorization = new("Bearer", secret);
        await WaitUntilAsync(current, singBox, async () =>
        {
            try
            {
                using var response = await api.GetAsync($"http://127.0.0.1:{apiPort}/version", ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException && !ct.IsCancellationRequested)
            {
                return false;
            }
        }, ct);
    }

    /// <summary>Latency of the first 204 through the SOCKS inbound, the policy's addresses first.</summary>
    private async Task<int> CheckHealthAsync(Run current, CancellationToken ct)
    {
        using var client = ProxyClient(current, HealthBound);
        foreach (var url in policy.HealthCheckUrls.Concat(HealthUrls))
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (response.StatusCode == HttpStatusCode.NoContent)
                    return (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException && !ct.IsCancellationRequested)
            {
            }
        }
        throw new ProfileException(L10n.Text("Сервер не ответил на проверку соединения. Попробуйте другой сервер."));
    }

    private static HttpClient ProxyClient(Run current, TimeSpan timeout) => new(new SocketsHttpHandler
    {
        Proxy = new WebProxy($"socks5://127.0.0.1:{current.SocksPort}") { Credentials = new NetworkCredential(current.User, current.Password) },
        UseProxy = true,
        AllowAutoRedirect = false
    }) { Timeout = timeout };

    private string CorePath(string name) => Path.Combine(coreFolder, OperatingSystem.IsWindows() ? name + ".exe" : name);

    private Process Start(Run current, string core, JsonObject configuration)
    {
        var path = CorePath(core);
        if (!File.Exists(path)) throw new ProfileException(L10n.Format("Не найдено ядро {0} рядом с приложением.", core));
        var file = Path.Combine(Path.GetTempPath(), $"dalneto-{current.Id}-{core}.json");
        current.Files.Add(file);
        File.WriteAllText(file, ConfigurationBuilder.Serialize(configuration));
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                ArgumentList = { "run", "-c", file }
            },
            EnableRaisingEvents = true
        };
        // The cores print their errors last, on either stream.
        DataReceivedEventHandler keep = (_, line) => { if (!string.IsNullOrWhiteSpace(line.Data)) current.LastLine = line.Data.Trim(); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.Exited += (_, _) => _ = CoreExitedAsync(current);
        process.Start();
        current.Processes.Add(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static async Task WaitUntilAsync(Run current, Process core, Func<Task<bool>> ready, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        while (!await ready())
        {
            if (core.HasExited)
            {
                // Waiting again lets the rest of its output arrive.
                core.WaitForExit();
                throw new ProfileException(L10n.Format("Ядро VPN не запустилось: {0}", current.LastLine ?? ""));
            }
            if (Stopwatch.GetElapsedTime(started) > StartBound)
                throw new ProfileException(L10n.Text("Ядро VPN не запустилось вовремя."));
            await Task.Delay(50, ct);
        }
    }

    private async Task CoreExitedAsync(Run current)
    {
        // Only a core that stops by itself while connected is news here; our own stop and a
        // failed start are handled where they happen.
        if (State != ConnectionState.Connected || Interlocked.CompareExchange(ref run, null, current) != current) return;
        try { await StopAsync(current); }
        finally
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.CoreExited, null, DiagnosticComponent.Engine);
            SetState(ConnectionState.Error, L10n.Format("Ядро VPN остановилось: {0}", current.LastLine ?? ""));
        }
    }

    /// <summary>Stops the processes, deletes the files and restores the system proxy, once.</summary>
    private async Task StopAsync(Run current)
    {
        if (Interlocked.Exchange(ref current.Stopped, 1) == 1) return;
        foreach (var process in current.Processes)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await process.WaitForExitAsync(bound.Token); }
            catch (OperationCanceledException) { }
            process.Dispose();
        }
        foreach (var file in current.Files) File.Delete(file);
        if (current.PreviousProxy is { } previous) proxySettings?.Write(previous);
    }

    private void SetState(ConnectionState state, string message)
    {
        State = state;
        Changed?.Invoke(new ConnectionUpdate(state, message));
    }

    // Loopback and plain host names stay off the proxy; with bypassLan the private ranges too.
    private static string Bypass(bool lan) => "localhost;127.*;" + (lan
        ? "10.*;" + string.Join(";", Enumerable.Range(16, 16).Select(n => $"172.{n}.*")) + ";192.168.*;169.254.*;"
        : "") + "<local>";

    // Xray prints counters as numbers, or as strings in older builds; a zero counter has no value.
    private static long Counter(JsonNode? value) => value switch
    {
        JsonValue number when number.TryGetValue<long>(out var count) => count,
        JsonValue text when text.TryGetValue<string>(out var digits) && long.TryParse(digits, out var count) => count,
        _ => 0
    };

    /// <summary>One connection: its ports, SOCKS credentials, processes and files.</summary>
    private sealed class Run(int? httpPort)
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly string User = RandomNumberGenerator.GetHexString(16, true);
        public readonly string Password = RandomNumberGenerator.GetHexString(32, true);
        public readonly int SocksPort = ConfigurationBuilder.FreePort();
        public readonly int ApiPort = ConfigurationBuilder.FreePort();
        public readonly int? HttpPort = httpPort;
        public readonly List<Process> Processes = [];
        public readonly List<string> Files = [];
        public IPAddress[] Endpoints = [];
        public ProxySettings? PreviousProxy;
        public string? LastLine;
        public int Stopped;
    }
}
