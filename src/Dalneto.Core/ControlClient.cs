using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dalneto.Core;

public sealed record ControlEnrollment(string AccessToken, string DeviceId);

public sealed record ControlAccess(string DeviceId, string SubscriptionUrl);

/// <summary>
/// The support service: link this device with a one-time code, send a report, read the device's
/// subscription address. Paths are relative to the address the user enters.
/// </summary>
public sealed class ControlClient : IDisposable
{
    private readonly ServiceHttp http = new();

    /// <summary>Accepts only an absolute HTTPS address without user info, query or fragment.</summary>
    public static Uri ValidateEndpoint(string address)
    {
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ProfileException(L10n.Text("Адрес поддержки должен быть HTTPS-ссылкой без имени пользователя, пароля и параметров."));
        return uri;
    }

    public async Task<ControlEnrollment> EnrollAsync(string endpoint, string code, CancellationToken ct)
    {
        var body = await http.SendAsync(HttpMethod.Post, Api(endpoint, "enroll"), null,
            JsonSerializer.SerializeToUtf8Bytes(new { code }),
            L10n.Text("Код не подошёл. Запросите в поддержке новый код."), ct);
        var fields = Fields(body, "accessToken", "deviceId");
        return new(fields[0], fields[1]);
    }

    public async Task<ControlAccess> CheckAccessAsync(string endpoint, string token, CancellationToken ct)
    {
        var fields = Fields(await http.SendAsync(HttpMethod.Get, Api(endpoint, "access"), token, null, Unlinked, ct),
            "deviceId", "subscriptionUrl");
        return new(fields[0], fields[1]);
    }

    /// <summary>Returns the reference of the support request, at least 8 characters long.</summary>
    public async Task<string> SendReportAsync(string endpoint, string token, DiagnosticReport report, CancellationToken ct)
    {
        var reference = Fields(await http.SendAsync(HttpMethod.Post, Api(endpoint, "reports"), token,
            DiagnosticJournal.Serialize(report), Unlinked, ct), "reference")[0];
        return reference.Length >= 8 ? reference : throw Malformed();
    }

    public void Dispose() => http.Dispose();

    private static string Unlinked => L10n.Text("Поддержка больше не узнаёт это устройство. Подключите его заново с новым кодом.");

    private static Uri Api(string endpoint, string name) =>
        new(ValidateEndpoint(endpoint).AbsoluteUri.TrimEnd('/') + "/api/" + name);

    private static ProfileException Malformed() =>
        new(L10n.Text("Служба поддержки ответила непонятно. Попробуйте позже."));

    // Every named field must be a non-empty string; anything else is a malformed answer.
    private static string[] Fields(byte[] body, params string[] names)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return names.Select(n => document.RootElement.GetProperty(n).GetString() is { Length: > 0 } value
                ? value
                : throw Malformed()).ToArray();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw Malformed();
        }
    }
}

/// <summary>
/// The HTTP side of the support and report clients: no redirects followed, bounded time and
/// answer size, an optional bearer token and JSON body.
/// </summary>
internal sealed class ServiceHttp : IDisposable
{
    private readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = 64 * 1024
    };

    /// <summary>
    /// Returns the answer's body. A 401 or 403 becomes a ProfileException with <paramref name="refusal"/>,
    /// when given; any other status outside 2xx, a redirect included, is an HttpRequestException.
    /// </summary>
    public async Task<byte[]> SendAsync(HttpMethod method, Uri uri, string? token, byte[]? json, string? refusal,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, uri);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            request.Content = new ByteArrayContent(json) { Headers = { ContentType = new("application/json") } };
        using var response = await client.SendAsync(request, ct);
        if (refusal is not null && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ProfileException(refusal);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public void Dispose() => client.Dispose();
}
