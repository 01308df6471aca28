using System.IO.Compression;
using System.Security.Cryptography;

namespace Dalneto.Core;

/// <summary>The ZIP package of a signed release: checked against its manifest, then unpacked.</summary>
public static class UpdatePackage
{
    /// <summary>
    /// The size is compared first, so a file of the wrong length is never hashed. ToHexString gives
    /// uppercase, hence the case-insensitive comparison.
    /// </summary>
    public static async Task VerifyAsync(string archive, ReleaseManifest manifest, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(archive);
        if (stream.Length != manifest.Bytes)
        {
            throw new ProfileException(L10n.Text("Размер пакета не совпадает."));
        }
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProfileException(L10n.Text("Пакет изменён: контрольная сумма не совпадает с подписанной."));
        }
    }

    public static async Task ExtractAsync(string archive, string destination, CancellationToken ct = default)
    {
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        await using var zip = await ZipFile.OpenReadAsync(archive, ct);
        // GetFullPath resolves ".." and absolute entry names, which lets a path outside root be
        // seen before anything is written.
        var targets = zip.Entries.Select(entry => (Entry: entry, Path: Path.GetFullPath(Path.Combine(root, entry.FullName)))).ToList();
        // Every entry is checked before anything is written, so a refused package leaves no files.
        if (targets.Any(target => !target.Path.StartsWith(root, StringComparison.Ordinal)))
        {
            throw new ProfileException(L10n.Text("Пакет содержит файлы вне папки обновления."));
        }
        Directory.CreateDirectory(root);
        foreach (var (entry, path) in targets)
        {
            // An entry whose name ends in a separator is a directory and has no content to write.
            if (path.EndsWith(Path.DirectorySeparatorChar))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // overwrite is false, so an existing file makes extraction throw; the destination is
            // expected to hold none of the package's files.
            await entry.ExtractToFileAsync(path, false, ct);
        }
    }
}
