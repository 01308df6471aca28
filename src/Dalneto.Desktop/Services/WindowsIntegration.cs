/*
 * Hooks the owner window's message procedure and routes hotkey, settings-change and tray-icon
 * messages to the three callbacks given to the constructor. Hotkeys are registered and released as
 * a pair, and the hotkeys flag records whether the pair is held. Notify adds the tray icon on
 * first use, and the message hook deletes it again when its balloon hides, times out or is
 * clicked. The iconShown flag keeps each delete paired with an earlier successful add. Dispose
 * releases the hotkeys, then the icon, then the hook; each step does nothing when its flag shows
 * nothing is held.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Windows features tied to the main window's HWND: the global hotkeys Ctrl+Alt+L (toggle the
/// connection) and Ctrl+Alt+W (show the window), tray balloon notifications, and the
/// high-contrast setting and its changes. Messages arrive through Avalonia's WndProc hook on the
/// UI thread. Off Windows the constructor throws, and the window says these are unavailable.
/// </summary>
public sealed class WindowsIntegration : IDisposable
{
    private const uint WmSysColorChange = 0x0015, WmSettingChange = 0x001A, WmHotkey = 0x0312;
    /// <summary>
    /// WM_SETTINGCHANGE carries the SPI action that changed in wParam, so the set action, not the
    /// get action, is what WndProc compares against.
    /// </summary>
    private const uint SpiGetHighContrast = 0x0042, SpiSetHighContrast = 0x0043, HcfHighContrastOn = 0x1;
    /// <summary>
    /// ModNoRepeat keeps a held key combination from sending repeated WM_HOTKEY messages.
    /// </summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    /// <summary>
    /// These ids go to RegisterHotKey and come back as wParam of WM_HOTKEY, which is how WndProc
    /// tells the two hotkeys apart.
    /// </summary>
    private const int ToggleHotkey = 1, ShowHotkey = 2;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifInfo = 0x10, NiifInfo = 0x1;
    private const uint NinBalloonHide = 0x403, NinBalloonTimeout = 0x404, NinBalloonUserClick = 0x405;
    /// <summary>
    /// Message the shell posts to the window for icon events, with the event code in lParam.
    /// </summary>
    private const uint IconMessage = 0x8000 + 1; // WM_APP + 1
    /// <summary>
    /// Every Shell_NotifyIconW call uses this id, so add, modify and delete all reach the same
    /// single icon, and WndProc checks wParam against it.
    /// </summary>
    private const uint IconId = 1;

    private readonly Window owner;
    private readonly nint window;
    private readonly Action toggle, show, accessibilityChanged;
    /// <summary>
    /// Kept in a field so Dispose can pass the same delegate instance that was added to
    /// RemoveWndProcHookCallback.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback hook;
    /// <summary>
    /// hotkeys is true only while both hotkeys are registered; iconShown is true from a successful
    /// add until the delete.
    /// </summary>
    private bool hotkeys, iconShown;

    public WindowsIntegration(Window owner, Action hotkeyToggle, Action hotkeyShow, Action accessibilityChanged)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(L10n.Text("Горячие клавиши и уведомления доступны только в Windows."));
        this.owner = owner;
        // Throws when the window has no native handle yet, so the owner must already be open when
        // this is constructed.
        window = owner.TryGetPlatformHandle()?.Handle ?? throw new InvalidOperationException("The window has no native handle yet.");
        toggle = hotkeyToggle;
        show = hotkeyShow;
        this.accessibilityChanged = accessibilityChanged;
        hook = WndProc;
        Win32Properties.AddWndProcHookCallback(owner, hook);
    }

    /// <summary>Registers both hotkeys or neither; false when another application holds one.</summary>
    public bool SetHotkeys(bool enabled)
    {
        // Repeating the current state returns true without any Win32 call.
        if (enabled == hotkeys) return true;
        if (!enabled)
        {
            // Both ids are released whatever each call returns, and the flag is cleared.
            UnregisterHotKey(window, ToggleHotkey);
            UnregisterHotKey(window, ShowHotkey);
            hotkeys = false;
            return true;
        }
        // If the first registration fails, nothing is held: the method returns false and hotkeys
        // stays false.
        if (!RegisterHotKey(window, ToggleHotkey, ModControl | ModAlt | ModNoRepeat, 'L')) return false;
        // When only the second fails, the first is released again, so the method never leaves just
        // one of the two registered.
        if (!RegisterHotKey(window, ShowHotkey, ModControl | ModAlt | ModNoRepeat, 'W'))
        {
            UnregisterHotKey(window, ToggleHotkey);
            return false;
        }
        hotkeys = true;
        return true;
    }

    /// <summary>
    /// Shows a balloon (a toast on Windows 10 and later) from a notification-area icon that is
    /// added for it and removed again once the balloon closes.
    /// </summary>
    public bool Notify(string title, string text)
    {
        // NifInfo makes the shell show the balloon fields, and NifMessage makes it post
        // IconMessage back to this window.
        var data = IconData(NifMessage | NifIcon | NifTip | NifInfo);
        data.InfoTitle = title;
        data.Info = text;
        data.InfoFlags = NiifInfo;
        // A balloon still on screen has its icon; the new text then replaces the old.
        bool shown = Shell_NotifyIconW(iconShown ? NimModify : NimAdd, ref data);
        // Or-assignment means a failed modify leaves iconShown true, so RemoveIcon still deletes
        // the icon that was added earlier.
        iconShown |= shown;
        return shown;
    }

    /// <summary>
    /// Static and callable without a window; returns false off Windows, when the query fails, or
    /// when the on flag is clear.
    /// </summary>
    public static bool IsHighContrast()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The structure's size has to be filled in before the call and is also passed as the size
        // argument.
        var contrast = new HighContrast { Size = (uint)Marshal.SizeOf<HighContrast>() };
        return SystemParametersInfoW(SpiGetHighContrast, contrast.Size, ref contrast, 0) && (contrast.Flags & HcfHighContrastOn) != 0;
    }

    public void Dispose()
    {
        SetHotkeys(false);
        RemoveIcon();
        Win32Properties.RemoveWndProcHookCallback(owner, hook);
    }

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_HOTKEY with any other id is left unhandled.
        if (msg == WmHotkey && (wParam == ToggleHotkey || wParam == ShowHotkey))
        {
            handled = true;
            (wParam == ToggleHotkey ? toggle : show)();
        }
        else if (msg == WmSysColorChange || (msg == WmSettingChange && wParam == SpiSetHighContrast))
            accessibilityChanged();
        else if (msg == IconMessage && wParam == IconId)
        {
            handled = true;
            // The icon was added without a version setting, so lParam carries the event code
            // itself.
            uint notice = (uint)lParam;
            // A click shows the window and then also removes the icon, since the click ends the
            // balloon.
            if (notice == NinBalloonUserClick) show();
            if (notice is NinBalloonHide or NinBalloonTimeout or NinBalloonUserClick) RemoveIcon();
        }
        // Settings messages leave handled false, so Avalonia still gives them its own processing;
        // the returned 0 matters only for handled messages.
        return 0;
    }

    private void RemoveIcon()
    {
        // No delete is sent unless an add succeeded.
        if (!iconShown) return;
        // Deleting needs only the window and the icon id, so no flags are set.
        var data = IconData(0);
        Shell_NotifyIconW(NimDelete, ref data);
        iconShown = false;
    }

    private NotifyIconData IconData(uint flags)
    {
        // The window's own small icon, or the standard application icon when it has none.
        nint icon = SendMessageW(window, 0x007F /* WM_GETICON */, 2 /* ICON_SMALL2 */, 0);
        // LoadIconW with a null instance loads a system icon chosen by its integer id.
        if (icon == 0) icon = LoadIconW(0, 32512 /* IDI_APPLICATION */);
        // The string fields are set to empty strings rather than left null, and Size lets the
        // shell know which layout of the structure it is reading.
        return new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = window, Id = IconId, Flags = flags,
            CallbackMessage = IconMessage, Icon = icon, Tip = ProductIdentity.Current.Name,
            Info = "", InfoTitle = ""
        };
    }

    /// <summary>
    /// Sequential layout so the fields line up with the native high-contrast structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HighContrast
    {
        public uint Size;
        public uint Flags;
        public nint DefaultScheme;
    }

    /// <summary>
    /// Unicode matches the W entry point, and the ByValTStr sizes are the native fixed
    /// character-array lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        /// <summary>
        /// Left at zero; the icon never has a version set.
        /// </summary>
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        /// <summary>
        /// Item and BalloonIcon are never set; they are present so the marshalled structure
        /// includes them.
        /// </summary>
        public Guid Item;
        public nint BalloonIcon;
    }

    /// <summary>
    /// The key is a virtual-key code; for letters it equals the uppercase character, which is why
    /// 'L' and 'W' are passed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfoW(uint action, uint size, ref HighContrast value, uint update);

    [DllImport("user32.dll")]
    private static extern nint SendMessageW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint LoadIconW(nint instance, nint name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
}
