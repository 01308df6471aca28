using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalneto.Core;

public sealed record L10nLanguage(string Code, string NativeName);

/// <summary>
/// The Russian texts written in the code and XAML are the source; the embedded catalog holds their
/// English. A text missing from the catalog shows in Russian.
/// </summary>
public static class L10n
{
    private static readonly ConcurrentDictionary<string, Regex> Patterns = new();
    private static readonly Regex Placeholder = new(@"\\\{(\d+)(?::[^}]*)?}", RegexOptions.Compiled);

    public static IReadOnlyList<L10nLanguage> Languages { get; } = [new("ru", "Русский"), new("en", "English")];

    /// <summary>Russian source text to its English translation.</summary>
    public static IReadOnlyDictionary<string, string> Catalog { get; } = LoadCatalog();

    public static string Language { get; private set; } = "ru";

    public static bool RightToLeft => CultureInfo.GetCultureInfo(Language).TextInfo.IsRightToLeft;

    /// <summary>
    /// "system", or an unknown code, follows the language of the operating system, with English
    /// for any language Dalneto does not have.
    /// </summary>
    public static void Configure(string language)
    {
        if (Languages.All(l => l.Code != language))
            language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Language = Languages.Any(l => l.Code == language) ? language : "en";
    }

    public static string Text(string source) => Translate(source, Language);

    public static string Format(string source, params object?[] args)
        => string.Format(CultureInfo.GetCultureInfo(Language), Text(source), args);

    public static string Key(string source)
        => "Loc_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];

    /// <summary>
    /// Turns a text shown in the previous language into the current one. A formatted text is
    /// recognised by its template; the values keep their rendered form. Unknown text stays as it is.
    /// </summary>
    public static string TranslateRendered(string rendered, string previousLanguage)
    {
        if (previousLanguage == Language) return rendered;
        foreach (var source in Catalog.Keys)
        {
            var template = Translate(source, previousLanguage);
            if (template == rendered) return Text(source);
            if (!source.Contains('{')) continue;
            var match = Patterns.GetOrAdd(template, t => new Regex("^" + Placeholder.Replace(Regex.Escape(t), m => $"(?<p{m.Groups[1].Value}>.*?)") + "$", RegexOptions.Singleline)).Match(rendered);
            if (match.Success)
                return Regex.Replace(Text(source), @"\{(\d+)(?::[^}]*)?}", m => match.Groups["p" + m.Groups[1].Value].Value);
        }
        return previousLanguage == "ru" ? Text(rendered) : rendered;
    }

    private static string Translate(string source, string language)
        => language != "ru" && Catalog.TryGetValue(source, out var translated) ? translated : source;

    private static IReadOnlyDictionary<string, string> LoadCatalog()
    {
        using var stream = typeof(L10n).Assembly.GetManifestResourceStream("Dalneto.Core.L10n.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
