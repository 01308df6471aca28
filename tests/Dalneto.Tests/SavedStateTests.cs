/*
 * Tests for saved application state and subscription bookkeeping: storing state, the
 * multi-subscription library, version history, applying downloads, retry timing, due rules and
 * remaining time and traffic texts. All times derive from one fixed Now, so expected values are
 * exact. Servers come from parsing trojan links whose host is the part of each name before "=" and
 * whose name is the whole string; renaming a server therefore keeps its host, which the diff test
 * counts as a change rather than a removal and an addition.
 */
using System.Text.Json;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

public class SavedStateTests
{
    static readonly DateTimeOffset Now = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// "a=renamed" gives host a.example.com and name "a=renamed".
    /// </summary>
    static IReadOnlyList<ServerProfile> Servers(params string[] hosts)
        => SubscriptionParser.Parse(string.Join("\n", hosts.Select(h => $"trojan://secret@{h.Split('=')[0]}.example.com:443?sni=x.example.com#{h}"))).Servers;

    /// <summary>
    /// The download expires 20 days after Now; the 10 is its total byte count, and suggested is the
    /// address later offered as PendingMigrationUrl.
    /// </summary>
    static SubscriptionDownload Download(IReadOnlyList<ServerProfile> servers, string? suggested = null)
        => new(new ImportResult(servers, [], 0), Now, Now.AddDays(20), 1, 10, null, null, suggested);

    /// <summary>
    /// A subscribed state last updated one day before Now.
    /// </summary>
    static SavedState Subscribed(params string[] hosts) => new SavedState
    {
        SubscriptionUrl = "https://provider.example/sub", Servers = Servers(hosts), UpdatedAt = Now.AddDays(-1)
    };

    [Fact]
    public void SaveAndLoadRoundTripOwnerOnly()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dalneto-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new SecureStore(Path.Combine(folder, "state.dat"));
            // With no file yet, Load returns default state, whose language is "system".
            Assert.Equal("system", store.Load().Language);
            var policy = new NetworkPolicy { Dns = DnsProfile.Custom, CustomDnsAddress = "9.9.9.9", Domains = [new("example.org", RouteAction.Direct)] };
            var state = SubscriptionLibrary.BeginImport(Subscribed("a", "b") with { FavoriteIds = ["x"] }) with
            {
                Servers = Servers("c"), NetworkPolicy = policy, Theme = AppTheme.Dark,
                Presets = [new("p", "Дом", ConnectionMode.Tun, true, false, policy, "s", null)],
                AutomaticReportConsent = new("https://reports.example", Now),
                NotificationHistory = new Dictionary<string, DateTimeOffset> { ["s-traffic"] = Now }
            };
            store.Save(new SavedState());
            // Saving twice checks that an existing file is replaced.
            store.Save(state);

            var loaded = store.Load();
            // Serialised JSON is compared because the records hold lists, which are not compared
            // by value.
            Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(loaded));
            // Only state.dat may remain, so saving leaves no temporary file beside it.
            Assert.Equal(["state.dat"], Directory.GetFiles(folder).Select(Path.GetFileName));
            if (!OperatingSystem.IsWindows())
            {
                // The file must be readable and writable only by its owner (0600) and its folder
                // usable only by its owner (0700).
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(folder, "state.dat")));
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(folder));
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void UnreadableFileAndFailedSaveThrow()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "{ not json");
            // Text that is not valid JSON must raise a ProfileException rather than yield default
            // state.
            Assert.Throws<ProfileException>(() => new SecureStore(file).Load());
            // The state file's folder is a file here, so nothing can be written.
            Assert.ThrowsAny<IOException>(() => new SecureStore(Path.Combine(file, "state.dat")).Save(new SavedState()));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LibraryImportSelectRenameRemove()
    {
        // Two imports the way the window does them: an empty active slot, then its fields filled.
        var state = SubscriptionLibrary.BeginImport(new SavedState()) with { SubscriptionUrl = "https://alpha.example/sub", Servers = Servers("a") };
        var alpha = state.ActiveSubscriptionId;
        // Fallback URLs set while alpha is active belong to alpha: beta starts without them, and
        // selecting alpha brings them back.
        state = SubscriptionLibrary.BeginImport(state with { FallbackUrls = ["https://mirror.example/sub"] })
            with { Servers = Servers("b"), ProviderName = "Beta", FavoriteIds = Servers("b").Select(s => s.Id).ToList() };
        var beta = state.ActiveSubscriptionId;
        Assert.NotEqual(alpha, beta);
        Assert.Empty(state.FallbackUrls);
        // Beta is named by its provider, alpha by its URL's host because it has neither provider
        // name nor label.
        Assert.Equal(["Beta", "alpha.example"], SubscriptionLibrary.Entries(state).Select(e => e.Name));

        // The label set here becomes alpha's entry name, as checked below.
        state = SubscriptionLibrary.Select(state, alpha) with { SubscriptionLabel = "Работа" };
        Assert.Equal(["https://mirror.example/sub"], state.FallbackUrls);
        Assert.Equal("a", state.Servers[0].Name);
        state = SubscriptionLibrary.Select(state, beta);
        // Favorites belong to each subscription, so returning to beta restores its one favorite.
        Assert.Single(state.FavoriteIds);
        Assert.Equal([beta, alpha], SubscriptionLibrary.Entries(state).Select(e => e.Id));
        Assert.Equal("Работа", SubscriptionLibrary.Entries(state)[1].Name);
        Assert.Throws<ProfileException>(() => SubscriptionLibrary.Select(state, "gone"));

        var onlyBeta = SubscriptionLibrary.Remove(state, alpha);
        Assert.Equal([beta], SubscriptionLibrary.Entries(onlyBeta).Select(e => e.Id));
        state = SubscriptionLibrary.Remove(state, beta);
        // Removing the active beta makes alpha active, with its label.
        Assert.Equal((alpha, "Работа"), (state.ActiveSubscriptionId, state.SubscriptionLabel));
        state = SubscriptionLibrary.Remove(state, alpha);
        Assert.Empty(SubscriptionLibrary.Entries(state));
        Assert.Empty(state.Servers);
        // Removing the last subscription clears the servers and the address.
        Assert.Null(state.SubscriptionUrl);
    }

    [Fact]
    public void HistoryDiffAndRestore()
    {
        var state = Subscribed("a", "b", "c") with { SubscriptionLabel = "Мой" };
        // Against a, b, c, the download renames a, keeps b, drops c and adds d, so the diff counts
        // one of each kind; history[0] holds the old list.
        state = SubscriptionUpdates.Apply(state, Download(Servers("a=renamed", "b", "d")));
        var diff = SubscriptionLibrary.Diff(state.SubscriptionHistory[0], SubscriptionUpdates.Snapshot(state));
        Assert.Equal(new SubscriptionDiff(1, 1, 1), diff);
        // The same list again is no new version.
        Assert.Single(SubscriptionUpdates.Apply(state, Download(Servers("a=renamed", "b", "d"))).SubscriptionHistory);

        // Restoring version 0 brings back a, b, c, moves the current list into history, sets the
        // update hours to 0 and keeps the label and address.
        var restored = SubscriptionLibrary.Restore(state, 0);
        Assert.Equal(["a", "b", "c"], restored.Servers.Select(s => s.Name));
        Assert.Equal(["a=renamed", "b", "d"], restored.SubscriptionHistory.Single().Servers.Select(s => s.Name));
        Assert.Equal((0, "Мой", state.SubscriptionUrl), (restored.SubscriptionUpdateHours, restored.SubscriptionLabel, restored.SubscriptionUrl));
        // Only one version exists, so index 1 is refused.
        Assert.Throws<ProfileException>(() => SubscriptionLibrary.Restore(state, 1));

        // Eight more downloads, each with a new list; history is capped at five entries with the
        // newest first, so entry 0 is n6 while n7 is current.
        for (int i = 0; i < 8; i++) state = SubscriptionUpdates.Apply(state, Download(Servers("n" + i)));
        Assert.Equal(5, state.SubscriptionHistory.Count);
        Assert.Equal("n6", state.SubscriptionHistory[0].Servers[0].Name);
    }

    [Fact]
    public void ApplyKeepsWhatStillExistsAndRestorePrevious()
    {
        var old = Servers("a", "b");
        var state = Subscribed("a", "b") with
        {
            SelectedId = old[1].Id, FavoriteIds = [old[0].Id, old[1].Id], ProviderName = "Провайдер",
            SubscriptionRefreshFailures = 2, SubscriptionRetryAt = Now.AddHours(1)
        };
        // b is gone, so the selection moves to c, the first server of the new list. Only a stays a
        // favorite; failures and retry time are reset; the provider name is kept.
        var applied = SubscriptionUpdates.Apply(state, Download(Servers("c", "a"), "https://new.example/sub"));
        Assert.Equal(Servers("c")[0].Id, applied.SelectedId);
        Assert.Equal([old[0].Id], applied.FavoriteIds);
        Assert.Equal((0, "Провайдер"), (applied.SubscriptionRefreshFailures, applied.ProviderName));
        Assert.Null(applied.SubscriptionRetryAt);
        Assert.Equal((Now, Now.AddDays(20), 10L), (applied.UpdatedAt, applied.ExpiresAt, applied.TotalBytes));
        // The download suggested a different address, so it is kept as a pending migration.
        Assert.Equal("https://new.example/sub", applied.PendingMigrationUrl);
        // The selected server is kept while it exists; the current address is no migration.
        var again = SubscriptionUpdates.Apply(applied with { SelectedId = old[0].Id, PendingMigrationUrl = null },
            Download(Servers("c", "a"), state.SubscriptionUrl));
        Assert.Equal(old[0].Id, again.SelectedId);
        Assert.Null(again.PendingMigrationUrl);

        // Restore brings back the list from before the last apply, with b selected again, consumes
        // PreviousSubscription, sets the update hours to 0 and files the replaced c, a list in
        // history.
        var restored = SubscriptionUpdates.Restore(applied);
        Assert.Equal(["a", "b"], restored.Servers.Select(s => s.Name));
        Assert.Equal(old[1].Id, restored.SelectedId);
        Assert.Null(restored.PreviousSubscription);
        Assert.Equal(0, restored.SubscriptionUpdateHours);
        Assert.Equal(["c", "a"], restored.SubscriptionHistory[0].Servers.Select(s => s.Name));
        // Nothing earlier is left, so a second restore is refused.
        Assert.Throws<ProfileException>(() => SubscriptionUpdates.Restore(restored));
    }

    [Fact]
    public void FailuresSetRetryTime()
    {
        var state = Subscribed("a");
        var once = SubscriptionUpdates.Failed(state, Now, null);
        var twice = SubscriptionUpdates.Failed(once, Now, null);
        // The wait grows with the failure count, one minute after one failure and two after two,
        // and is capped at one hour, as the case with 40 earlier failures shows.
        Assert.Equal((1, Now.AddMinutes(1)), (once.SubscriptionRefreshFailures, once.SubscriptionRetryAt));
        Assert.Equal(Now.AddMinutes(2), twice.SubscriptionRetryAt);
        Assert.Equal(Now.AddHours(1), SubscriptionUpdates.Failed(state with { SubscriptionRefreshFailures = 40 }, Now, null).SubscriptionRetryAt);
        var told = SubscriptionUpdates.Failed(state, Now, Now.AddHours(30));
        // A retry time given by the server replaces the computed wait.
        Assert.Equal(Now.AddHours(30), told.SubscriptionRetryAt);
        // The timed refresh waits for the server's retry time, past its own interval.
        Assert.Equal(Now.AddHours(30), SubscriptionUpdates.Next(told, Now));
        // Updated an hour ago with the default interval, the next refresh is 23 hours away, that
        // is UpdatedAt plus 24 hours.
        Assert.Equal(Now.AddHours(23), SubscriptionUpdates.Next(state with { UpdatedAt = Now.AddHours(-1) }, Now));
        // An interval of 0 turns timed refreshes off.
        Assert.Null(SubscriptionUpdates.Next(state with { SubscriptionUpdateHours = 0 }, Now));
    }

    /// <summary>
    /// Manual refreshes need an address, no attempt within the last few seconds (5 s blocks, 60 s
    /// does not) and no pending retry time. Scheduled refreshes need a nonzero interval and an
    /// update older than it (25 h against 24). Refreshes on connect also need the flag, and pass at
    /// 120 minutes since the update but not at 10.
    /// </summary>
    [Theory]
    [InlineData(SubscriptionRefreshReason.Manual, true, 24, true, 60, 60, 0, true)]
    [InlineData(SubscriptionRefreshReason.Manual, false, 24, true, 60, 60, 0, false)]
    [InlineData(SubscriptionRefreshReason.Manual, true, 24, true, 60, 5, 0, false)]
    [InlineData(SubscriptionRefreshReason.Manual, true, 24, true, 60, 60, 10, false)]
    [InlineData(SubscriptionRefreshReason.Scheduled, true, 24, true, 25 * 60, 60, 0, true)]
    [InlineData(SubscriptionRefreshReason.Scheduled, true, 24, true, 60, 60, 0, false)]
    [InlineData(SubscriptionRefreshReason.Scheduled, true, 0, true, 25 * 60, 60, 0, false)]
    [InlineData(SubscriptionRefreshReason.Connected, true, 24, true, 120, 60, 0, true)]
    [InlineData(SubscriptionRefreshReason.Connected, true, 24, true, 10, 60, 0, false)]
    [InlineData(SubscriptionRefreshReason.Connected, true, 24, false, 120, 60, 0, false)]
    [InlineData(SubscriptionRefreshReason.Connected, true, 0, true, 120, 60, 0, false)]
    public void DueRules(SubscriptionRefreshReason reason, bool url, int hours, bool onConnect,
        int updatedMinutesAgo, int attemptSecondsAgo, int retryInMinutes, bool due)
    {
        var state = new SavedState
        {
            SubscriptionUrl = url ? "https://provider.example/sub" : null, SubscriptionUpdateHours = hours,
            UpdateSubscriptionOnConnect = onConnect, UpdatedAt = Now.AddMinutes(-updatedMinutesAgo),
            SubscriptionLastAttemptAt = Now.AddSeconds(-attemptSecondsAgo),
            SubscriptionRetryAt = retryInMinutes == 0 ? null : Now.AddMinutes(retryInMinutes)
        };
        Assert.Equal(due, SubscriptionUpdates.IsDue(state, reason, Now));
    }

    [Fact]
    public void RemainingTexts()
    {
        // Configures Russian so the texts compare with the Russian sources.
        L10n.Configure("ru");
        // Partial units round up: 4.2 days gives 5 and 2.5 hours gives 3.
        Assert.Equal("Осталось 5 дн.", SubscriptionUpdates.RemainingTime(Now.AddDays(4.2), Now));
        Assert.Equal("Осталось 3 ч.", SubscriptionUpdates.RemainingTime(Now.AddHours(2.5), Now));
        Assert.Equal("Срок истёк", SubscriptionUpdates.RemainingTime(Now, Now));
        Assert.Equal("Срок не указан", SubscriptionUpdates.RemainingTime(null, Now));
        // 10737418240 bytes is 10 GiB; remaining is 10737418240 − 7301444403 = 3435973837 bytes,
        // which is 3.2 GiB. Use beyond the total shows 0, and no total means no limit.
        Assert.Equal("3,2 ГБ из 10 ГБ", SubscriptionUpdates.RemainingTraffic(7301444403, 10737418240));
        Assert.Equal("0 ГБ из 10 ГБ", SubscriptionUpdates.RemainingTraffic(20737418240, 10737418240));
        Assert.Equal("Без ограничения трафика", SubscriptionUpdates.RemainingTraffic(5, null));
    }
}
