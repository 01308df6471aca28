namespace Dalneto.Desktop.Services;

/// <summary>An update unpacked into its workspace beside the installation, ready for the helper.</summary>
public sealed record PreparedUpdate(string Workspace, string InstallRoot, string Version);

/// <summary>
/// The helper's orders in the workspace's plan.json: which installation to replace with which
/// version, and the process (id and start time in UTC ticks) to wait for.
/// </summary>
public sealed record UpdatePlan(string Root, string Version, int OwnerPid, long OwnerStarted, string Nonce, string AppId);
