using System.Text;

namespace Dalneto.Core;

/// <summary>
/// Cleans pasted input before it is recognised: messengers and documents add invisible
/// characters, non-breaking spaces and quotes around a link.
/// </summary>
public static class SubscriptionInputNormalizer
{
    static readonly (char Open, char Close)[] Quotes = [('"', '"'), ('\'', '\''), ('«', '»'), ('“', '”'), ('`', '`')];

    public static string Normalize(string input)
    {
        var text = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            // Zero-width space, non-joiner and joiner, word joiner, BOM and soft hyphen.
            if (c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF' or '\u00AD') continue;
            text.Append(c is '\u00A0' or '\u202F' ? ' ' : c);
        }
        var s = text.ToString().Trim();
        // One pair only, so a quoted name inside the text is left alone.
        if (s.Length >= 2 && Quotes.Any(q => s[0] == q.Open && s[^1] == q.Close))
            s = s[1..^1].Trim();
        return s;
    }
}
