using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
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

/// <summary>
/// One journal entry: what happened, where and what kind of failure, never a message.
/// </summary>
public sealed record DiagnosticEvent(
    DateTimeOffset At, DiagnosticCode Code, DiagnosticComponent? Component, DiagnosticError Error);

public sealed record DiagnosticContext(string Mode, string State, int ServerCount, bool AutoRecover, bool AutoUpdate);

public sealed record DiagnosticReport(
    string Version,
    string Platform,
    string Architecture,
    DateTimeOffset CreatedAt,
    DiagnosticContext Context,
    IReadOnlyList<DiagnosticEvent> Events);

/// <summary>
/// The technical events of the last 7 days, kept in the user's data folder. Only codes, components,
/// error kinds and times are stored, so no link, key, address or site can end up in a report.
/// </summary>
public sealed class DiagnosticJournal
{
    private static readonly TimeSpan Kept = TimeSpan.FromDays(7);
    // Reports name the enum members so that support can read them; the journal file keeps their
    // numbers, which is why the enums above must stay positional.
    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static DiagnosticJournal Current { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Dalneto"));

    private readonly string folder;
    private readonly string file;
    private readonly ConcurrentQueue<DiagnosticEvent> events = new();
    // Each signal asks the single writer to save the whole (small) journal; signals arriving while
    // one waits are merged into it.
    private readonly Channel<bool> changed = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    public DiagnosticJournal(string folder)
    {
        this.folder = folder;
        file = Path.Combine(folder, "diagnostics.json");
        try
        {
            if (File.Exists(file))
                foreach (var e in JsonSerializer.Deserialize<DiagnosticEvent[]>(File.ReadAllBytes(file)) ?? [])
                    if (e.At > DateTimeOffset.UtcNow - Kept) events.Enqueue(e);
        }
        // A damaged or unreadable journal starts afresh rather than stopping the application.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        _ = Task.Run(WriteAsync);
    }

    /// <summary>Notes an event; never blocks and never throws, so any code path may call it.</summary>
    public void Record(DiagnosticCode code, Exception? error = null, DiagnosticComponent? component = null)
    {
        events.Enqueue(new(DateTimeOffset.UtcNow, code, component, Classify(error)));
        changed.Writer.TryWrite(true);
    }

    public DiagnosticReport Create(DiagnosticContext context)
    {
        // The time is taken before the events, so an event recorded meanwhile counts as new for
        // the next automatic report rather than being lost to it.
        var now = DateTimeOffset.UtcNow;
        var version = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(DiagnosticJournal).Assembly)
            .GetName().Version?.ToString() ?? "";
        return new(version, RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(),
            now, context, events.Where(e => e.At > now - Kept).ToArray());
    }

    public void Clear()
    {
        events.Clear();
        changed.Writer.TryWrite(true);
    }

    public static string Preview(DiagnosticReport report)
    {
        var c = report.Context;
        var text = new StringBuilder(L10n.Format(
            "Версия: {0}\nСистема: {1} ({2})\nСоздан: {3:u}\nРежим: {4}, состояние: {5}, серверов: {6}, автовосстановление: {7}, автообновление подписки: {8}\n",
            report.Version, report.Platform, report.Architecture, report.CreatedAt, c.Mode, c.State,
            c.ServerCount, c.AutoRecover, c.AutoUpdate));
        foreach (var e in report.Events)
            text.Append('\n').Append($"{e.At:u}  {e.Code}  {e.Component}  {e.Error}".TrimEnd());
        return text.ToString();
    }

    /// <summary>A ZIP with the report as JSON and its readable preview.</summary>
    public static byte[] Export(DiagnosticReport report)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            using (var json = zip.CreateEntry("report.json").Open()) json.Write(Serialize(report));
            using var preview = new StreamWriter(zip.CreateEntry("report.txt").Open());
            preview.Write(Preview(report));
        }
        return buffer.ToArray();
    }

    internal static byte[] Serialize(DiagnosticReport report) => JsonSerializer.SerializeToUtf8Bytes(report, ReportJson);

    // Only the kind of an exception is kept: messages may name links, addresses or files.
    private static DiagnosticError Classify(Exception? error) => error switch
    {
        null => DiagnosticError.None,
        NetworkServiceException service => service.Failure.Kind,
        TimeoutException or OperationCanceledException { InnerException: TimeoutException } => DiagnosticError.Timeout,
        OperationCanceledException => DiagnosticError.Cancelled,
        UnauthorizedAccessException => DiagnosticError.AccessDenied,
        FileNotFoundException or DirectoryNotFoundException or PathTooLongException => DiagnosticError.Storage,
        HttpRequestException or SocketException or IOException => DiagnosticError.Network,
        ProfileException or JsonException => DiagnosticError.Configuration,
        _ => DiagnosticError.Unknown
    };

    private async Task WriteAsync()
    {
        await foreach (var signal in changed.Reader.ReadAllAsync())
        {
            try
            {
                while (events.TryPeek(out var oldest) && oldest.At <= DateTimeOffset.UtcNow - Kept)
                    events.TryDequeue(out _);
                Directory.CreateDirectory(folder);
                // Written aside and moved over, so a crash mid-write leaves the previous journal.
                await File.WriteAllBytesAsync(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(events.ToArray()));
                File.Move(file + ".tmp", file, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
