namespace Dalneto.Core;

/// <summary>
/// The user's consent to automatic reports, given for one report endpoint.
/// </summary>
public sealed record ReportConsent(string Endpoint, DateTimeOffset GrantedAt);
