/*
 * Defines the messages exchanged with the network service: a request holding a command and
 * optional tunnel options, a reply with status, process details and an optional structured
 * failure, and an exception that carries that failure. Validate checks each tunnel field before
 * asking the policy to validate itself.
 */
namespace Dalneto.Core;

public sealed record TunnelOptions(
    int SocksPort,
    string Password,
    int ApiPort,
    string Secret,
    string[] Peers,
    bool Provider,
    bool ProviderDns,
    bool BypassLan,
    NetworkPolicy Policy)
{
    public void Validate()
    {
        // Ports must lie in 1024–65535 and differ. Password and secret must be exactly 48 hex
        // digits. There may be at most 32 peers, each a parseable IP address. Every failure throws
        // the same message.
        if (SocksPort is < 1024 or > 65535 ||
            ApiPort is < 1024 or > 65535 ||
            SocksPort == ApiPort ||
            Password is null || Password.Length != 48 || !Password.All(Uri.IsHexDigit) ||
            Secret is null || Secret.Length != 48 || !Secret.All(Uri.IsHexDigit) ||
            Peers is null || Peers.Length > 32 || Peers.Any(p => !System.Net.IPAddress.TryParse(p, out _)) ||
            Policy is null)
            throw new System.IO.InvalidDataException("Invalid tunnel parameters.");
        // This runs only after the null check above, so Policy is non-null here.
        Policy.Validate();
    }
}

public sealed record NetworkServiceRequest(string Command, TunnelOptions? Tunnel = null);

public sealed record NetworkServiceFailure(
    DiagnosticError Kind,
    int HResult,
    int? Win32Code = null,
    int? ExitCode = null);

public sealed class NetworkServiceException(string message, NetworkServiceFailure failure)
    : IOException(message)
{
    public NetworkServiceFailure Failure { get; } = failure;
}

public sealed record NetworkServiceReply(
    bool Success,
    string? Error = null,
    int ProcessId = 0,
    bool Ready = false,
    string? Guard = null,
    string? Version = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    NetworkServiceFailure? Failure = null);
