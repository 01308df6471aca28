using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Dalneto.Core;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The kill switch as Windows Firewall settings. Block rules would override every exception, so
/// BlockAll is the firewall's default outbound action set to block in all three profiles; the
/// other conditions are allow rules: loopback, this application and its cores, the tunnel
/// interface and DHCP. Changes go through netsh; the state is read from the firewall's local
/// policy store in the registry, which needs no process every poll and no localized output.
/// </summary>
public sealed class WindowsGuard : IGuardController
{
    private const string PolicyKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    // netsh profile names and the registry keys of the same profiles.
    private static readonly (string Netsh, string Key)[] Profiles =
        [("domainprofile", "DomainProfile"), ("privateprofile", "StandardProfile"), ("publicprofile", "PublicProfile")];
    private static readonly GuardCondition[] Exceptions = Enum.GetValues<GuardCondition>().Where(c => c != GuardCondition.BlockAll).ToArray();

    // One change or read at a time, so a read never sees half a change and StopAsync can wait.
    private readonly SemaphoreSlim gate = new(1, 1);

    public void Enable()
    {
        if (!OperatingSystem.IsWindows()) throw Unsupported();
        gate.Wait();
        try
        {
            // Every rule is worked out before anything changes (the tunnel may be missing). The
            // exceptions go in before the block, so the tunnel is never cut in between; earlier
            // copies are removed first, so enabling twice leaves no duplicates.
            var rules = Exceptions.Select(c => (Name: RuleName(c), Filters: RuleFilters(c).ToList())).ToList();
            foreach (var (name, filters) in rules)
            {
                Netsh(false, "advfirewall", "firewall", "delete", "rule", "name=" + name);
                foreach (var filter in filters)
                    Netsh(true, ["advfirewall", "firewall", "add", "rule", "name=" + name, "dir=out", "action=allow", .. filter]);
            }
            Netsh(true, "advfirewall", "set", "allprofiles", "state", "on");
            foreach (var profile in Profiles)
                Netsh(true, "advfirewall", "set", profile.Netsh, "firewallpolicy", Inbound(profile.Key) + ",blockoutbound");
        }
        finally { gate.Release(); }
    }

    public void Disable()
    {
        if (!OperatingSystem.IsWindows()) throw Unsupported();
        gate.Wait();
        try
        {
            // Outbound traffic is allowed again before the exceptions go, for the same reason.
            foreach (var profile in Profiles)
                Netsh(true, "advfirewall", "set", profile.Netsh, "firewallpolicy", Inbound(profile.Key) + ",allowoutbound");
            foreach (var condition in Exceptions)
                Netsh(false, "advfirewall", "firewall", "delete", "rule", "name=" + RuleName(condition));
        }
        finally { gate.Release(); }
    }

    public GuardState ReadState()
    {
        if (!OperatingSystem.IsWindows()) return GuardState.Unavailable;
        gate.Wait();
        try
        {
            int held = HeldConditions();
            return held == Exceptions.Length + 1 ? GuardState.On : held == 0 ? GuardState.Off : GuardState.Partial;
        }
        catch { return GuardState.Unavailable; }
        finally { gate.Release(); }
    }

    [SupportedOSPlatform("windows")]
    private static int HeldConditions()
    {
        var active = new List<string>();
        using (var rules = Registry.LocalMachine.OpenSubKey(PolicyKey + @"\FirewallRules"))
        {
            // Each rule is stored as "v2.x|Action=Allow|Active=TRUE|Dir=Out|...|Name=...|".
            foreach (var name in rules?.GetValueNames() ?? [])
                if (rules!.GetValue(name) is string rule && rule.Contains("|Active=TRUE|", StringComparison.OrdinalIgnoreCase))
                    active.Add(rule);
        }
        int held = Exceptions.Count(c => active.Any(r => r.Contains("|Name=" + RuleName(c) + "|", StringComparison.Ordinal)));
        bool blocked = true;
        foreach (var profile in Profiles)
            blocked &= Policy(profile.Key, "EnableFirewall") == 1 && Policy(profile.Key, "DefaultOutboundAction") == 1;
        return blocked ? held + 1 : held;
    }

    public async Task StopAsync()
    {
        await gate.WaitAsync();
        gate.Release();
    }

    private static string RuleName(GuardCondition condition) => $"{ProductIdentity.Current.Name} Kill Switch - {condition}";

    /// <summary>The netsh filters of each allow rule a condition consists of.</summary>
    private static IEnumerable<string[]> RuleFilters(GuardCondition condition) => condition switch
    {
        GuardCondition.Loopback => [["remoteip=127.0.0.0/8,::1"]],
        GuardCondition.Application => ApplicationPaths().Select(path => new[] { "program=" + path }),
        GuardCondition.TunnelInterface => [["localip=" + string.Join(",", TunnelAddresses())]],
        GuardCondition.Dhcp => [["protocol=udp", "localport=68,546", "remoteport=67,547"]],
        _ => []
    };

    private static IEnumerable<string> ApplicationPaths()
    {
        var cores = new[] { "xray.exe", "sing-box.exe" }.Select(core => Path.Combine(AppContext.BaseDirectory, core)).Where(File.Exists);
        return new[] { Environment.ProcessPath }.OfType<string>().Concat(cores).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// netsh cannot name an interface, so the rule names the tunnel's own addresses: traffic routed
    /// into the tunnel leaves from them, and the tunnel gets the same fixed addresses on every
    /// connection.
    /// </summary>
    private static IEnumerable<string> TunnelAddresses()
    {
        var tunnel = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == ProductIdentity.TunnelName && n.OperationalStatus == OperationalStatus.Up)
            ?? throw new ProfileException(L10n.Text("Туннель Dalneto не найден. Сначала подключите TUN."));
        var addresses = tunnel.GetIPProperties().UnicastAddresses.Select(a => a.Address)
            .Where(a => !a.IsIPv6LinkLocal).Select(a => a.ToString()).ToList();
        return addresses.Count > 0 ? addresses : throw new ProfileException(L10n.Text("Туннель Dalneto не найден. Сначала подключите TUN."));
    }

    /// <summary>The inbound part of a profile's policy, kept as it is when outbound changes.</summary>
    [SupportedOSPlatform("windows")]
    private static string Inbound(string profile) =>
        Policy(profile, "DoNotAllowExceptions") == 1 ? "blockinboundalways"
        : Policy(profile, "DefaultInboundAction") == 0 ? "allowinbound" : "blockinbound";

    [SupportedOSPlatform("windows")]
    private static int? Policy(string profile, string value)
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey + @"\" + profile);
        return key?.GetValue(value) as int?;
    }

    private static void Netsh(bool check, params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("netsh did not start.");
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Deleting rules that are not there fails too; those calls do not check.
        if (check && process.ExitCode != 0)
            throw new InvalidOperationException($"netsh {string.Join(' ', arguments)}: {output.Trim()} {error.Result.Trim()}");
    }

    private static PlatformNotSupportedException Unsupported() =>
        new(L10n.Text("Kill Switch доступен только в Windows."));
}
