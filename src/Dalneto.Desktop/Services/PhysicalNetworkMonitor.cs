using System.Net.NetworkInformation;

namespace Dalneto.Desktop.Services;

/// <summary>Tells when the computer moved to another network, apart from the tunnels on top of it.</summary>
public static class PhysicalNetworkMonitor
{
    /// <summary>
    /// A stable string over the up, non-loopback, non-tunnel adapters and their gateways; null
    /// when the adapters cannot be read.
    /// </summary>
    public static string? Fingerprint()
    {
        try
        {
            return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && !VpnEngine.IsTunnel(n))
                .Select(n => n.Id + "=" + string.Join(",", n.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address.ToString()).Order(StringComparer.Ordinal)))
                .Order(StringComparer.Ordinal));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
