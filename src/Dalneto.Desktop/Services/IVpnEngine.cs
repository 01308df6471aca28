using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>A state change of the engine with its message for the user.</summary>
public sealed record ConnectionUpdate(ConnectionState State, string Message);

/// <summary>Byte totals of one connection; Session changes with each connection.</summary>
public sealed record TrafficSnapshot(string Session, long Uploaded, long Downloaded, DateTimeOffset At);

/// <summary>
/// Runs one connection at a time. Changed may be raised on any thread; failures are reported as
/// ProfileException, cancellation as OperationCanceledException.
/// </summary>
public interface IVpnEngine : IAsyncDisposable
{
    event Action<ConnectionUpdate>? Changed;
    ConnectionState State { get; }
    /// <summary>The time of the health check's first answer.</summary>
    int LatencyMs { get; }
    /// <summary>The user's routing and DNS choices for the next connect.</summary>
    void Configure(NetworkPolicy policy);
    /// <param name="systemProxy">The system-proxy switch (true in proxy mode): open the
    /// loopback HTTP inbound and point the system proxy at it until disconnect.</param>
    Task ConnectAsync(ServerProfile profile, bool fullTun, bool bypassLan, CancellationToken ct,
        bool systemProxy = false);
    Task DisconnectAsync();
    /// <summary>Null when the totals are unavailable.</summary>
    Task<TrafficSnapshot?> ReadTrafficAsync(CancellationToken ct);
    /// <summary>The public address seen through the connection; null when not connected or no answer.</summary>
    Task<string?> QueryPublicAddressAsync(bool ipv6, CancellationToken ct);
}
