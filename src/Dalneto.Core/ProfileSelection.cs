using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ProfileSelection
{
    /// <summary>
    /// A provider's Xray JSON with its own balancer chooses among its servers by itself, so a
    /// measurement from outside says nothing about the server it will use.
    /// </summary>
    public static bool IsNativeAutomatic(ServerProfile profile)
        => profile.IsXrayJson && XrayDocument.Read(profile.XrayJson)["routing"]?["balancers"] is JsonArray { Count: > 0 };
}
