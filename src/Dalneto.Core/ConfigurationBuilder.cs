/*
 * Builds JSON configurations for two proxy cores and turns them into indented text. Xray maps a
 * server profile onto a one-outbound Xray configuration whose listeners come from Inbounds: a
 * password-protected loopback SOCKS listener and an optional HTTP one. Raw Xray JSON profiles go
 * to XrayDocument.Runtime instead, with FreePort passed along. Tunnel builds a sing-box TUN
 * configuration whose proxy outbound logs in to a loopback SOCKS5 port, the shape Inbounds
 * exposes. ProviderTunnel edits a Tunnel result in place, and Serialize writes any of these
 * objects out.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace Dalneto.Core;

public static class ConfigurationBuilder
{
    /// <summary>
    /// Copies the default serializer options with indentation turned on; only Serialize uses them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerOptions.Default) { WriteIndented = true };
    public static JsonObject Xray(ServerProfile p, int socksPort, string socksUser,
        string socksPassword, string? resolvedHost = null, int? httpProxyPort = null)
    {
        // Raw Xray JSON profiles are handed to XrayDocument.Runtime.
        if (p.IsXrayJson)
            return XrayDocument.Runtime(p.XrayJson, socksPort, socksUser,
                socksPassword, httpProxyPort, FreePort);

        var outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = p.Protocol };
        // resolvedHost replaces only the dial address; the TLS and transport host defaults below
        // still fall back to p.Host.
        var server = new JsonObject { ["address"] = resolvedHost ?? p.Host, ["port"] = p.Port };
        JsonObject settings;
        // Only vless and vmess use the vnext/users shape; every other protocol takes the
        // servers/password branch.
        if (p.Protocol is "vless" or "vmess")
        {
            var user = new JsonObject { ["id"] = p.Credential };
            // flow is written only when non-empty; vmess always gets alterId 0 and cipher "auto"
            // unless the profile sets one.
            if (p.Protocol == "vless") { user["encryption"] = "none"; if (p.Get("flow", "") != "") user["flow"] = p.Get("flow", ""); }
            else { user["security"] = p.Get("cipher", "auto"); user["alterId"] = 0; }
            server["users"] = new JsonArray(user);
            settings = new JsonObject { ["vnext"] = new JsonArray(server) };
        }
        else
        {
            server["password"] = p.Credential;
            // Protocols other than shadowsocks in this branch get a password but no method.
            if (p.Protocol == "shadowsocks") server["method"] = p.Get("method", "");
            settings = new JsonObject { ["servers"] = new JsonArray(server) };
        }
        outbound["settings"] = settings;

        // Shadowsocks outbounds carry no streamSettings; every other protocol gets network,
        // security and any matching settings objects.
        if (p.Protocol != "shadowsocks")
        {
            // "raw" is written as "tcp"; any other transport name passes through unchanged.
            var network = p.Transport == "raw" ? "tcp" : p.Transport;
            var stream = new JsonObject { ["network"] = network, ["security"] = p.Security };
            if (p.Security == "tls")
            {
                // Certificate checks are always on, and the SNI falls back to the profile host.
                var tls = new JsonObject { ["serverName"] = p.Get("sni", p.Host), ["allowInsecure"] = false };
                if (p.Get("fp", "") != "") tls["fingerprint"] = p.Get("fp", "");
                // A value such as "h2,http/1.1" becomes ["h2","http/1.1"]; items are split on
                // commas and not trimmed.
                if (p.Get("alpn", "") != "") tls["alpn"] = JsonSerializer.SerializeToNode(p.Get("alpn", "").Split(','));
                stream["tlsSettings"] = tls;
            }
            // Unlike TLS, Reality's serverName defaults to empty rather than the host, while
            // fingerprint and spiderX default to "chrome" and "/".
            if (p.Security == "reality") stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = p.Get("sni", ""), ["fingerprint"] = p.Get("fp", "chrome"),
                ["publicKey"] = p.Get("pbk", ""), ["shortId"] = p.Get("sid", ""),
                ["spiderX"] = p.Get("spx", "/"),
            };
            // Switches on the mapped network, so "raw" becomes "tcp" and, like any unlisted
            // network, gets no settings object.
            switch (network)
            {
                case "ws": stream["wsSettings"] = new JsonObject
                {
                    ["path"] = p.Get("path", "/"),
                    ["host"] = p.Get("host", p.Host),
                }; break;
                // authority falls back through authority, host, sni, then the profile host;
                // multiMode is true only when mode is exactly "multi".
                case "grpc": stream["grpcSettings"] = new JsonObject
                {
                    ["serviceName"] = p.Get("serviceName", ""),
                    ["multiMode"] = p.Get("mode", "") == "multi",
                    ["authority"] = p.Get("authority", p.Get("host", p.Get("sni", p.Host))),
                }; break;
                case "xhttp": stream["xhttpSettings"] = new JsonObject
                {
                    ["path"] = p.Get("path", "/"),
                    ["host"] = p.Get("host", p.Get("sni", p.Host)),
                    ["mode"] = p.Get("mode", "auto"),
                }; break;
                case "httpupgrade": stream["httpupgradeSettings"] = new JsonObject
                {
                    ["path"] = p.Get("path", "/"),
                    ["host"] = p.Get("host", p.Host),
                }; break;
            }
            outbound["streamSettings"] = stream;
        }
        // Logging is off, and with a single outbound every inbound connection goes through the
        // proxy.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["inbounds"] = Inbounds(socksPort, socksUser, socksPassword, httpProxyPort),
            ["outbounds"] = new JsonArray(outbound)
        };
    }

    /// <summary>
    /// The client's own inbounds, also used for a provider's Xray JSON.
    /// </summary>
    internal static JsonArray Inbounds(int socksPort, string socksUser, string socksPassword, int? httpProxyPort)
    {
        var inbounds = new JsonArray(new JsonObject
        {
            ["tag"] = "local", ["listen"] = "127.0.0.1", ["port"] = socksPort, ["protocol"] = "socks",
            ["settings"] = new JsonObject { ["auth"] = "password", ["accounts"] = new JsonArray(new JsonObject { ["user"] = socksUser, ["pass"] = socksPassword }), ["udp"] = true, ["ip"] = "127.0.0.1" }
        });
        if (httpProxyPort is { } httpPort)
            // Independent of the SOCKS credential: this HTTP inbound has no accounts.
            // The endpoint stays loopback-only; no non-loopback inbound exists.
            inbounds.Add(new JsonObject { ["tag"] = "windows-proxy", ["listen"] = "127.0.0.1", ["port"] = httpPort,
                ["protocol"] = "http", ["settings"] = new JsonObject { ["allowTransparent"] = false } });
        return inbounds;
    }

    /// <summary>
    /// Builds a full-device sing-box configuration.
    /// The given endpoint addresses are excluded from the TUN routes.
    /// </summary>
    public static JsonObject Tunnel(int socksPort, string socksUser, string socksPassword,
        IEnumerable<System.Net.IPAddress> endpointAddresses, int healthPort, string apiSecret,
        bool bypassLan)
    {
        var excluded = endpointAddresses
            .Select(ip => ip + (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "/32" : "/128"))
            .Distinct()
            .ToArray();
        // Rule order matters: sniffing runs first so DNS traffic is recognised and hijacked, and
        // the optional private-address rule sends LAN traffic direct. Anything unmatched reaches
        // route final "proxy".
        var rules = new JsonArray(new JsonObject { ["action"] = "sniff" });
        rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
        if (bypassLan) rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });

        // strict_route with auto_route forces all device traffic into the TUN. The clash API
        // listens on loopback at healthPort and is guarded by apiSecret.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true },
            // Hijacked DNS is answered by sing-box. The DoH server is contacted
            // through the proxy outbound.
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject
                {
                    ["type"] = "https", ["tag"] = "secure-dns", ["server"] = "1.1.1.1",
                    ["server_port"] = 443, ["path"] = "/dns-query", ["detour"] = "proxy",
                    ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = "cloudflare-dns.com" }
                }),
                ["final"] = "secure-dns", ["strategy"] = "prefer_ipv4"
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = ProductIdentity.TunnelName,
                ["address"] = new JsonArray("172.28.247.1/30", "fdfe:dcba:9876::1/126"),
                ["mtu"] = 1400,
                ["auto_route"] = true, ["strict_route"] = true,
                ["stack"] = "system",
                ["route_exclude_address"] = JsonSerializer.SerializeToNode(excluded)
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1",
                    ["server_port"] = socksPort, ["version"] = "5", ["username"] = socksUser,
                    ["password"] = socksPassword
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["auto_detect_interface"] = true, ["final"] = "proxy" },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject { ["external_controller"] = $"127.0.0.1:{healthPort}", ["secret"] = apiSecret }
            }
        };
    }

    /// <summary>Picks a currently free loopback port.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS assign a port. The listener is disposed on return, so the port is
        // only known to be free at that moment.
        using var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Builds the tunnel configuration for a provider-run core: the DNS section
    /// is removed, the TUN uses native DNS, and the core's own process is routed direct.
    /// </summary>
    public static JsonObject ProviderTunnel(int socksPort, string user, string password,
        int healthPort, string secret, string corePath, bool providerDns)
    {
        // No endpoint exclusions and no LAN bypass are requested; the rules list is replaced below
        // anyway.
        var configuration = Tunnel(socksPort, user, password, Array.Empty<System.Net.IPAddress>(),
            healthPort, secret, false);
        configuration.Remove("dns");
        // Index 0 is the TUN inbound, the only inbound Tunnel creates.
        configuration["inbounds"][0]["dns_mode"] = "native";
        configuration["inbounds"][0]["dns_address"] = providerDns
            ? new JsonArray("172.28.247.2", "fdfe:dcba:9876::2")
            : new JsonArray("1.1.1.1", "2606:4700:4700::1111");
        // The route rules are replaced by a single exception for the core's executable.
        configuration["route"]["rules"] = new JsonArray(new JsonObject
        {
            ["process_path_regex"] = new JsonArray(NetworkPolicy.ExactWindowsProcessPath(corePath)),
            ["action"] = "route", ["outbound"] = "direct"
        });
        // Linux with provider DNS: port-53 traffic is sent through the proxy to 172.28.247.2.
        if (OperatingSystem.IsLinux() && providerDns)
            configuration["route"]["rules"].AsArray().Add(new JsonObject
            {
                ["port"] = 53, ["action"] = "route", ["outbound"] = "proxy",
                ["override_address"] = "172.28.247.2", ["override_port"] = 53
            });
        return configuration;
    }

    /// <summary>
    /// Produces indented JSON text using the shared JsonOptions.
    /// </summary>
    public static string Serialize(JsonObject config)
        => config.ToJsonString(JsonOptions);
}
