using System.Net;
using System.Net.Sockets;

namespace Dalneto.Core;

/// <summary>The result of a captive-portal check; SignIn is the page a portal redirected to.</summary>
public sealed record PortalCheck(PortalStatus Status, Uri? SignIn);

/// <summary>
/// Network checks over a client the caller chooses: the system's own route or the engine's proxy.
/// </summary>
public static class NetworkInspection
{
    // Each name has address records of one family only, so the answer shows the route of that family.
    private static readonly Uri EchoIPv4 = new("https://ipv4.icanhazip.com/");
    private static readonly Uri EchoIPv6 = new("https://ipv6.icanhazip.com/");
    // Plain HTTP on purpose: a portal can only intercept an unencrypted request.
    private static readonly Uri PortalProbe = new("http://connectivitycheck.gstatic.com/generate_204");

    /// <summary>
    /// The public address an IP echo service sees, only when it parses and has the asked family;
    /// null when there is no such answer.
    /// </summary>
    public static async Task<string?> PublicAddressAsync(HttpClient client, bool ipv6, CancellationToken ct)
    {
        try
        {
            using var response = await client.GetAsync(ipv6 ? EchoIPv6 : EchoIPv4, ct);
            if (!response.IsSuccessStatusCode) return null;
            var text = (await response.Content.ReadAsStringAsync(ct)).Trim();
            var family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            return IPAddress.TryParse(text, out var address) && address.AddressFamily == family ? address.ToString() : null;
        }
        catch (Exception error) when (NoAnswer(error, ct))
        {
            return null;
        }
    }

    /// <summary>
    /// 204 means the internet is reached; a redirect or any other page means a portal wants a
    /// sign-in; no answer leaves the state unknown.
    /// </summary>
    public static async Task<PortalCheck> CheckPortalAsync(HttpClient client, CancellationToken ct)
    {
        try
        {
            using var response = await client.GetAsync(PortalProbe, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == HttpStatusCode.NoContent) return new(PortalStatus.Internet, null);
            var signIn = response.Headers.Location is { } location
                ? new Uri(response.RequestMessage?.RequestUri ?? PortalProbe, location) : null;
            // The page is offered to the browser, so only web addresses are kept.
            return new(PortalStatus.SignInRequired, signIn?.Scheme is "http" or "https" ? signIn : null);
        }
        catch (Exception error) when (NoAnswer(error, ct))
        {
            return new(PortalStatus.Unknown, null);
        }
    }

    // The client's own timeout is no answer; the caller's cancellation is passed on.
    private static bool NoAnswer(Exception error, CancellationToken ct)
        => error is HttpRequestException || error is TaskCanceledException && !ct.IsCancellationRequested;
}
