using System.Globalization;
using System.Text;

namespace Dalneto.Core;

/// <summary>
/// Subscription text with the provider's metadata taken off its top; Content is ready for
/// SubscriptionParser.Parse.
/// </summary>
public sealed record SubscriptionEnvelope(
    string Content,
    DateTimeOffset? ExpiresAt,
    long? UsedBytes,
    long? TotalBytes,
    string? ProviderName,
    string? SupportUrl);

/// <summary>
/// The provider's metadata in the usual header forms (subscription-userinfo, profile-title,
/// support-url), read from response headers or from "#name: value" lines of pasted text.
/// </summary>
public static class SubscriptionMetadata
{
    const int MaxNameLength = 120;
    // The largest Unix time DateTimeOffset can hold, 9999-12-31.
    const long MaxUnixSeconds = 253_402_300_799;

    /// <summary>
    /// Takes the leading comment lines off pasted text and reads the metadata among them. Text
    /// that is Base64 of such a document is decoded when it carries the lines inside.
    /// </summary>
    public static SubscriptionEnvelope Read(string text)
    {
        if (!text.TrimStart().StartsWith('#') && !text.Contains("://", StringComparison.Ordinal))
        {
            try { if (SubscriptionParser.Decode64(text) is var decoded && decoded.TrimStart().StartsWith('#')) text = decoded; }
            // Not Base64: SubscriptionParser.Parse gives its own message for the text.
            catch (Exception ex) when (ex is FormatException or DecoderFallbackException) { }
        }
        return Scan(text);
    }

    /// <summary>
    /// A name fit to show: control and bidi override characters removed, trimmed and cut to 120
    /// characters; null when nothing is left.
    /// </summary>
    public static string? NormalizeName(string? name)
    {
        if (name is null) return null;
        var s = new string([.. name.Where(c => !char.IsControl(c) && c is not ((>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069')))]).Trim();
        if (s.Length == 0) return null;
        if (s.Length <= MaxNameLength) return s;
        // The cut never splits a surrogate pair.
        return s[..(char.IsHighSurrogate(s[MaxNameLength - 1]) ? MaxNameLength - 1 : MaxNameLength)].TrimEnd();
    }

    /// <summary>
    /// The absolute http or https address that may be opened in a browser, or null.
    /// </summary>
    public static string? NormalizeSupportUrl(string address)
        => Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : null;

    /// <summary>
    /// Reads one metadata header into the envelope; other names leave it as it is.
    /// </summary>
    internal static SubscriptionEnvelope Apply(SubscriptionEnvelope envelope, string name, string value)
    {
        value = value.Trim();
        switch (name.Trim().ToLowerInvariant())
        {
            case "subscription-userinfo":
                var fields = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (part.Split('=', 2, StringSplitOptions.TrimEntries) is [var key, var number]
                        && long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                        fields[key] = n;
                long? Field(string key) => fields.TryGetValue(key, out var n) ? n : null;
                var (upload, download, total, expire) = (Field("upload"), Field("download"), Field("total"), Field("expire"));
                // A total or expiry of 0 means none: unlimited traffic, no end date.
                return envelope with
                {
                    UsedBytes = upload is null && download is null ? null : (upload ?? 0) + (download ?? 0),
                    TotalBytes = total > 0 ? total : null,
                    ExpiresAt = expire is > 0 and <= MaxUnixSeconds ? DateTimeOffset.FromUnixTimeSeconds(expire.Value) : null,
                };
            case "profile-title":
                if (value.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
                {
                    try { value = SubscriptionParser.Decode64(value[7..]); }
                    catch (Exception ex) when (ex is FormatException or DecoderFallbackException) { return envelope; }
                }
                return envelope with { ProviderName = NormalizeName(value) };
            case "support-url":
                return envelope with { SupportUrl = NormalizeSupportUrl(value) };
            default:
                return envelope;
        }
    }

    /// <summary>
    /// Every leading comment or blank line is taken off; those in "#name: value" form are read as
    /// headers.
    /// </summary>
    static SubscriptionEnvelope Scan(string text)
    {
        var envelope = new SubscriptionEnvelope(text, null, null, null, null, null);
        int position = 0;
        while (position < text.Length)
        {
            int end = text.IndexOf('\n', position);
            if (end < 0) end = text.Length;
            var line = text[position..end].Trim();
            if (line.Length > 0 && !line.StartsWith('#')) break;
            if (line.Split(':', 2) is [var name, var value])
                envelope = Apply(envelope, name[1..], value);
            position = end + 1;
        }
        return envelope with { Content = position < text.Length ? text[position..] : "" };
    }
}
