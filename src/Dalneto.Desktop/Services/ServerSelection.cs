using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>One server's check: Milliseconds is the health check's latency, null without an answer.</summary>
public sealed record ServerMeasurement(ServerProfile Profile, bool Available, int? Milliseconds);

/// <summary>Measures servers, each with its own probe engine, a few at a time.</summary>
public sealed class ServerSelection(Func<IVpnEngine> probeFactory)
{
    private const int AtOnce = 4;
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Measures each distinct server once, groups flattened into their members. Progress runs on
    /// the caller's synchronization context with the count done and the total.
    /// </summary>
    public async Task<IReadOnlyList<ServerMeasurement>> MeasureAsync(IReadOnlyList<ServerProfile> servers,
        CancellationToken ct, Action<int, int>? progress = null)
    {
        var leaves = servers.SelectMany(p => p.Leaves()).DistinctBy(p => p.Id).ToArray();
        var gate = new SemaphoreSlim(AtOnce);
        var checks = leaves.Select(p => MeasureOneAsync(p, gate, ct)).ToArray();
        // Awaited here, so each report resumes on the caller's context.
        var pending = checks.ToList();
        for (var done = 1; pending.Count > 0; done++)
        {
            pending.Remove(await Task.WhenAny(pending));
            progress?.Invoke(done, checks.Length);
        }
        // Every probe has stopped by now; a cancellation surfaces here.
        return await Task.WhenAll(checks);
    }

    private async Task<ServerMeasurement> MeasureOneAsync(ServerProfile profile, SemaphoreSlim gate, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await using var probe = probeFactory();
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bound.CancelAfter(Bound);
            try
            {
                await probe.ConnectAsync(profile, false, false, bound.Token);
                return new ServerMeasurement(profile, true, probe.LatencyMs);
            }
            catch (Exception error) when (error is ProfileException || error is OperationCanceledException && !ct.IsCancellationRequested)
            {
                return new ServerMeasurement(profile, false, null);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>
/// Keeps recent measurements and picks a server with hysteresis: the current one stays unless it
/// failed or another is clearly faster, and never changes for speed soon after the last choice.
/// </summary>
public sealed class ServerStability
{
    private const int Kept = 5;
    // A missed answer counts as this many milliseconds, so a flaky server ranks behind a slow one.
    private const double Missed = 5000;
    // Clearly faster: by a quarter of the current time and by at least this much.
    private const double MinimumGain = 40;
    private static readonly TimeSpan Hold = TimeSpan.FromMinutes(10);
    private readonly Dictionary<string, List<int?>> history = new(StringComparer.Ordinal);

    public void Record(IReadOnlyList<ServerMeasurement> results)
    {
        foreach (var result in results)
        {
            if (!history.TryGetValue(result.Profile.Id, out var recent)) history[result.Profile.Id] = recent = [];
            recent.Add(result.Available ? result.Milliseconds : null);
            if (recent.Count > Kept) recent.RemoveAt(0);
        }
    }

    public void Clear() => history.Clear();

    /// <summary>
    /// Records the results and returns the server to use, null when none answered.
    /// </summary>
    /// <param name="currentSince">When the current server was chosen; null when unknown.</param>
    /// <param name="now">The time to judge by; null means now.</param>
    public ServerProfile? Choose(IReadOnlyList<ServerMeasurement> results, string? currentId,
        DateTimeOffset? currentSince, DateTimeOffset? now)
    {
        Record(results);
        var answered = results.Where(r => r.Available).OrderBy(r => Score(r.Profile.Id)).ToArray();
        if (answered.Length == 0) return null;
        var best = answered[0].Profile;
        // A current server that failed this time, or none at all, gives way at once.
        if (answered.FirstOrDefault(r => r.Profile.Id == currentId)?.Profile is not { } current) return best;
        if (currentSince is { } since && (now ?? DateTimeOffset.UtcNow) - since < Hold) return current;
        double currentScore = Score(current.Id), bestScore = Score(best.Id);
        return bestScore <= currentScore * 0.75 && currentScore - bestScore >= MinimumGain ? best : current;
    }

    private double Score(string id) => history[id].Average(ms => ms ?? Missed);
}
