using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalneto.Core;

/// <summary>
/// A release as its publisher signed it: the package's size and SHA-256 (hex), where to download
/// it (absent when it is handed out as a file), the notes, the changelog page, the expiry of the
/// offer and the share of installations (percent) that get it.
/// </summary>
public sealed record ReleaseManifest(
    string AppId,
    string Version,
    long Bytes,
    string Sha256,
    DateTimeOffset Expires,
    string? Url = null,
    string? Notes = null,
    string? ChangelogUrl = null,
    int Rollout = 100);

/// <summary>
/// Documents signed by the publisher. The envelope is
/// <c>{"document": Base64 of the JSON bytes, "signature": Base64 of the DER ECDSA P-256 SHA-256
/// signature over exactly those bytes}</c>; the JSON names its <c>purpose</c> ("brand" or
/// "release"), its <c>appId</c> and when it <c>expires</c> (ISO 8601), beside its own fields.
/// </summary>
public static class SignedDocuments
{
    /// <summary>The publisher's public key, Base64 SubjectPublicKeyInfo.</summary>
    public const string PublisherKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwEAJo/hGMcO0n7GjLp1lXw0dgcOl7Ottz/I7/ubfCIQPENFcdRvleM0z/ImkpV4rB1Oeo1IzRkhquf8Ci/+iPA==";

    // Missing or null fields fail the parse instead of turning into defaults.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    private sealed record Envelope(string Document, string Signature);

    private sealed record Header(string Purpose, string AppId, DateTimeOffset Expires);

    /// <summary>
    /// Verifies a signed release for <paramref name="appId"/>. Unless <paramref name="allowCurrent"/>
    /// is set (the caller compares versions itself), only a version newer than
    /// <paramref name="currentVersion"/> passes.
    /// </summary>
    public static ReleaseManifest Release(
        string envelope, string publicKey, string appId, string currentVersion, DateTimeOffset now,
        bool allowCurrent = false)
    {
        var manifest = Open<ReleaseManifest>(envelope, publicKey, "release", now);
        if (manifest.AppId != appId)
        {
            throw new ProfileException(L10n.Text("Документ выпущен для другого приложения."));
        }
        if (!Version.TryParse(manifest.Version, out var version)
            || manifest.Bytes <= 0 || manifest.Rollout is < 0 or > 100)
        {
            throw Malformed();
        }
        if (!allowCurrent && version <= Version.Parse(currentVersion))
        {
            throw new ProfileException(L10n.Format(
                "Версия {0} не новее установленной ({1}).", manifest.Version, currentVersion));
        }
        return manifest;
    }

    /// <summary>Verifies a signed brand; its app id becomes the application's.</summary>
    public static BrandManifest Brand(string document, string publicKey, DateTimeOffset now)
        => Open<BrandManifest>(document, publicKey, "brand", now);

    /// <summary>
    /// The key falls into one of 100 buckets by its hash, so an installation keeps its answer
    /// while the percentage stays the same and joins for good once it grows past its bucket.
    /// </summary>
    public static bool RolloutEligible(ReleaseManifest manifest, string installationKey)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(installationKey));
        return BitConverter.ToUInt32(hash) % 100 < manifest.Rollout;
    }

    private static T Open<T>(string envelope, string publicKey, string purpose, DateTimeOffset now)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        byte[] document, signature;
        try
        {
            var outer = JsonSerializer.Deserialize<Envelope>(envelope, Json) ?? throw Malformed();
            document = Convert.FromBase64String(outer.Document);
            signature = Convert.FromBase64String(outer.Signature);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            throw Malformed();
        }
        // Nothing inside the document is read before its signature holds.
        if (!key.VerifyData(document, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new ProfileException(L10n.Text("Подпись документа недействительна."));
        }
        var header = Parse<Header>(document);
        if (header.Purpose != purpose)
        {
            throw new ProfileException(purpose == "release"
                ? L10n.Text("Это не документ обновления.")
                : L10n.Text("Это не документ бренда."));
        }
        if (now >= header.Expires)
        {
            throw new ProfileException(L10n.Text("Срок действия подписанного документа истёк."));
        }
        return Parse<T>(document);
    }

    private static T Parse<T>(byte[] document)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(document, Json) ?? throw Malformed();
        }
        catch (JsonException)
        {
            throw Malformed();
        }
    }

    private static ProfileException Malformed() => new(L10n.Text("Подписанный документ повреждён."));
}
