using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dalneto.Core;

namespace Dalneto.Desktop;

public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            CreateTray(window);
            Program.Attach(window);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The tray icon with its menu, where the system has a tray: Windows and macOS, and Linux with a
    /// desktop session bus. Without it, closing the window quits.
    /// </summary>
    private void CreateTray(MainWindow window)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()
            && Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS") is null)
            return;
        var menu = new NativeMenu();
        menu.Opening += (_, _) => FillTrayMenu(menu, window);
        FillTrayMenu(menu, window);
        var tray = new TrayIcon { Icon = PlaceholderIcon(), ToolTipText = ProductIdentity.Current.Name, Menu = menu };
        tray.Clicked += (_, _) => window.ShowFromTray();
        TrayIcon.SetIcons(this, [tray]);
        window.EnableTray();
    }

    private static void FillTrayMenu(NativeMenu menu, MainWindow window)
    {
        menu.Items.Clear();
        var open = new NativeMenuItem(L10n.Text("Открыть"));
        open.Click += (_, _) => window.ShowFromTray();
        var toggle = new NativeMenuItem(L10n.Text("Подключить или отключить"));
        toggle.Click += (_, _) => window.ToggleFromTray();
        var servers = new NativeMenuItem(L10n.Text("Серверы")) { Menu = new NativeMenu(), IsEnabled = window.CanUseTrayServers };
        foreach (var (id, name, selected) in window.TrayServers())
        {
            var item = new NativeMenuItem(name) { ToggleType = MenuItemToggleType.Radio, IsChecked = selected };
            item.Click += (_, _) => window.SelectFromTray(id);
            servers.Menu.Items.Add(item);
        }
        var quit = new NativeMenuItem(L10n.Text("Выйти"));
        quit.Click += (_, _) => window.QuitFromTray();
        foreach (var item in new NativeMenuItemBase[] { open, toggle, servers, new NativeMenuItemSeparator(), quit })
            menu.Items.Add(item);
    }

    /// <summary>
    /// A plain tile of the stock accent colour: the application ships no icon art.
    /// </summary>
    private static WindowIcon PlaceholderIcon()
    {
        var bitmap = new WriteableBitmap(new PixelSize(32, 32), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var pixels = bitmap.Lock())
            System.Runtime.InteropServices.Marshal.Copy(Enumerable.Repeat(unchecked((int)0xFF2F6BFF), 32 * 32).ToArray(), 0, pixels.Address, 32 * 32);
        return new WindowIcon(bitmap);
    }
}
