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

    public static BrandManifest Current => Stock;
}
