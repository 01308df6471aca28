namespace Dalneto.Core;

/// <summary>
/// The user's consent to automatic reports, given for one report endpoint.
/// </summary>
public sealed record ReportConsent(string Endpoint, DateTimeOffset GrantedAt);

public static class AutomaticReports
{
    /// <summary>
    /// The report to send now, or null: only with consent for exactly this endpoint, at most once
    /// an hour counted from the last attempt, and only when something happened since the last
    /// delivery.
    /// </summary>
    public static DiagnosticReport? Pending(DiagnosticReport report, ReportConsent? consent, string? endpoint,
        DateTimeOffset? deliveredAt, DateTimeOffset? attemptedAt, DateTimeOffset now)
    {
        if (endpoint is null || consent?.Endpoint != endpoint) return null;
        if (now - attemptedAt < TimeSpan.FromHours(1)) return null;
        // The note of the last delivery itself is not news, or every delivery would cause the next.
        return report.Events.Any(e => e.At > deliveredAt.GetValueOrDefault() && e.Code != DiagnosticCode.ReportSent)
            ? report
            : null;
    }
}

/// <summary>
/// Posts automatic reports to the publisher's report address.
/// </summary>
public sealed class AutomaticReportClient : IDisposable
{
    private readonly ServiceHttp http = new();

    public async Task SendAsync(string endpoint, DiagnosticReport report, CancellationToken ct) =>
        await http.SendAsync(HttpMethod.Post, ControlClient.ValidateEndpoint(endpoint), null,
            DiagnosticJournal.Serialize(report), null, ct);

    public void Dispose() => http.Dispose();
}
