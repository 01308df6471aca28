using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>
/// A provider's full Xray configuration, kept as its JSON text inside a profile and turned into
/// the document the core runs at connect.
/// </summary>
public static class XrayDocument
{
    public static JsonObject Read(string json)
    {
        try
        {
            return JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
                ?? throw new ProfileException(L10n.Text("JSON-конфигурация должна быть объектом."));
        }
        catch (JsonException)
        {
            throw new ProfileException(L10n.Text("Повреждена JSON-конфигурация."));
        }
    }

    public static string? Text(JsonNode? node, string property)
        => node is JsonObject item && item[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Checks the configuration and makes its profile. The first outbound of a supported protocol
    /// gives the address shown for it; the Id hashes the compact JSON, so the same configuration
    /// gets the same Id.
    /// </summary>
    public static ServerProfile Profile(string json, string name)
    {
        var document = Read(json);
        if (document["outbounds"] is not JsonArray outbounds)
            throw new ProfileException(L10n.Text("В JSON-конфигурации нет outbounds."));
        var proxy = outbounds.OfType<JsonObject>().FirstOrDefault(o => Text(o, "protocol") is "vless" or "vmess" or "trojan" or "shadowsocks")
            ?? throw new ProfileException(L10n.Text("В JSON-конфигурации нет поддерживаемого сервера."));
        if (outbounds.OfType<JsonObject>().Any(o => o["streamSettings"]?["tlsSettings"]?["allowInsecure"] is JsonValue insecure
                && insecure.TryGetValue<bool>(out var value) && value))
            throw new ProfileException(L10n.Text("Отключение проверки сертификата запрещено."));
        var peer = proxy["settings"]?["vnext"]?[0] ?? proxy["settings"]?["servers"]?[0];
        var text = document.ToJsonString();
        var remarks = Text(document, "remarks")?.Trim();
        return new ServerProfile
        {
            Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24],
            Name = string.IsNullOrEmpty(remarks) ? name : remarks[..Math.Min(120, remarks.Length)],
            Protocol = "xray-json",
            Host = Text(peer, "address") ?? "",
            Port = peer?["port"] is JsonValue port && port.TryGetValue<int>(out var number) ? number : 0,
            Transport = Text(proxy["streamSettings"], "network") ?? "tcp",
            Security = Text(proxy["streamSettings"], "security") ?? "none",
            XrayJson = text
        };
    }

    /// <summary>
    /// The document to run: the provider's inbounds give way to the client's own password-protected
    /// SOCKS inbound and optional HTTP inbound, both on loopback. Provider DNS forwarders
    /// (dokodemo-door) stay, moved to loopback on a free port.
    /// </summary>
    public static JsonObject Runtime(string json, int socksPort, string socksUser, string socksPassword,
        int? httpProxyPort, Func<int> freePort)
    {
        var document = Read(json);
        var inbounds = ConfigurationBuilder.Inbounds(socksPort, socksUser, socksPassword, httpProxyPort);
        if (document["inbounds"] is JsonArray provided)
            foreach (var inbound in provided.OfType<JsonObject>().Where(i => Text(i, "protocol") == "dokodemo-door").ToArray())
            {
                provided.Remove(inbound);
                inbound["listen"] = "127.0.0.1";
                inbound["port"] = freePort();
                inbounds.Add(inbound);
            }
        document["inbounds"] = inbounds;
        document["log"] = new JsonObject { ["loglevel"] = "none" };
        document.Remove("remarks");
        return document;
    }
}
