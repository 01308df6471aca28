using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

/// <summary>What Windows' Internet Settings hold for the system proxy; a null value is absent.</summary>
internal sealed record ProxySettings(bool Enabled, string? Server, string? Bypass, string? AutoConfigUrl);

/// <summary>The current user's system proxy in the registry, announced to running programs.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsProxySettings : IProxySettings
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int SettingsChanged = 39, Refresh = 37;

    public ProxySettings Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        return new ProxySettings(key?.GetValue("ProxyEnable") is int enabled && enabled != 0,
            key?.GetValue("ProxyServer") as string, key?.GetValue("ProxyOverride") as string,
            key?.GetValue("AutoConfigURL") as string);
    }

    public void Write(ProxySettings settings)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Key))
        {
            key.SetValue("ProxyEnable", settings.Enabled ? 1 : 0, RegistryValueKind.DWord);
            Set(key, "ProxyServer", settings.Server);
            Set(key, "ProxyOverride", settings.Bypass);
            // An auto-config script would take precedence over the server.
            Set(key, "AutoConfigURL", settings.AutoConfigUrl);
        }
        // Running programs read the settings again only when told.
        InternetSetOption(0, SettingsChanged, 0, 0);
        InternetSetOption(0, Refresh, 0, 0);
    }

    private static void Set(RegistryKey key, string name, string? value)
    {
        if (value is null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint internet, int option, nint buffer, int length);
}
