/*
 * Tests for the diagnostic journal, error classification, automatic report gating and the client
 * that links a device to support. Journal tests each use a fresh temporary folder, record events,
 * and check that reports keep codes and error kinds but never exception messages, both in the
 * preview text and in the exported zip. Saving to disk can lag behind the in-memory journal, so
 * Eventually polls a newly built journal over the same folder. Client tests talk to a stub HTTP
 * server whose address and file root come from environment variables; writing files under that
 * root sets what the server answers.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using Dalneto.Core;
using Xunit;

namespace Dalneto.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// One context is reused by every Create call; the assertions only look at the report's events.
    /// </summary>
    static readonly DiagnosticContext Context = new("Proxy", "Connected", 3, true, false);
    /// <summary>
    /// The null-forgiving operator means these tests assume both variables are set before the run.
    /// </summary>
    static readonly string Url = Environment.GetEnvironmentVariable("DALNETO_STUB_URL")!;
    /// <summary>
    /// Files written under this folder decide the stub server's answers, for example the accepted
    /// enrollment code and the device subscription.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("DALNETO_STUB_ROOT")!;

    /// <summary>
    /// Each call makes a new, uniquely named folder, so journals from different tests never read
    /// each other's files.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("dalneto-journal-").FullName;

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about five seconds), then asserts once more, so a
    /// condition that never holds fails the test instead of passing silently.
    /// </summary>
    static void Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void RecordsPreviewsExportsAndClearsWithoutMessages()
    {
        var folder = Folder();
        var journal = new DiagnosticJournal(folder);
        journal.Record(DiagnosticCode.Connected);
        // The exception messages hold the word "secret", so the DoesNotContain checks below prove
        // that messages are dropped and only the kind of error is kept.
        journal.Record(DiagnosticCode.SubscriptionFailed, new HttpRequestException("https://secret.example/sub?key=abc"), null);
        journal.Record(DiagnosticCode.ReportFailed, new FileNotFoundException("/home/user/secret.example.zip"), DiagnosticComponent.UserInterface);

        var report = journal.Create(Context);
        // The kinds follow the exceptions in recording order: None for the bare record, Network
        // for HttpRequestException and Storage for FileNotFoundException.
        Assert.Equal([DiagnosticError.None, DiagnosticError.Network, DiagnosticError.Storage], report.Events.Select(e => e.Error));
        var preview = DiagnosticJournal.Preview(report);
        Assert.Contains("SubscriptionFailed", preview);
        Assert.DoesNotContain("secret", preview);

        // Export returns zip bytes, which are read back from memory; the archive must hold
        // report.json and report.txt.
        using var zip = new ZipArchive(new MemoryStream(DiagnosticJournal.Export(report)));
        var json = new StreamReader(zip.GetEntry("report.json")!.Open()).ReadToEnd();
        // The array property is named "events" in lower case.
        Assert.Equal(3, JsonDocument.Parse(json).RootElement.GetProperty("events").GetArrayLength());
        Assert.Contains("\"ReportFailed\"", json);
        Assert.DoesNotContain("secret", json);
        // report.txt must equal the preview exactly, so the exported text and the preview come out
        // the same.
        Assert.Equal(preview, new StreamReader(zip.GetEntry("report.txt")!.Open()).ReadToEnd());

        // The events reach the disk, and so does clearing them.
        Eventually(() => new DiagnosticJournal(folder).Create(Context).Events.Count == 3);
        // Clear empties the in-memory journal at once, which the next line checks; the disk copy
        // is checked by polling because it can lag.
        journal.Clear();
        Assert.Empty(journal.Create(Context).Events);
        Eventually(() => new DiagnosticJournal(folder).Create(Context).Events.Count == 0);
    }

    [Fact]
    public void ForgetsEventsOlderThanAWeek()
    {
        var folder = Folder();
        var now = DateTimeOffset.UtcNow;
        // Writes the journal file directly, skipping Record, so events with chosen ages can be
        // loaded by a new journal on this folder.
        File.WriteAllBytes(Path.Combine(folder, "diagnostics.json"), JsonSerializer.SerializeToUtf8Bytes(new DiagnosticEvent[]
        {
            new(now.AddDays(-8), DiagnosticCode.Crash, null, DiagnosticError.Unknown),
            new(now.AddDays(-6), DiagnosticCode.Started, DiagnosticComponent.Startup, DiagnosticError.None)
        }));
        // Only the six-day-old event survives: the crash is eight days old, older than the
        // one-week window, so it is dropped on load.
        Assert.Equal(DiagnosticCode.Started, Assert.Single(new DiagnosticJournal(folder).Create(Context).Events).Code);
    }

    /// <summary>
    /// Each row pairs an exception with the one kind the journal keeps. A TaskCanceledException
    /// wrapping a TimeoutException must give Timeout, while a bare OperationCanceledException gives
    /// Cancelled. A NetworkServiceException must give the kind it carries, here AccessDenied, and
    /// an unrecognised exception gives Unknown.
    /// </summary>
    public static TheoryData<Exception, DiagnosticError> Errors => new()
    {
        { new TaskCanceledException("t", new TimeoutException()), DiagnosticError.Timeout },
        { new OperationCanceledException(), DiagnosticError.Cancelled },
        { new SocketException(), DiagnosticError.Network },
        { new UnauthorizedAccessException(), DiagnosticError.AccessDenied },
        { new ProfileException("x"), DiagnosticError.Configuration },
        { new NetworkServiceException("x", new(DiagnosticError.AccessDenied, 5)), DiagnosticError.AccessDenied },
        { new InvalidOperationException(), DiagnosticError.Unknown }
    };

    [Theory, MemberData(nameof(Errors))]
    public void KeepsOnlyTheKindOfAnError(Exception error, DiagnosticError kind)
    {
        // A fresh folder ensures the journal holds only the event recorded next, so Assert.Single
        // applies.
        var journal = new DiagnosticJournal(Folder());
        journal.Record(DiagnosticCode.Crash, error);
        Assert.Equal(kind, Assert.Single(journal.Create(Context).Events).Error);
    }

    /// <summary>
    /// Only the first row pends: consent names the same endpoint "r" and nothing was attempted or
    /// delivered. Each other row changes one condition from it.
    /// </summary>
    [Theory]
    [InlineData("r", "r", null, null, 0, true)]        // consent, nothing sent yet
    [InlineData("old", "r", null, null, 0, false)]     // consent for another endpoint
    [InlineData("r", "r", 30, null, 0, false)]         // attempted within the hour
    [InlineData("r", "r", 61, 5, 0, false)]            // nothing since the delivery
    [InlineData("r", "r", 61, 5, 1, false)]            // only the delivery's own note since
    public void PendsAReportOnlyWhenAllowed(string? consent, string? endpoint, int? attemptedAgo, int? deliveredAgo,
        int sentNotes, bool pending)
    {
        var now = DateTimeOffset.UtcNow;
        // Every report holds one ConnectionFailed event ten minutes old. The optional ReportSent
        // note is one minute old, so it falls after a delivery five minutes ago.
        var events = new List<DiagnosticEvent> { new(now.AddMinutes(-10), DiagnosticCode.ConnectionFailed, null, DiagnosticError.Network) };
        if (sentNotes > 0) events.Add(new(now.AddMinutes(-1), DiagnosticCode.ReportSent, null, DiagnosticError.None));
        var report = new DiagnosticReport("1", "os", "X64", now, Context, events);
        // Consent, when given, was granted a day ago; minute offsets become absolute times before
        // now, and a null offset stays null.
        var result = AutomaticReports.Pending(report, consent is null ? null : new(consent, now.AddDays(-1)), endpoint,
            deliveredAgo is { } d ? now.AddMinutes(-d) : null, attemptedAgo is { } a ? now.AddMinutes(-a) : null, now);
        // Pending returns the very report when one is due and null otherwise.
        Assert.Equal(pending ? report : null, result);
    }

    [Fact]
    public async Task LinksSupportSendsAReportAndReadsTheDeviceSubscription()
    {
        // The stub accepts only the code in enroll-code and hands out the address in
        // device-subscription as the device's subscription.
        File.WriteAllText(Path.Combine(Root, "enroll-code"), "7Q4-K9P");
        File.WriteAllText(Path.Combine(Root, "device-subscription"), $"{Url}/sub");
        var report = new DiagnosticJournal(Folder()).Create(Context);
        using var client = new ControlClient();

        var enrollment = await client.EnrollAsync(Url, "7Q4-K9P", CancellationToken.None);
        var access = await client.CheckAccessAsync(Url, enrollment.AccessToken, CancellationToken.None);
        // The token from enrollment must identify the same device when access is checked.
        Assert.Equal(enrollment.DeviceId, access.DeviceId);
        Assert.Equal($"{Url}/sub", access.SubscriptionUrl);
        // The URL here ends with a slash and the call must still succeed; the returned reference
        // is the name of the file the stub stored under reports.
        var reference = await client.SendReportAsync(Url + "/", enrollment.AccessToken, report, CancellationToken.None);
        // Reading the stored body back with the web serializer defaults and getting the same
        // CreatedAt shows that the stored file is this report.
        Assert.Equal(report.CreatedAt, JsonSerializer.Deserialize<DiagnosticReport>(
            File.ReadAllBytes(Path.Combine(Root, "reports", reference)), JsonSerializerOptions.Web)!.CreatedAt);

        using var automatic = new AutomaticReportClient();
        // The automatic client sends without a token, so success is measured as one more file in
        // the reports folder than before the call.
        var before = Directory.GetFiles(Path.Combine(Root, "reports")).Length;
        await automatic.SendAsync($"{Url}/reports", report, CancellationToken.None);
        Assert.Equal(before + 1, Directory.GetFiles(Path.Combine(Root, "reports")).Length);
    }

    [Fact]
    public async Task RefusesAWrongCodeAndAnUnlinkedDevice()
    {
        File.WriteAllText(Path.Combine(Root, "enroll-code"), "7Q4-K9P");
        using var client = new ControlClient();
        // Only 7Q4-K9P is accepted, so any other code must raise a ProfileException with the
        // localised refusal text.
        var wrong = await Assert.ThrowsAsync<ProfileException>(() => client.EnrollAsync(Url, "000-000", CancellationToken.None));
        Assert.Contains("Код не подошёл", wrong.Message);
        // "forgotten" is a token the stub never issued, so the access check must fail with a
        // message asking to link the device again.
        var unlinked = await Assert.ThrowsAsync<ProfileException>(() => client.CheckAccessAsync(Url, "forgotten", CancellationToken.None));
        Assert.Contains("заново", unlinked.Message);
    }

    [Theory]
    [InlineData("redirect", typeof(HttpRequestException))]
    [InlineData("malformed", typeof(ProfileException))]
    [InlineData("oversized", typeof(HttpRequestException))]
    public async Task DistrustsOddAnswers(string name, Type failure)
    {
        // Each case gets its own path prefix on the stub, with the access answer stored at
        // name/api/access.
        var api = Directory.CreateDirectory(Path.Combine(Root, name, "api")).FullName;
        // The redirect points at this file, a plausible answer with a subscription on another
        // host. The redirect case expects an HttpRequestException instead, so the client must not
        // follow the redirect.
        File.WriteAllText(Path.Combine(Root, "answer"), """{"deviceId":"d","subscriptionUrl":"https://elsewhere.example/"}""");
        // The malformed answer lacks subscriptionUrl and must fail as a ProfileException. The
        // oversized one pads it to 100,000 characters and must fail as an HttpRequestException
        // rather than being parsed.
        File.WriteAllText(Path.Combine(api, "access"), name switch
        {
            "malformed" => """{"deviceId":"d"}""",
            "oversized" => $$"""{"deviceId":"d","subscriptionUrl":"{{new string('a', 100_000)}}"}""",
            _ => ""
        });
        // The headers sidecar makes the stub answer 302 with a Location header naming the answer
        // file.
        if (name == "redirect")
            File.WriteAllText(Path.Combine(api, "access.headers.json"), $$$"""{"status":302,"headers":{"Location":"{{{Url}}}/answer"}}""");
        using var client = new ControlClient();
        await Assert.ThrowsAsync(failure, () => client.CheckAccessAsync($"{Url}/{name}", "t", CancellationToken.None));
    }

    [Theory]
    [InlineData("https://support.example:8443/base", true)]
    [InlineData("http://support.example", false)]
    public void AcceptsOnlyPlainHttpsSupportAddresses(string address, bool valid)
    {
        // A valid https address, even with a port and path, is returned unchanged; a plain http
        // address throws a ProfileException.
        if (valid) Assert.Equal(address, ControlClient.ValidateEndpoint(address).OriginalString);
        else Assert.Throws<ProfileException>(() => ControlClient.ValidateEndpoint(address));
    }
}
