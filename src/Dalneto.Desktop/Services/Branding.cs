using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class Branding
{
    /// <summary>The publisher's key that brand and release documents must be signed with.</summary>
    public static string PublicKey => SignedDocuments.PublisherKey;
}
