namespace Dalneto.Core;

/// <summary>
/// The identity the application shows and checks: its app id, name, accent colour, optional
/// Base64 PNG logo and the addresses of its publisher's update feed, report and support services.
/// </summary>
public sealed record BrandManifest(
    string AppId,
    string Name,
    string Accent,
    string? LogoPng = null,
    string? UpdateUrl = null,
    string? ReportUrl = null,
    string? SupportUrl = null);

public static class ProductIdentity
{
    /// <summary>The name of the TUN adapter Dalneto creates.</summary>
    public const string TunnelName = "Dalneto";

    private static readonly BrandManifest Stock = new("pro.syberio.vpn", "Dalneto", "#2F6BFF");

    private static readonly Lazy<BrandManifest> Loaded =
        new(() => Load(AppContext.BaseDirectory, SignedDocuments.PublisherKey, DateTimeOffset.UtcNow));

    /// <summary>The brand of <c>brand.signed.json</c> beside the application, read once.</summary>
    public static BrandManifest Current => Loaded.Value;

    /// <summary>
    /// The brand of <c>brand.signed.json</c> in <paramref name="folder"/> when it is there and
    /// valid, else the stock identity.
    /// </summary>
    public static BrandManifest Load(string folder, string publicKey, DateTimeOffset now)
    {
        var file = Path.Combine(folder, "brand.signed.json");
        try
        {
            // The same 512 KB cap as the update's check of the brand file.
            return File.Exists(file) && new FileInfo(file).Length <= 512 * 1024
                ? SignedDocuments.Brand(File.ReadAllText(file), publicKey, now)
                : Stock;
        }
        catch (Exception e) when (e is ProfileException or IOException or UnauthorizedAccessException)
        {
            return Stock;
        }
    }
}
