using Dalneto.Core;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The happ:// link handler: a browser opens happ://add/&lt;escaped HTTPS address&gt;, Windows
/// starts Dalneto with the link as its argument, and the window offers to add the subscription.
/// </summary>
public static class BrowserImport
{
    private const string Prefix = "happ://add/";
    private const string HandlerKey = @"Software\Classes\happ";

    /// <summary>
    /// Returns the HTTPS subscription address carried by a happ://add/ link or given plainly;
    /// anything else is refused with the subscription client's message.
    /// </summary>
    public static string Parse(string link)
    {
        link = link.Trim();
        if (link.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            link = Uri.UnescapeDataString(link[Prefix.Length..]);
        return SubscriptionClient.ValidateUrl(link).AbsoluteUri;
    }

    /// <summary>
    /// Registers or removes the handler for the current user only, so no administrator rights
    /// are needed.
    /// </summary>
    public static void Register(bool enabled, string executablePath)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(L10n.Text("Обработчик ссылок регистрируется только в Windows."));
        if (!enabled)
        {
            Registry.CurrentUser.DeleteSubKeyTree(HandlerKey, throwOnMissingSubKey: false);
            return;
        }
        using var handler = Registry.CurrentUser.CreateSubKey(HandlerKey);
        handler.SetValue("", "URL:" + ProductIdentity.Current.Name);
        // An empty "URL Protocol" value is what marks the key as a link scheme.
        handler.SetValue("URL Protocol", "");
        using var command = handler.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{executablePath}\" \"%1\"");
    }
}
