namespace Dalneto.Desktop.Services;

/// <summary>
/// The kill switch: Enable and Disable change the system's rules and ReadState reads them back.
/// All three are synchronous; the window runs them on the thread pool.
/// </summary>
public interface IGuardController
{
    void Enable();
    void Disable();
    GuardState ReadState();

    /// <summary>
    /// Waits for a change in progress before the application restarts. The protection itself is
    /// left as it is, because it is meant to outlast the application.
    /// </summary>
    Task StopAsync();
}
