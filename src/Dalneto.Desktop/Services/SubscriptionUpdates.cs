using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Refreshing the active subscription: installing a download, counting failures, deciding when
/// the next refresh is due, and the remaining time and traffic texts.
/// </summary>
public static class SubscriptionUpdates
{
    /// <summary>Hours, in the order of the window's interval list; 0 is off.</summary>
    public static int[] Intervals { get; } = [0, 24, 12, 6, 3, 1];

    static readonly TimeSpan ManualPause = TimeSpan.FromSeconds(10);
    static readonly TimeSpan ConnectedPause = TimeSpan.FromHours(1);
    static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(1);
    static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    public static SubscriptionSnapshot Snapshot(SavedState state) => new()
    {
        SubscriptionUrl = state.SubscriptionUrl, SubscriptionLabel = state.SubscriptionLabel,
        ProviderName = state.ProviderName, ProviderSupportUrl = state.ProviderSupportUrl,
        Servers = state.Servers, SelectedId = state.SelectedId, FavoriteIds = state.FavoriteIds,
        UpdatedAt = state.UpdatedAt, ExpiresAt = state.ExpiresAt,
        UsedBytes = state.UsedBytes, TotalBytes = state.TotalBytes
    };

    /// <summary>The reverse of Snapshot: the snapshot's content becomes the active subscription's.</summary>
    internal static SavedState Install(SavedState state, SubscriptionSnapshot snapshot) => state with
    {
        SubscriptionUrl = snapshot.SubscriptionUrl, SubscriptionLabel = snapshot.SubscriptionLabel,
        ProviderName = snapshot.ProviderName, ProviderSupportUrl = snapshot.ProviderSupportUrl,
        Servers = snapshot.Servers, SelectedId = snapshot.SelectedId, FavoriteIds = snapshot.FavoriteIds,
        UpdatedAt = snapshot.UpdatedAt, ExpiresAt = snapshot.ExpiresAt,
        UsedBytes = snapshot.UsedBytes, TotalBytes = snapshot.TotalBytes
    };

    /// <summary>
    /// Brings back an earlier version's list. The address and the user's label stay: they name the
    /// subscription, not a version of it. The current version goes into the history.
    /// </summary>
    internal static SavedState Revert(SavedState state, SubscriptionSnapshot version, IReadOnlyList<SubscriptionSnapshot> history)
        => Install(state, version with { SubscriptionUrl = state.SubscriptionUrl, SubscriptionLabel = state.SubscriptionLabel })
            with { SubscriptionHistory = history, SubscriptionUpdateHours = 0 };

    public static SavedState Apply(SavedState state, SubscriptionDownload download)
    {
        var servers = download.Import.Servers.ToList();
        var ids = servers.Select(s => s.Id).ToHashSet();
        var previous = Snapshot(state);
        // An unchanged list is no new version: history and the restore point stay as they are.
        bool changed = state.Servers.Count > 0 && !SameContent(state.Servers, servers);
        return state with
        {
            Servers = servers,
            SelectedId = state.SelectedId is { } id && ids.Contains(id) ? id : servers.FirstOrDefault()?.Id,
            FavoriteIds = state.FavoriteIds.Where(ids.Contains).ToList(),
            UpdatedAt = download.FetchedAt,
            ExpiresAt = download.ExpiresAt,
            UsedBytes = download.UsedBytes,
            TotalBytes = download.TotalBytes,
            // A mirror that sends no provider headers does not erase what the provider told before.
            ProviderName = download.ProviderName ?? state.ProviderName,
            ProviderSupportUrl = download.SupportUrl ?? state.ProviderSupportUrl,
            PreviousSubscription = changed ? previous : state.PreviousSubscription,
            SubscriptionHistory = changed ? SubscriptionLibrary.PushHistory(state) : state.SubscriptionHistory,
            PendingMigrationUrl = download.SuggestedUrl is { } suggested && suggested != state.SubscriptionUrl
                ? suggested : state.PendingMigrationUrl,
            SubscriptionRefreshFailures = 0,
            SubscriptionRetryAt = null
        };
    }

    /// <summary>
    /// The server's retry time when it gave one, else a back-off from now that doubles with each
    /// failure up to an hour.
    /// </summary>
    public static SavedState Failed(SavedState state, DateTimeOffset now, DateTimeOffset? retryAt)
    {
        int failures = state.SubscriptionRefreshFailures + 1;
        var backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, FirstBackoff.Ticks << Math.Min(failures - 1, 16)));
        return state with { SubscriptionRefreshFailures = failures, SubscriptionRetryAt = retryAt ?? now + backoff };
    }

    public static bool IsDue(SavedState state, SubscriptionRefreshReason reason, DateTimeOffset now)
    {
        if (state.SubscriptionUrl is null || state.SubscriptionRetryAt > now) return false;
        return reason switch
        {
            SubscriptionRefreshReason.Manual => !(now - state.SubscriptionLastAttemptAt < ManualPause),
            SubscriptionRefreshReason.Scheduled => Next(state, now) <= now,
            SubscriptionRefreshReason.Connected => state.UpdateSubscriptionOnConnect && state.SubscriptionUpdateHours != 0
                && !(now - state.UpdatedAt < ConnectedPause),
            _ => false
        };
    }

    /// <summary>The time of the next timed refresh; null when timed refreshes are off.</summary>
    public static DateTimeOffset? Next(SavedState state, DateTimeOffset now)
    {
        if (state.SubscriptionUpdateHours == 0 || state.SubscriptionUrl is null) return null;
        var next = (state.UpdatedAt ?? state.SubscriptionLastAttemptAt ?? now).AddHours(state.SubscriptionUpdateHours);
        return state.SubscriptionRetryAt > next ? state.SubscriptionRetryAt : next;
    }

    /// <summary>Brings back the list before the last change and turns timed refreshes off.</summary>
    public static SavedState Restore(SavedState state)
    {
        var previous = state.PreviousSubscription
            ?? throw new ProfileException(L10n.Text("Предыдущей версии подписки нет."));
        return Revert(state, previous, SubscriptionLibrary.PushHistory(state)) with { PreviousSubscription = null };
    }

    public static string RemainingTime(DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (expiresAt is not { } end) return L10n.Text("Срок не указан");
        var left = end - now;
        if (left <= TimeSpan.Zero) return L10n.Text("Срок истёк");
        return left.TotalDays >= 1
            ? L10n.Format("Осталось {0} дн.", Math.Ceiling(left.TotalDays))
            : L10n.Format("Осталось {0} ч.", Math.Ceiling(left.TotalHours));
    }

    /// <summary>"3,2 ГБ из 10 ГБ": the home card puts its own "Осталось:" in front.</summary>
    public static string RemainingTraffic(long? usedBytes, long? totalBytes)
    {
        if (totalBytes is not > 0) return L10n.Text("Без ограничения трафика");
        long left = Math.Max(0, totalBytes.Value - (usedBytes ?? 0));
        return L10n.Format("{0:0.#} ГБ из {1:0.#} ГБ", left / 1073741824d, totalBytes.Value / 1073741824d);
    }

    /// <summary>Profiles compare by their stored form: their options and members are collections.</summary>
    internal static bool SameContent(IReadOnlyList<ServerProfile> a, IReadOnlyList<ServerProfile> b)
        => a.Count == b.Count && a.Zip(b).All(pair => SameContent(pair.First, pair.Second));

    internal static bool SameContent(ServerProfile a, ServerProfile b)
        => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
}
