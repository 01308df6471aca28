/*
 * Turns subscription JSON, either one Xray configuration or an array of them, into server
 * profiles. Each element is parsed on its own: a failing one becomes a numbered error message, and
 * a repeated profile id is counted as a duplicate. Only malformed JSON, too many elements or no
 * usable profile fails the whole import with a ProfileException.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace Dalneto.Core;

public static class XraySubscription
{
    public static ImportResult Parse(string text)
    {
        try
        {
            // Nesting deeper than 64 raises JsonException, reported below as a damaged
            // configuration.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64 });
            JsonElement[] items = document.RootElement.ValueKind == JsonValueKind.Array
                ? [.. document.RootElement.EnumerateArray()]
                : [document.RootElement];
            // Checked before any element is parsed, so an oversized subscription costs no parsing.
            if (items.Length > SubscriptionParser.MaxServers)
                throw new ProfileException(L10n.Text("Слишком много конфигураций."));
            var profiles = new List<ServerProfile>();
            var errors = new List<string>();
            var seen = new HashSet<string>();
            int duplicates = 0;
            foreach ((JsonElement item, int index) in items.Select(static (item, index) => (item, index)))
            {
                try
                {
                    var profile = XrayDocument.Profile(item.GetRawText(), L10n.Format("Конфигурация {0}", index + 1));
                    // The first profile with a given Id wins; later copies are only counted.
                    if (seen.Add(profile.Id)) profiles.Add(profile); else duplicates++;
                }
                catch (ProfileException error)
                {
                    errors.Add(L10n.Format("Конфигурация {0}: {1}", index + 1, error.Message));
                }
            }
            if (profiles.Count == 0)
                throw new ProfileException(L10n.Text("Нет корректных конфигураций Xray. ") +
                    string.Join(" ", errors.Take(3)));
            return new ImportResult(profiles, errors, duplicates);
        }
        catch (JsonException)
        {
            throw new ProfileException(L10n.Text("Повреждена JSON-конфигурация."));
        }
    }
}
