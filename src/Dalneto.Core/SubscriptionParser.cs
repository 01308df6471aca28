/*
 * Parses subscription text into validated server profiles. It checks the size and strips a leading
 * byte-order mark. JSON is handed to XraySubscription, text with no "://" is first decoded as
 * Base64, and the rest is split into lines that go one by one through ParseLink. ParseLink sends
 * vmess, ss and vless/trojan links to their own parsers, and every result passes through
 * ValidateProfile. ValidateProfile normalizes the profile, enforces the option whitelist and
 * protocol rules, and sets Id to a SHA-256 hash of a canonical key, which Parse uses to drop
 * duplicates. Bad lines are collected as errors, and the whole import fails only when no server
 * survives.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalneto.Core;

public static class SubscriptionParser
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes of the untrimmed input, 2 * 1024 * 1024 = 2,097,152.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Caps both the number of non-empty subscription lines, with '#' lines included, and the
    /// member count of an automatic group.
    /// </summary>
    public const int MaxServers = 1000;
    /// <summary>
    /// With throwOnInvalid set, invalid UTF-8 after Base64 decoding throws
    /// DecoderFallbackException, which Parse turns into a ProfileException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Throws ProfileException only for whole-input problems; per-line failures are returned in
    /// ImportResult alongside the accepted servers and the duplicate count.
    /// </summary>
    public static ImportResult Parse(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new ProfileException(L10n.Text("Подписка превышает 2 МБ."));
        // The checks below look at the first character, so the byte-order mark must already be
        // gone.
        text = text.Trim().TrimStart('\uFEFF');
        if (text.StartsWith('<')) throw new ProfileException(L10n.Text("Ссылка вернула веб-страницу, а не подписку. Проверьте ссылку доступа."));
        if (text.StartsWith('{') || text.StartsWith('[')) return XraySubscription.Parse(text);
        if (text.StartsWith("proxies:")) throw new ProfileException(L10n.Text("Clash YAML пока не поддерживается."));
        // Only text with no "://" anywhere is treated as Base64, because a plain link list
        // contains at least one scheme separator.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            try { text = Decode64(text); } catch (Exception ex) when (ex is FormatException or DecoderFallbackException) { throw new ProfileException(L10n.Text("Подписка не похожа на список ссылок или Base64.")); }
            text = text.Trim().TrimStart('\uFEFF');
            // A Base64 payload may itself be Xray JSON, so the JSON check is repeated after
            // decoding.
            if (text.StartsWith('{') || text.StartsWith('[')) return XraySubscription.Parse(text);
        }
        // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF endings and
        // drops blank lines, so record numbers below count non-empty lines only.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The count is taken before '#' lines are skipped, so comment lines count toward the
        // limit.
        if (lines.Length > MaxServers) throw new ProfileException(L10n.Text("В подписке больше 1000 записей."));
        // ids holds the hash Ids from ValidateProfile; the first profile with a given Id is kept
        // and later ones only increase duplicates.
        var servers = new List<ServerProfile>(); var errors = new List<string>(); var ids = new HashSet<string>(); int duplicates = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith('#')) continue;
            // Only the listed exception types are recorded per line; any other exception leaves
            // Parse and aborts the import. Non-ProfileException messages are replaced by a generic
            // text, and the record number is i + 1.
            try { var p = ParseLink(lines[i]); if (ids.Add(p.Id)) servers.Add(p); else duplicates++; }
            catch (Exception ex) when (ex is ProfileException or UriFormatException or FormatException or JsonException or InvalidOperationException or ArgumentException or OverflowException) { errors.Add(L10n.Format("Запись {0}: {1}", i + 1, ex is ProfileException ? ex.Message : L10n.Text("некорректная ссылка."))); }
        }
        // At most the first three line errors are appended to the failure message.
        if (servers.Count == 0)
            throw new ProfileException(L10n.Text("Нет совместимых серверов. ") + string.Join(" ", errors.Take(3)));
        return new ImportResult(servers, errors, duplicates);
    }

    /// <summary>
    /// vmess and ss links are matched by prefix before Uri parsing because their payloads are
    /// Base64; links over 32 KiB are refused before any parsing.
    /// </summary>
    public static ServerProfile ParseLink(string link)
    {
        if (link.Length > 32 * 1024) throw new ProfileException(L10n.Text("Ссылка слишком длинная."));
        if (link.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) return ParseVmess(link);
        if (link.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) return ParseShadowsocks(link);
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) throw new ProfileException(L10n.Text("Некорректная ссылка."));
        var scheme = uri.Scheme.ToLowerInvariant(); if (scheme is not "vless" and not "trojan") throw new ProfileException(L10n.Text("Неподдерживаемый протокол."));
        // The unescaped user-info is the UUID for VLESS and the password for Trojan.
        var q = Query(uri.Query); var cred = Uri.UnescapeDataString(uri.UserInfo);
        if (scheme == "vless" && !Guid.TryParse(cred, out _)) throw new ProfileException(L10n.Text("Некорректный UUID VLESS."));
        // Id is left empty for ValidateProfile to fill. IdnHost yields the ASCII host form and the
        // brackets of IPv6 literals are removed. An empty or missing type gives tcp, and security
        // defaults to tls for Trojan and none for VLESS, which validation then rejects.
        return ValidateProfile(new ServerProfile { Id = "", Name = CleanName(Uri.UnescapeDataString(uri.Fragment.TrimStart('#')), scheme), Protocol = scheme, Host = uri.IdnHost.Trim('[', ']'), Port = uri.Port, Credential = cred, Transport = Value(q, "type", "tcp").ToLowerInvariant(), Security = Value(q, "security", scheme == "trojan" ? "tls" : "none").ToLowerInvariant(), Options = q });
    }

    /// <summary>
    /// Removes whitespace, maps the URL-safe alphabet to the standard one and pads to a multiple of
    /// four. For example, six characters get (6+3)/4*4 = 8, so two '=' are added.
    /// </summary>
    public static string Decode64(string text)
    { text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/'); return StrictUtf8.GetString(Convert.FromBase64String(text.PadRight(((text.Length + 3) / 4) * 4, '='))); }

    /// <summary>
    /// Keys are case-insensitive and a repeated key, even in another case, is rejected. A part
    /// without '=' maps to an empty string. Uri.UnescapeDataString decodes percent escapes only, so
    /// '+' stays as is.
    /// </summary>
    public static Dictionary<string,string> Query(string query)
    { var q = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); foreach (var p in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) { var kv = p.Split('=', 2); var key = Uri.UnescapeDataString(kv[0]); if (!q.TryAdd(key, kv.Length == 2 ? Uri.UnescapeDataString(kv[1]) : "")) throw new ProfileException(L10n.Text("Повторяющийся параметр подключения.")); } return q; }
    /// <summary>
    /// An empty value counts as missing, so "type=" falls back to the default just like an absent
    /// key.
    /// </summary>
    static string Value(Dictionary<string,string> q,string key,string fallback)=>q.TryGetValue(key,out var v)&&v.Length>0?v:fallback;
    /// <summary>
    /// Drops control characters and the directional embedding/override characters U+202A to U+202E,
    /// trims, and keeps at most 120 characters. If nothing remains, the fallback is returned in
    /// upper case, such as "VLESS".
    /// </summary>
    static string CleanName(string name,string fallback)=>new string([..name.Where(c=>!char.IsControl(c)&&c is not('\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E'))]).Trim() is { Length:>0 } s?s[..Math.Min(120,s.Length)]:fallback.ToUpperInvariant();

    static ServerProfile ParseVmess(string link)
    {
        using var document = JsonDocument.Parse(Decode64(link[8..]), new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement j = document.RootElement;
        // JsonElement.ToString turns a numeric field such as port 443 into "443", so numbers and
        // strings are read alike.
        string Field(string key, string fallback = "")
            => j.TryGetProperty(key, out var e) ? e.ToString() : fallback;
        if (!Guid.TryParse(Field("id"), out _)) throw new ProfileException(L10n.Text("Некорректный UUID VMess."));
        // alterId must be absent, empty or "0".
        if (Field("aid", "0") is not ("" or "0")) throw new ProfileException(L10n.Text("Устаревший VMess alterId не поддерживается."));
        // Puts the JSON fields under the option names used by URI links. path fills both path,
        // default "/", and serviceName, and the JSON "type" becomes headerType, which validation
        // requires to be "none".
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sni"] = Field("sni"), ["host"] = Field("host"), ["path"] = Field("path", "/"), ["fp"] = Field("fp"), ["alpn"] = Field("alpn"),
            ["cipher"] = Field("scy", "auto"), ["headerType"] = Field("type", "none"), ["serviceName"] = Field("path")
        };
        return ValidateProfile(new ServerProfile
        {
            Id = "", Name = CleanName(Field("ps"), "VMess"), Protocol = "vmess", Host = Field("add"),
            Port = int.Parse(Field("port")), Credential = Field("id"), Transport = Field("net", "tcp"),
            Security = Field("tls", "none") is ("" or "none") ? "none" : Field("tls").ToLowerInvariant(), Options = q
        });
    }

    /// <summary>
    /// Accepts either a link whose user-info holds method:password, raw or Base64, before '@', or a
    /// link where everything before '#' is Base64 of the whole method:password@host:port part.
    /// </summary>
    static ServerProfile ParseShadowsocks(string link)
    {
        var raw = link[5..];
        // Without '@' only the part before '#' is decoded and the fragment, the name, is added
        // back unchanged.
        if (!raw.Contains('@')) { var pair = raw.Split('#', 2); raw = Decode64(pair[0]) + (pair.Length == 2 ? "#" + pair[1] : ""); }
        var uri = new Uri("ss://" + raw);
        var cred = Uri.UnescapeDataString(uri.UserInfo);
        if (!cred.Contains(':')) cred = Decode64(cred);
        // Splitting into at most two parts keeps any colons inside the password.
        var methodAndPassword = cred.Split(':', 2);
        if (methodAndPassword.Length != 2) throw new ProfileException(L10n.Text("Некорректный пароль Shadowsocks."));
        var q = Query(uri.Query);
        if (q.ContainsKey("plugin")) throw new ProfileException(L10n.Text("Плагины Shadowsocks пока не поддерживаются."));
        if (methodAndPassword[0] is not ("aes-128-gcm" or "aes-256-gcm" or "chacha20-ietf-poly1305" or "2022-blake3-aes-128-gcm" or "2022-blake3-aes-256-gcm" or "2022-blake3-chacha20-poly1305")) throw new ProfileException(L10n.Text("Поддерживаются только AEAD-шифры Shadowsocks."));
        // The method is kept in the options so that ValidateProfile can check it again and it
        // becomes part of the Id key.
        q["method"] = methodAndPassword[0];
        return ValidateProfile(new ServerProfile { Id = "", Name = CleanName(Uri.UnescapeDataString(uri.Fragment.TrimStart('#')), "Shadowsocks"), Protocol = "shadowsocks", Host = uri.IdnHost.Trim('[', ']'), Port = uri.Port, Credential = methodAndPassword[1], Security = "aead", Options = q });
    }

    /// <summary>
    /// Every profile source ends here: xray-json profiles are delegated, automatic groups are
    /// checked member by member, and single servers are normalized, checked and given a
    /// content-derived Id.
    /// </summary>
    public static ServerProfile ValidateProfile(ServerProfile p)
    {
        if (p?.Protocol == "xray-json") return XrayDocument.Profile(p.XrayJson ?? throw new ProfileException(L10n.Text("Отсутствует JSON.")), p.Name);
        if (p?.XrayJson is not null) throw new ProfileException(L10n.Text("Неверный тип JSON-профиля."));
        if (p?.Protocol == "auto")
        {
            // Each member must be non-null and not automatic, and its Members list must be
            // non-null and empty, because a null Members also fails the "is not 0" test.
            if (p.Members is null || p.Members.Count is < 1 or > MaxServers || p.Members.Any(m => m is null || m.IsAutomatic || m.Members?.Count is not 0)) throw new ProfileException(L10n.Text("Некорректная автогруппа."));
            var members = p.Members.Select(ValidateProfile).DistinctBy(m => m.Id).ToList();
            // The member Ids are sorted ordinally before hashing, so the same members in any order
            // give the same group Id.
            string id = "AUTO" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", members.Select(m => m.Id).Order(StringComparer.Ordinal))))).Substring(0, 20);
            return p with { Id = id, Name = CleanName(p.Name ?? L10n.Text("Автовыбор"), L10n.Text("Автовыбор")), Members = members, Host = "", Port = 0, Credential = "", Options = [] };
        }
        // Sets shared limits: at most 64 options, and credentials and option values of at most
        // 8192 characters.
        if (p?.Members is {Count: >0} || p?.Options is null || string.IsNullOrEmpty(p.Transport)||string.IsNullOrEmpty(p.Security) || string.IsNullOrWhiteSpace(p.Protocol) || string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrEmpty(p.Credential) || p.Credential.Length > 8192 || p.Options.Count > 64 || p.Options.Any(item => item.Value is null || item.Value.Length > 8192)) throw new ProfileException(L10n.Text("Некорректные параметры сервера."));
        var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"type","security","flow","sni","peer","pbk","sid","fp","spx","serviceName","mode","host","path","alpn","authority","encryption","headerType","allowInsecure","insecure","extra","method","cipher"};
        if (p.Options.Keys.Any(key=>!allowed.Contains(key))) throw new ProfileException(L10n.Text("Ссылка содержит неподдерживаемые дополнительные параметры."));
        // Keys are lowercased. "peer" is folded into "sni": peer=a.com alone becomes sni=a.com,
        // while peer=a.com together with sni=b.com is rejected.
        var options=p.Options.ToDictionary(pair=>pair.Key.ToLowerInvariant(),pair=>pair.Value,StringComparer.OrdinalIgnoreCase);if(options.Remove("peer",out var peerSni)){if(options.TryGetValue("sni",out var existingSni)&&existingSni!=peerSni)throw new ProfileException(L10n.Text("Противоречивые параметры SNI."));options["sni"]=peerSni;}
        p = p with { Protocol = p.Protocol.ToLowerInvariant(), Transport = p.Transport.ToLowerInvariant(), Security = p.Security.ToLowerInvariant(), Name = CleanName(p.Name, p.Protocol), Options = options };
        if (p.Protocol is not "vless" and not "vmess" and not "trojan" and not "shadowsocks") throw new ProfileException(L10n.Text("Неподдерживаемый протокол."));
        // Rewriting the UUID in lowercase hyphenated "D" form makes braced or upper-case spellings
        // produce the same Id.
        if (p.Protocol is "vless" or "vmess") { if (!Guid.TryParse(p.Credential, out var g)) throw new ProfileException(L10n.Text("Некорректный UUID.")); p = p with { Credential = g.ToString("D") }; }
        if (p.Protocol is "vless" or "trojan" && p.Security is not ("tls" or "reality")) throw new ProfileException(L10n.Text("Подключение требует TLS или REALITY."));
        // Without TLS, VMess is accepted only with the ciphers auto, aes-128-gcm or
        // chacha20-poly1305.
        if (p.Protocol=="vmess" && (p.Security is not("tls"or"none") || (p.Security=="none" && p.Get("cipher","auto")is not("auto"or"aes-128-gcm"or"chacha20-poly1305")))) throw new ProfileException(L10n.Text("Неподдерживаемый режим защиты VMess."));
        if(p.Protocol=="shadowsocks"&&(p.Security!="aead"||p.Transport is not("tcp"or"raw")||p.Get("type","tcp")is not("tcp"or"raw")))throw new ProfileException(L10n.Text("Неподдерживаемый режим Shadowsocks."));
        if(p.Protocol=="shadowsocks"&&p.Get("method","")is not("aes-128-gcm"or"aes-256-gcm"or"chacha20-ietf-poly1305"or"2022-blake3-aes-128-gcm"or"2022-blake3-aes-256-gcm"or"2022-blake3-chacha20-poly1305"))throw new ProfileException(L10n.Text("Поддерживаются только AEAD-шифры Shadowsocks."));
        if (p.Protocol!="vless" && p.Get("flow","") != "") throw new ProfileException(L10n.Text("Flow применяется только к VLESS."));
        if (p.Transport=="xhttp" && p.Get("mode","auto") is not ("auto" or "packet-up" or "stream-up" or "stream-one")) throw new ProfileException(L10n.Text("Неизвестный режим XHTTP."));
        if (p.Transport=="grpc" && p.Get("mode","") is not ("" or "gun" or "multi")) throw new ProfileException(L10n.Text("Неизвестный режим gRPC."));
        // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 literals and returns Unknown for
        // anything else.
        if(string.IsNullOrWhiteSpace(p.Host) || Uri.CheckHostName(p.Host)==UriHostNameType.Unknown ||p.Port<1||p.Port>65535||p.Credential.Length==0) throw new ProfileException(L10n.Text("Не указан корректный адрес, порт или ключ."));
        if (p.Transport is not ("tcp" or "raw" or "ws" or "grpc" or "xhttp" or "httpupgrade")) throw new ProfileException(L10n.Text("Этот транспорт пока не поддерживается."));
        if (p.Security is not ("tls" or "reality" or "none" or "aead")) throw new ProfileException(L10n.Text("Неизвестный тип защиты."));
        if (p.Protocol is "vless" or "trojan" && p.Security=="none") throw new ProfileException(L10n.Text("Подключение без TLS/REALITY отклонено."));
        if (p.Get("allowInsecure","") is "1" or "true" || p.Get("insecure","") is "1" or "true") throw new ProfileException(L10n.Text("Отключение проверки сертификата запрещено."));
        if (p.Get("encryption","none") != "none") throw new ProfileException(L10n.Text("Этот вариант VLESS encryption пока не поддерживается."));
        if (p.Get("headerType","none") != "none") throw new ProfileException(L10n.Text("Маскировка заголовков TCP пока не поддерживается."));
        if (p.Get("extra","") != "") throw new ProfileException(L10n.Text("Расширенные XHTTP extra требуют отдельной поддержки."));
        if (p.Get("flow","") is not (""or"xtls-rprx-vision")) throw new ProfileException(L10n.Text("Неизвестный flow."));
        // A non-empty flow can only be xtls-rprx-vision here, and it needs raw or tcp transport.
        if (p.Get("flow","") != "" && p.Transport is not "raw" and not "tcp") throw new ProfileException(L10n.Text("Vision требует TCP/RAW."));
        // The public key, URL-safe and padded to 44 characters, must decode to exactly 32 bytes.
        // The short ID may be empty or an even number of hex digits up to 16, and an SNI is
        // required.
        if (p.Security=="reality")
        {if(p.Transport is not"raw"and not"tcp"and not"grpc"and not"xhttp")throw new ProfileException(L10n.Text("Несовместимый транспорт REALITY.")); var pbk=p.Get("pbk","");try{if(Convert.FromBase64String(pbk.Replace('-','+').Replace('_','/').PadRight(44,'=')).Length!=32)throw new FormatException();}catch(FormatException){throw new ProfileException(L10n.Text("Некорректный публичный ключ REALITY."));}var sid=p.Get("sid","");if(sid.Length>16||sid.Length%2!=0||!sid.All(Uri.IsHexDigit))throw new ProfileException(L10n.Text("Некорректный short ID REALITY."));if(p.Get("sni","")=="")throw new ProfileException(L10n.Text("Не указан SNI REALITY."));}
        // The Id key leaves out the name, so renamed copies of a server count as duplicates. It
        // lowercases the host, treats raw as tcp, and sorts the options ordinally without type and
        // security, which Transport and Security already carry.
        var key=JsonSerializer.Serialize(new{p.Protocol,Host=p.Host.ToLowerInvariant(),p.Port,p.Credential,Transport=p.Transport=="raw"?"tcp":p.Transport,p.Security,Options=p.Options.Where(k=>k.Key is not("type"or"security")).OrderBy(k=>k.Key,StringComparer.Ordinal)});
        // The first 24 hex characters, 96 bits of the hash, form the Id.
        return p with { Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24) };
    }
}
