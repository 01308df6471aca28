using Dalneto.Core;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Start with Windows through the current user's Run key, which needs no administrator rights.
/// </summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Set(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(L10n.Text("Автозапуск доступен только в Windows."));
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        string name = ProductIdentity.Current.Name;
        if (!enabled)
        {
            run.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        string path = Environment.ProcessPath ?? throw new InvalidOperationException("The executable path is unknown.");
        // A copy started from a temporary folder (an unpacked archive) would vanish and leave a
        // dead entry behind, so the window asks for a permanent folder instead.
        if (path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            throw new ProfileException(L10n.Text("Запустите Dalneto из постоянной папки и повторите."));
        run.SetValue(name, $"\"{path}\"");
    }
}
