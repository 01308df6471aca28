/*
 * Checks the core library without any window: link and subscription parsing, the documents
 * ConfigurationBuilder produces, resolving server names before tunnelling, the size limits of the
 * service message protocol, option and policy validation, and translation. The shared constants
 * give one link per protocol plus a provider JSON config. Later tests reuse these constants, so
 * the same inputs are parsed in several ways. Error messages are checked as Russian fragments,
 * which relies on the language being left as "ru". TranslatesBothLanguages therefore restores that
 * language in finally.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;
using Xunit;

namespace Dalneto.Tests;

public class CoreTests
{
    /// <summary>
    /// The same UUID appears in several links and in the JSON config, so ids and outputs can be
    /// compared across them.
    /// </summary>
    const string Uuid = "6f2c8f8e-3d1b-4a57-9c8e-1f4b2d7a9e10";
    /// <summary>
    /// The 43-character pbk passes the REALITY key check that "pbk=short" in the theory below
    /// fails.
    /// </summary>
    static readonly string Vless = $"vless://{Uuid}@vpn.example.com:443?security=reality&sni=www.example.com&pbk={new string('A', 43)}&sid=ab&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Berlin";
    /// <summary>
    /// A VMess link carries its settings as base64-encoded JSON, so the SNI asserted later comes
    /// from inside it.
    /// </summary>
    static readonly string Vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        $$"""{"ps":"VM","add":"1.2.3.4","port":"8443","id":"{{Uuid}}","aid":"0","net":"ws","path":"/ws","tls":"tls","sni":"cdn.example.com"}"""));
    const string Trojan = "trojan://secret@trojan.example.com:443?type=grpc&serviceName=svc#Trojan";
    static readonly string Shadowsocks = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pw")) + "@5.6.7.8:8388#SS";
    /// <summary>
    /// One vless outbound to edge.example.com, followed by a freedom outbound tagged direct.
    /// </summary>
    const string Xray = """{"remarks":"Provider","outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"edge.example.com","port":443,"users":[{"id":"6f2c8f8e-3d1b-4a57-9c8e-1f4b2d7a9e10"}]}]},"streamSettings":{"network":"ws","security":"tls","wsSettings":{"path":"/"}}},{"protocol":"freedom","tag":"direct"}]}""";

    [Fact]
    public void ParsesLinksWithWarningsAndDuplicates()
    {
        // Four valid links, a comment, a broken link and the first link again. The result should
        // be four servers in input order, exactly one warning (the broken link), and one
        // duplicate, with the comment producing neither.
        var result = SubscriptionParser.Parse(string.Join("\n", Vless, Vmess, Trojan, Shadowsocks, "# comment", "vless://broken", Vless));

        Assert.Equal(["vless", "vmess", "trojan", "shadowsocks"], result.Servers.Select(s => s.Protocol));
        // The country code comes from the server name in the link fragment.
        Assert.Equal("DE", result.Servers[0].CountryCode);
        Assert.Equal("cdn.example.com", result.Servers[1].Get("sni", ""));
        // The Shadowsocks method comes from the base64 user part of the link.
        Assert.Equal("aes-256-gcm", result.Servers[3].Get("method", ""));
        Assert.Single(result.Warnings);
        Assert.Equal(1, result.Duplicates);
    }

    [Fact]
    public void ParsesBase64ListAndXrayJson()
    {
        // A whole subscription encoded as base64 is decoded and parsed line by line.
        var list = SubscriptionParser.Parse(Convert.ToBase64String(Encoding.UTF8.GetBytes(Trojan + "\n" + Shadowsocks)));
        Assert.Equal(2, list.Servers.Count);

        var single = SubscriptionParser.Parse(Xray);
        // An array with the same config plus an entry with no outbounds: the empty entry gives one
        // warning, and the first server's Id matches the single parse.
        var array = SubscriptionParser.Parse("[" + Xray + ",{\"outbounds\":[]}]");
        Assert.True(single.Servers[0].IsXrayJson);
        Assert.Equal("Provider", single.Servers[0].Name);
        Assert.Equal("edge.example.com", single.Servers[0].Host);
        Assert.Equal(single.Servers[0].Id, array.Servers[0].Id);
        Assert.Single(array.Warnings);
    }

    [Fact]
    public void IdsIgnoreParameterOrderAndCase()
    {
        // The two links differ only in host case, UUID case, parameter order and the fragment
        // name, and must still share an Id.
        var a = SubscriptionParser.ParseLink($"vless://{Uuid}@VPN.example.com:443?security=tls&type=ws&path=%2Fa&sni=x.example.com#A");
        var b = SubscriptionParser.ParseLink($"vless://{Uuid.ToUpperInvariant()}@vpn.example.com:443?sni=x.example.com&path=%2Fa&type=ws&security=tls#B");
        Assert.Equal(a.Id, b.Id);
        Assert.NotEqual(a.Id, SubscriptionParser.ParseLink(Trojan).Id);
    }

    /// <summary>
    /// Each link must be refused with a ProfileException whose message contains the given fragment.
    /// </summary>
    [Theory]
    [InlineData("vless://6f2c8f8e-3d1b-4a57-9c8e-1f4b2d7a9e10@h.example.com:443?security=none", "TLS или REALITY")]
    [InlineData("trojan://p@h.example.com:443?allowInsecure=1", "проверки сертификата")]
    [InlineData("vless://6f2c8f8e-3d1b-4a57-9c8e-1f4b2d7a9e10@h.example.com:443?security=reality&sni=s&pbk=short", "публичный ключ REALITY")]
    [InlineData("trojan://p@h.example.com:443?unknown=1", "неподдерживаемые")]
    [InlineData("ss://YWVzLTEyOC1jZmI6cHc@h.example.com:1#x", "AEAD")]
    [InlineData("vless://not-a-uuid@h.example.com:443", "UUID")]
    public void RefusesUnsafeOrUnsupportedLinks(string link, string message)
        => Assert.Contains(message, Assert.Throws<ProfileException>(() => SubscriptionParser.ParseLink(link)).Message);

    [Fact]
    public void RefusesPagesAndEmptyLists()
    {
        // An HTML page is refused, and a list whose every line is broken is refused instead of
        // returning no servers.
        Assert.Contains("веб-страницу", Assert.Throws<ProfileException>(() => SubscriptionParser.Parse("<html></html>")).Message);
        Assert.Contains("Нет совместимых серверов", Assert.Throws<ProfileException>(() => SubscriptionParser.Parse("vless://x\ntrojan://y")).Message);
    }

    [Fact]
    public void BuildsXrayDocuments()
    {
        var vless = SubscriptionParser.ParseLink(Vless);
        var config = ConfigurationBuilder.Xray(vless, 1080, "user", "pass", "9.9.9.9", 8080);
        var outbound = config["outbounds"]![0]!;
        Assert.Equal("9.9.9.9", (string?)outbound["settings"]!["vnext"]![0]!["address"]);
        Assert.Equal("xtls-rprx-vision", (string?)outbound["settings"]!["vnext"]![0]!["users"]![0]!["flow"]);
        Assert.Equal("www.example.com", (string?)outbound["streamSettings"]!["realitySettings"]!["serverName"]);
        Assert.Equal("password", (string?)config["inbounds"]![0]!["settings"]!["auth"]);
        Assert.Equal(8080, (int)config["inbounds"]![1]!["port"]!);

        // Without those arguments a Shadowsocks server gets one inbound and no streamSettings.
        var ss = ConfigurationBuilder.Xray(SubscriptionParser.ParseLink(Shadowsocks), 1080, "u", "p");
        Assert.Null(ss["outbounds"]![0]!["streamSettings"]);
        Assert.Single(ss["inbounds"]!.AsArray());

        // A provider config keeps its own outbound address and gets inbounds tagged local and
        // windows-proxy.
        var provider = ConfigurationBuilder.Xray(SubscriptionParser.Parse(Xray).Servers[0], 2080, "u", "p", httpProxyPort: 3080);
        Assert.Equal(["local", "windows-proxy"], provider["inbounds"]!.AsArray().Select(i => (string?)i!["tag"]));
        Assert.Equal("edge.example.com", (string?)provider["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"]);
    }

    [Fact]
    public void BuildsTunnelAndProviderTunnel()
    {
        // Excluded addresses become /32 for IPv4 and /128 for IPv6, and the control API listens
        // only on 127.0.0.1.
        var tunnel = ConfigurationBuilder.Tunnel(1080, "u", "p", [IPAddress.Parse("1.2.3.4"), IPAddress.Parse("::1")], 9090, "secret", true);
        Assert.Equal(["1.2.3.4/32", "::1/128"], tunnel["inbounds"]![0]!["route_exclude_address"]!.AsArray().Select(a => (string?)a));
        Assert.Equal("127.0.0.1:9090", (string?)tunnel["experimental"]!["clash_api"]!["external_controller"]);
        Assert.Equal(3, tunnel["route"]!["rules"]!.AsArray().Count);

        // With false as the last argument there is no dns section. The executable path becomes an
        // anchored, case-insensitive regex with backslashes and dots escaped.
        var provider = ConfigurationBuilder.ProviderTunnel(1080, "u", "p", 9090, "secret", @"C:\Apps\xray.exe", false);
        Assert.Null(provider["dns"]);
        Assert.Equal("native", (string?)provider["inbounds"]![0]!["dns_mode"]);
        Assert.Equal(@"(?i)^C:\\Apps\\xray\.exe$", (string?)provider["route"]!["rules"]![0]!["process_path_regex"]![0]);
    }

    [Fact]
    public async Task BootstrapsServerAddresses()
    {
        var profiles = SubscriptionParser.Parse(string.Join("\n", Vless, Vmess, Trojan)).Servers.Append(SubscriptionParser.Parse(Xray).Servers[0]);
        Assert.Equal(["edge.example.com", "trojan.example.com", "vpn.example.com"], DnsBootstrap.PeerNames(profiles));

        var handler = new DnsAnswers();
        // The name is lower-cased and its trailing dot dropped before the query. A and AAAA
        // answers are joined IPv4 first, and the type-5 alias entry is ignored.
        var addresses = await DnsBootstrap.ResolveAsync("Edge.Example.com.", default, handler);
        Assert.Equal([IPAddress.Parse("203.0.113.7"), IPAddress.Parse("2001:db8::7")], addresses);
        Assert.All(handler.Names, name => Assert.Equal("edge.example.com", name));
        // An IP literal comes back as itself.
        Assert.Equal([IPAddress.Parse("8.8.8.8")], await DnsBootstrap.ResolveAsync("8.8.8.8", default, handler));

        var config = XrayDocument.Read(Xray);
        // The resolver returns IPv6 first, yet the IPv4 address is the one written. The original
        // name moves to the TLS serverName and the WebSocket host, and the config passed in keeps
        // its name.
        var prepared = await DnsBootstrap.PrepareProviderAsync(config, default,
            (host, _) => Task.FromResult(new[] { IPAddress.Parse("2001:db8::1"), IPAddress.Parse("203.0.113.9") }));
        var outbound = prepared["outbounds"]![0]!;
        Assert.Equal("203.0.113.9", (string?)outbound["settings"]!["vnext"]![0]!["address"]);
        Assert.Equal("edge.example.com", (string?)outbound["streamSettings"]!["tlsSettings"]!["serverName"]);
        Assert.Equal("edge.example.com", (string?)outbound["streamSettings"]!["wsSettings"]!["host"]);
        Assert.Equal("edge.example.com", (string?)config["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"]);
    }

    /// <summary>
    /// Records each queried name and returns one address of the requested family plus an alias
    /// record; the lock covers queries that run at the same time.
    /// </summary>
    sealed class DnsAnswers : HttpMessageHandler
    {
        public List<string> Names { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
            lock (Names) Names.Add(query["name"]!);
            var (type, data) = query["type"] == "A" ? (1, "203.0.113.7") : (28, "2001:db8::7");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($$"""{"Status":0,"Answer":[{"type":{{type}},"data":"{{data}}"},{"type":5,"data":"alias."}]}""")
            });
        }
    }

    [Fact]
    public async Task ServiceMessagesRoundTripWithinTheirSize()
    {
        // Ports, 48-character secrets, one peer and a policy with a mixed-case blocked domain,
        // written then read back as one request.
        var options = new TunnelOptions(20000, new string('a', 48), 20001, new string('b', 48), ["1.2.3.4"], false, false, true,
            new NetworkPolicy { Domains = [new("Example.COM", RouteAction.Block)] });
        using var stream = new MemoryStream();
        await NetworkServiceProtocol.WriteAsync(stream, new NetworkServiceRequest("start", options), default);
        stream.Position = 0;
        var read = await NetworkServiceProtocol.ReadAsync<NetworkServiceRequest>(stream, default);
        Assert.Equal("start", read.Command);
        Assert.Equal(RouteAction.Block, read.Tunnel!.Policy.Domains[0].Action);

        // Writing a 70000-character message is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => NetworkServiceProtocol.WriteAsync(stream, new string('x', 70000), default));
        using var huge = new MemoryStream([0, 0, 2, 0]);
        // Reading these four bytes is refused with InvalidDataException as well.
        await Assert.ThrowsAsync<InvalidDataException>(() => NetworkServiceProtocol.ReadAsync<NetworkServiceReply>(huge, default));
    }

    [Fact]
    public void TunnelOptionsValidateTheirParameters()
    {
        var good = new TunnelOptions(20000, new string('a', 48), 20001, new string('b', 48), ["1.2.3.4"], false, false, true, new NetworkPolicy());
        good.Validate();
        // An ApiPort equal to the other port is rejected, as are a short secret and a peer given
        // as a name instead of an address.
        Assert.Throws<InvalidDataException>(() => (good with { ApiPort = 20000 }).Validate());
        Assert.Throws<InvalidDataException>(() => (good with { Secret = "short" }).Validate());
        Assert.Throws<InvalidDataException>(() => (good with { Peers = ["example.com"] }).Validate());
        // A custom DNS profile with no address fails in policy validation, which throws
        // ProfileException instead of InvalidDataException.
        Assert.Throws<ProfileException>(() => (good with { Policy = new NetworkPolicy { Dns = DnsProfile.Custom } }).Validate());
    }

    [Fact]
    public void NetworkPolicyNormalizesAndRefuses()
    {
        // Validate returns a normalized copy. The two domains normalize to the same lower-case
        // punycode name, and the later rule (Block) is kept. The DNS address is trimmed and the
        // empty health URL is dropped.
        var policy = new NetworkPolicy
        {
            Domains = [new("Пример.РФ.", RouteAction.Direct), new("пример.рф", RouteAction.Block)],
            Dns = DnsProfile.Custom, CustomDnsAddress = " https://dns.example.net/dns-query ", CustomDnsIp = "9.9.9.9",
            HealthCheckUrls = ["https://probe.example.net/204", ""]
        }.Validate();
        Assert.Equal([new DomainRoute("xn--e1afmkfd.xn--p1ai", RouteAction.Block)], policy.Domains);
        Assert.Equal("https://dns.example.net/dns-query", policy.CustomDnsAddress);
        Assert.Equal(["https://probe.example.net/204"], policy.HealthCheckUrls);

        // An IP address is not accepted as a domain.
        Assert.Throws<ProfileException>(() => NetworkPolicy.NormalizeDomain("1.2.3.4"));
        Assert.Throws<ProfileException>(() => (policy with { CustomDnsIp = null }).Validate());
        // The custom DNS address must be a full URL, a health URL may not carry a query, three
        // health URLs are too many, and an application path must be absolute.
        Assert.Throws<ProfileException>(() => (policy with { CustomDnsAddress = "dns.example.net" }).Validate());
        Assert.Throws<ProfileException>(() => (policy with { HealthCheckUrls = ["https://a.example/x?key=1"] }).Validate());
        Assert.Throws<ProfileException>(() => (policy with { HealthCheckUrls = ["https://a.example/1", "https://a.example/2", "https://a.example/3"] }).Validate());
        Assert.Throws<ProfileException>(() => (policy with { Applications = [new("relative/app", RouteAction.Proxy)] }).Validate());
    }

    [Fact]
    public void TranslatesBothLanguages()
    {
        try
        {
            // With Russian configured, text comes back unchanged.
            L10n.Configure("ru");
            Assert.Equal("Подписка обновлена.", L10n.Text("Подписка обновлена."));
            L10n.Configure("en");
            Assert.Equal("en", L10n.Language);
            // In English, text is looked up in L10n.Catalog, and formatted output contains no
            // Cyrillic.
            Assert.Equal(L10n.Catalog["Подписка обновлена."], L10n.Text("Подписка обновлена."));
            Assert.DoesNotMatch("[А-Яа-я]", L10n.Format("Выбран {0} · {1} мс", "DE", 42));
            // TranslateRendered turns already-formatted Russian text, numbers included, into the
            // current language; after switching back it turns English into Russian.
            Assert.Equal(L10n.Format("Проверяем серверы… {0}/{1}", 3, 7), L10n.TranslateRendered("Проверяем серверы… 3/7", "ru"));
            L10n.Configure("ru");
            Assert.Equal("Проверяем серверы… 3/7", L10n.TranslateRendered(L10n.Catalog["Проверяем серверы… {0}/{1}"].Replace("{0}", "3").Replace("{1}", "7"), "en"));
            // The key for a given source string is pinned to this exact value.
            Assert.Equal("Loc_EB3C6DE3F4BA09B7", L10n.Key("Обновить сейчас"));
        }
        finally { L10n.Configure("ru"); }
    }
}
