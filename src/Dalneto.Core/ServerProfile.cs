using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;

namespace Dalneto.Core;

/// <summary>
/// One entry of a subscription: a parsed link, a provider's full Xray JSON (Protocol "xray-json")
/// or an automatic group (Protocol "auto") of other profiles. SubscriptionParser.ValidateProfile
/// gives it its stable Id.
/// </summary>
public sealed record ServerProfile
{
    private readonly Dictionary<string, string> options = new(StringComparer.OrdinalIgnoreCase);

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Credential { get; init; } = "";
    public string Transport { get; init; } = "tcp";
    public string Security { get; init; } = "";
    /// <summary>
    /// Option names match ignoring case, also after the profile was read back from JSON.
    /// </summary>
    public Dictionary<string, string> Options
    {
        get => options;
        init => options = new(value, StringComparer.OrdinalIgnoreCase);
    }
    public string? XrayJson { get; init; }
    public IReadOnlyList<ServerProfile> Members { get; init; } = [];

    /// <summary>Display state set by the server list; never stored.</summary>
    [JsonIgnore] public bool IsFavorite { get; init; }
    /// <summary>Null when never measured, -1 when measured without an answer.</summary>
    [JsonIgnore] public int? MeasuredLatency { get; init; }

    [JsonIgnore, MemberNotNullWhen(true, nameof(XrayJson))]
    public bool IsXrayJson => XrayJson is not null;
    [JsonIgnore] public bool IsAutomatic => Protocol == "auto";

    /// <summary>An empty value counts as absent, as in SubscriptionParser.</summary>
    public string Get(string key, string fallback)
        => Options.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;

    public IEnumerable<ServerProfile> Leaves() => IsAutomatic ? Members : [this];

    /// <summary>
    /// The two letters of the first flag emoji (a pair of regional indicators) in the name, or "UN"
    /// when the name carries none.
    /// </summary>
    [JsonIgnore]
    public string CountryCode
    {
        get
        {
            var runes = Name.EnumerateRunes().ToArray();
            for (int i = 0; i + 1 < runes.Length; i++)
                if (IsRegional(runes[i]) && IsRegional(runes[i + 1]))
                    return new string([(char)('A' + runes[i].Value - 0x1F1E6), (char)('A' + runes[i + 1].Value - 0x1F1E6)]);
            return "UN";
        }
    }

    [JsonIgnore] public string DisplayName => Name;

    /// <summary>
    /// Plain-text title for menus that cannot draw flags: the flag becomes its country code.
    /// </summary>
    [JsonIgnore]
    public string ListTitle
    {
        get
        {
            if (CountryCode == "UN") return Name;
            var plain = new StringBuilder();
            foreach (var rune in Name.EnumerateRunes())
                if (!IsRegional(rune)) plain.Append(rune.ToString());
            return CountryCode + " · " + plain.ToString().Trim();
        }
    }

    [JsonIgnore]
    public string Description => IsAutomatic
        ? L10n.Format("Автогруппа · серверов: {0}", Members.Count)
        : IsXrayJson ? "Xray JSON"
        : string.Join(" · ", new[]
        {
            Protocol switch { "vmess" => "VMess", "shadowsocks" => "Shadowsocks", _ => Protocol.ToUpperInvariant() },
            Transport == "raw" ? "TCP" : Transport.ToUpperInvariant(),
            Security is "none" or "aead" ? "" : Security.ToUpperInvariant()
        }.Where(part => part.Length > 0));

    private static bool IsRegional(Rune rune) => rune.Value is >= 0x1F1E6 and <= 0x1F1FF;
}

public sealed record ImportResult(IReadOnlyList<ServerProfile> Servers, IReadOnlyList<string> Warnings, int Duplicates);
