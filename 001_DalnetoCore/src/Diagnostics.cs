using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Dalneto.Core;

/// <summary>
/// Members take implicit values by position, so inserting or reordering changes the number behind
/// each existing name.
/// </summary>
public enum DiagnosticCode
{
    Started, Shutdown, ConnectRequested, Connected, ConnectionFailed, Cancelled, Disconnected,
    CoreExited, CoreRejected, SubscriptionRequested, SubscriptionUpdated, SubscriptionFailed,
    SubscriptionRestored, ImportFailed, StoreFailed, PowerSuspend, PowerResume, RecoveryAttempt,
    RecoverySucceeded, RecoveryFailed, NetworkChanged, ReportExported, ReportSent, ReportFailed,
    UpdateRejected, Crash, HealthCheckFailed, HealthCheckRecovered, HealthChecksExhausted,
    NetworkServiceLost, StartupRegistered, StartupRegistrationFailed, UiReady, LaunchFailed,
    UpdateCheckStarted, UpdateCheckSucceeded, UpdateCheckFailed, UpdatePreparationStarted,
    UpdatePrepared, UpdatePreparationFailed, UpdateInstallStarted, UpdateInstallFailed,
    UpdateInstalled, StartupDisabled, ProxyRecoveryFailed, LaunchRequested, DuplicateInstance,
    ConnectivityProbeFailed, DisconnectRequested
}

/// <summary>
/// The same positional numbering applies to these enums, so add new members at the end.
/// </summary>
public enum DiagnosticLaunch { Unknown, Manual, Startup, Updated, Import, Elevated }
public enum DiagnosticError
{
    None, Cancelled, Timeout, Network, AccessDenied, Storage, Configuration, Unknown
}
public enum DiagnosticComponent
{
    Application, Startup, UserInterface, Engine, Tunnel, NetworkService, Connectivity, Updater
}
