using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Sleep (false) and wake (true) from Windows through a power callback, which needs no message
/// window. The callback runs on a system thread; Windows may report a wake twice (automatic and
/// user resume), which the window ignores.
/// </summary>
public sealed class PowerNotifications : IDisposable
{
    private const uint DeviceNotifyCallback = 2;
    private const uint PbtApmSuspend = 0x4, PbtApmResumeSuspend = 0x7, PbtApmResumeAutomatic = 0x12;

    private readonly Action<bool> changed;
    // Kept in a field: the native side holds a pointer to this delegate until unregistered.
    private readonly NotifyCallback callback;
    private nint registration;

    public PowerNotifications(Action<bool> changed)
    {
        this.changed = changed;
        callback = OnPowerEvent;
        if (OperatingSystem.IsWindows()) Register();
    }

    /// <summary>False off Windows or when Windows refused the registration.</summary>
    public bool Registered => registration != 0;

    [SupportedOSPlatform("windows")]
    private void Register()
    {
        var parameters = new SubscribeParameters { Callback = Marshal.GetFunctionPointerForDelegate(callback) };
        if (PowerRegisterSuspendResumeNotification(DeviceNotifyCallback, ref parameters, out var handle) == 0)
            registration = handle;
    }

    private uint OnPowerEvent(nint context, uint type, nint setting)
    {
        if (type == PbtApmSuspend) changed(false);
        else if (type is PbtApmResumeSuspend or PbtApmResumeAutomatic) changed(true);
        return 0;
    }

    public void Dispose()
    {
        if (registration == 0 || !OperatingSystem.IsWindows()) return;
        PowerUnregisterSuspendResumeNotification(registration);
        registration = 0;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint NotifyCallback(nint context, uint type, nint setting);

    [StructLayout(LayoutKind.Sequential)]
    private struct SubscribeParameters
    {
        public nint Callback;
        public nint Context;
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref SubscribeParameters recipient, out nint registration);

    [DllImport("powrprof.dll")]
    private static extern uint PowerUnregisterSuspendResumeNotification(nint registration);
}
