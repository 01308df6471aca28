/*
 * Collects and resolves the domain names of VPN peers before the tunnel starts, so they can be
 * protected and reached without relying on system DNS. PeerNames gathers the distinct peer
 * hostnames from profiles, ResolveAsync looks one up over DNS-over-HTTPS through a fixed resolver,
 * and PrepareProviderAsync rewrites a copy of an Xray config so every peer address is a literal
 * IP. When the address becomes an IP, the original hostname is kept as the TLS or Reality server
 * name and as the HTTP host where those are unset.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class DnsBootstrap
{
    public static string[] PeerNames(IEnumerable<ServerProfile> profiles)
    {
        // Case-insensitive, so "VPN.example" and "vpn.example" count once.
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            // A plain profile contributes its single Host; an Xray profile contributes every
            // address under each outbound's vnext and servers lists.
            if (!profile.IsXrayJson)
            {
                AddHost(profile.Host, hosts);
                continue;
            }
            foreach (var outbound in XrayDocument.Read(profile.XrayJson)["outbounds"]!.AsArray())
                foreach (var group in new[] { "vnext", "servers" })
                    if (outbound?["settings"]?[group] is JsonArray peers)
                        foreach (var peer in peers)
                            AddHost(peer?["address"]?.GetValue<string>(), hosts);
        }
        // The cap applies to distinct normalized names, after literal IPs have been dropped.
        if (hosts.Count > 256) throw new ProfileException(L10n.Text("Слишком много адресов серверов для защиты при обрыве."));
        // Ordinal sorting makes the result independent of profile order, so the same profiles
        // always yield the same array.
        return hosts.Order(StringComparer.Ordinal).ToArray();
    }

    public static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct, HttpMessageHandler? testHandler = null)
    {
        // An IP literal is returned as is, with no network query.
        if (IPAddress.TryParse(host, out var address)) return [address];
        host = NetworkPolicy.NormalizeDomain(host);
        // A handler passed in for tests is disposed by this using as well, since the client below
        // does not own it.
        using var handler = testHandler ?? new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            // Unrelated to Xray DNS; respecting system/VPN DNS could recursively bootstrap.
            ConnectCallback = async (context, token) =>
            {
                // The IPv4 resolver is tried first, then IPv6, whatever endpoint the request
                // names.
                foreach (var resolver in new[] { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("2606:4700:4700::1111") })
                {
                    var socket = new Socket(resolver.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // Each connect attempt gets its own 4 second limit, still tied to the
                        // request token.
                        deadline.CancelAfter(TimeSpan.FromSeconds(4));
                        await socket.ConnectAsync(new IPEndPoint(resolver, 443), deadline.Token);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        // If the caller or the client timeout cancelled, cancellation propagates;
                        // otherwise the next resolver is tried.
                        token.ThrowIfCancellationRequested();
                    }
                }
                throw new HttpRequestException("Bootstrap DNS unavailable.");
            }
        };
        // The 10 second timeout covers both resolver attempts plus the response.
        using var client = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(10) };
        // A and AAAA are independent tasks; don't make IPv6 wait for a slow IPv4 response
        // on otherwise healthy dual-stack paths.
        static async Task<IPAddress[]> QueryAsync(HttpClient client, string host, string type, CancellationToken ct)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get,
                $"https://cloudflare-dns.com/dns-query?name={Uri.EscapeDataString(host)}&type={type}");
            message.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            // Bootstrap must never become its own uncontrolled download. DNS JSON is tiny;
            // reject oversized responses before buffering or parsing.
            using var responseBuffer = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var count = await stream.ReadAsync(buffer, ct);
                if (count == 0) break;
                // With 4096-byte reads, eight full chunks reach exactly 32768 bytes and are
                // accepted; any further non-empty read throws.
                if (responseBuffer.Length + count > 32 * 1024)
                    throw new ProfileException(L10n.Text("Слишком большой ответ DNS."));
                responseBuffer.Write(buffer, 0, count);
            }
            using var document = JsonDocument.Parse(responseBuffer.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // A non-zero Status (any DNS error code) or a missing Answer gives an empty result
            // rather than an exception.
            if (!root.TryGetProperty("Status", out var status) || status.GetInt32() != 0 ||
                !root.TryGetProperty("Answer", out var answers)) return [];
            // Only A (1) and AAAA (28) records are kept, so CNAME entries in the chain are
            // skipped; unparsable data becomes null and is dropped, and at most 16 addresses are
            // returned per type.
            return answers.EnumerateArray()
                .Where(a => a.TryGetProperty("type", out var value) && value.GetInt32() is 1 or 28)
                .Select(a => IPAddress.TryParse(a.GetProperty("data").GetString(), out var x) ? x : null!)
                .OfType<IPAddress>().Take(16).ToArray();
        }
        // Both queries run at once; an exception from either one propagates out of WhenAll.
        var results = await Task.WhenAll(QueryAsync(client, host, "A", ct), QueryAsync(client, host, "AAAA", ct));
        var addresses = results.SelectMany(r => r).Distinct().ToArray();
        // An empty combined result, for example when both queries return no answers, is an error
        // for the caller.
        return addresses.Length == 0 ? throw new ProfileException(L10n.Text("Не удалось определить адрес VPN-сервера.")) : addresses;
    }

    public static async Task<JsonObject> PrepareProviderAsync(JsonObject config, CancellationToken ct,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolver = null)
    {
        // The caller's config is left untouched; all rewriting happens on the clone.
        var copy = (JsonObject)config.DeepClone();
        resolver ??= (host, token) => ResolveAsync(host, token);
        // Xray already has user DNS rules. Starting another resolver first can hang on early VPN
        // packets on some setups, so this stays a last-resort bootstrap before core startup.
        var cache = new Dictionary<string, IPAddress[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in copy["outbounds"]!.AsArray())
            if (node is JsonObject outbound && outbound["settings"] is JsonObject settings)
                foreach (var group in new[] { "vnext", "servers" })
                    if (settings[group] is JsonArray peers)
                        foreach (var peer in peers)
                        {
                            var host = peer?["address"]?.GetValue<string>();
                            if (string.IsNullOrEmpty(host) || IPAddress.TryParse(host, out _)) continue;
                            if (!cache.TryGetValue(host, out var addresses))
                            {
                                addresses = await resolver(host, ct);
                                cache[host] = addresses;
                            }
                            // Checked after each resolution or cache hit, so cancellation stops
                            // the loop between peers.
                            ct.ThrowIfCancellationRequested();
                            var address = addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                                .FirstOrDefault() ?? throw new ProfileException(L10n.Text("Не удалось определить адрес VPN-сервера."));
                            peer!["address"] = address.ToString();
                            var stream = outbound["streamSettings"] as JsonObject;
                            if (stream is null) continue;
                            var security = stream["security"]?.GetValue<string>();
                            if (security is "tls" or "reality")
                            {
                                var key = security == "tls" ? "tlsSettings" : "realitySettings";
                                stream[key] ??= new JsonObject();
                                // Only an unset server name is filled, so an explicit one wins and
                                // the first peer's host is kept for later peers of the same
                                // outbound.
                                if (string.IsNullOrEmpty(XrayDocument.Text(stream[key], "serverName")))
                                    stream[key]!["serverName"] = host;
                            }
                            var network = stream["network"]?.GetValue<string>() ?? "tcp";
                            if (network is "ws" or "xhttp" or "httpupgrade")
                            {
                                var key = network + "Settings";
                                stream[key] ??= new JsonObject();
                                // The hostname is written only when neither a host field nor a
                                // Host header is present.
                                if (stream[key]!["host"] is null && stream[key]!["headers"]?["Host"] is null)
                                    stream[key]!["host"] = host;
                            }
                        }
        return copy;
    }

    private static void AddHost(string? host, HashSet<string> hosts)
    {
        // Blank values and IP literals are skipped; names are normalized before insertion so the
        // set dedupes the normalized form.
        if (!string.IsNullOrWhiteSpace(host) && !IPAddress.TryParse(host, out _)) hosts.Add(NetworkPolicy.NormalizeDomain(host));
    }
}
