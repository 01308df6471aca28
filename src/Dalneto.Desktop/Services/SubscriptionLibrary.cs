using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record SubscriptionDiff(int Added, int Removed, int Changed);

/// <summary>
/// Several subscriptions: the active one in SavedState's own fields, the others parked as
/// entries. Switching swaps the active fields with an entry.
/// </summary>
public static class SubscriptionLibrary
{
    const int HistoryLength = 5;

    internal static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>The active subscription first (when it holds servers), then the others.</summary>
    public static IReadOnlyList<SubscriptionEntry> Entries(SavedState state)
        => state.Servers.Count > 0 ? [Park(state), .. state.OtherSubscriptions] : state.OtherSubscriptions;

    /// <summary>Keeps the current subscription in the library and makes a new empty one active.</summary>
    public static SavedState BeginImport(SavedState state)
        => Activate(state with { OtherSubscriptions = Entries(state) }, new SubscriptionEntry { Id = NewId() });

    public static SavedState Select(SavedState state, string id)
    {
        if (id == state.ActiveSubscriptionId) return state;
        var others = state.OtherSubscriptions.ToList();
        int index = others.FindIndex(e => e.Id == id);
        if (index < 0) throw new ProfileException(L10n.Text("Эта подписка больше не сохранена."));
        var chosen = others[index];
        // The current one takes the chosen one's place, so the order of the cards stays.
        if (state.Servers.Count > 0) others[index] = Park(state);
        else others.RemoveAt(index);
        return Activate(state with { OtherSubscriptions = others }, chosen);
    }

    /// <summary>Deleting the active subscription activates the next one, or an empty one.</summary>
    public static SavedState Remove(SavedState state, string id)
    {
        var others = state.OtherSubscriptions.Where(e => e.Id != id).ToList();
        if (id != state.ActiveSubscriptionId) return state with { OtherSubscriptions = others };
        var next = others.FirstOrDefault() ?? new SubscriptionEntry { Id = NewId() };
        return Activate(state with { OtherSubscriptions = others.Skip(1).ToList() }, next);
    }

    /// <summary>The history with the current version in front, for a change about to replace it.</summary>
    public static IReadOnlyList<SubscriptionSnapshot> PushHistory(SavedState state)
        => [.. new[] { SubscriptionUpdates.Snapshot(state) }.Concat(state.SubscriptionHistory).Take(HistoryLength)];

    /// <summary>Brings a version of the history back and pauses timed refreshes.</summary>
    public static SavedState Restore(SavedState state, int historyIndex)
    {
        if (historyIndex < 0 || historyIndex >= state.SubscriptionHistory.Count)
            throw new ProfileException(L10n.Text("Выберите версию из истории."));
        var version = state.SubscriptionHistory[historyIndex];
        var rest = state.SubscriptionHistory.Where((_, i) => i != historyIndex).ToList();
        return SubscriptionUpdates.Revert(state, version, PushHistory(state with { SubscriptionHistory = rest }));
    }

    /// <summary>
    /// Servers matched by Id (it is derived from the connection settings); a matched server counts
    /// as changed when anything else stored about it differs, such as its name.
    /// </summary>
    public static SubscriptionDiff Diff(SubscriptionSnapshot older, SubscriptionSnapshot current)
    {
        var before = older.Servers.ToDictionary(s => s.Id);
        var after = current.Servers.ToDictionary(s => s.Id);
        return new(after.Keys.Count(id => !before.ContainsKey(id)), before.Keys.Count(id => !after.ContainsKey(id)),
            after.Count(pair => before.TryGetValue(pair.Key, out var old) && !SubscriptionUpdates.SameContent(old, pair.Value)));
    }

    static SubscriptionEntry Park(SavedState state) => new()
    {
        Id = state.ActiveSubscriptionId, Snapshot = SubscriptionUpdates.Snapshot(state),
        FallbackUrls = state.FallbackUrls, PendingMigrationUrl = state.PendingMigrationUrl,
        PreviousSubscription = state.PreviousSubscription, History = state.SubscriptionHistory,
        LastAttemptAt = state.SubscriptionLastAttemptAt, RetryAt = state.SubscriptionRetryAt,
        RefreshFailures = state.SubscriptionRefreshFailures
    };

    static SavedState Activate(SavedState state, SubscriptionEntry entry) => SubscriptionUpdates.Install(state, entry.Snapshot) with
    {
        ActiveSubscriptionId = entry.Id,
        FallbackUrls = entry.FallbackUrls, PendingMigrationUrl = entry.PendingMigrationUrl,
        PreviousSubscription = entry.PreviousSubscription, SubscriptionHistory = entry.History,
        SubscriptionLastAttemptAt = entry.LastAttemptAt, SubscriptionRetryAt = entry.RetryAt,
        SubscriptionRefreshFailures = entry.RefreshFailures
    };
}
