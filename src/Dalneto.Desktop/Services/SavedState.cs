using System.Text.Json.Serialization;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Everything the window remembers, stored by SecureStore. The active subscription's fields live
/// here directly; the other subscriptions of the library are parked in OtherSubscriptions.
/// </summary>
public sealed record SavedState
{
    public string Language { get; init; } = "system";
    public AppTheme Theme { get; init; } = AppTheme.System;
    public bool HighContrast { get; init; }
    public bool ReducedMotion { get; init; }
    public ConnectionMode Mode { get; init; } = ConnectionMode.Proxy;
    public bool BypassLan { get; init; }
    public bool AutomaticSelection { get; init; }
    public bool AutoRecover { get; init; } = true;
    /// <summary>Whether a failed connect tries the selected server's other protocols.</summary>
    public bool ProtocolFallback { get; init; } = true;
    public NetworkPolicy NetworkPolicy { get; init; } = new();
    public List<ConnectionPreset> Presets { get; init; } = [];

    public bool StartWithWindows { get; init; }
    public bool AutoConnectOnLaunch { get; init; }
    public bool CloseToTray { get; init; }
    public bool GlobalHotkey { get; init; }
    public bool BrowserImport { get; init; }

    public bool NotifySubscription { get; init; } = true;
    public int NotifyDays { get; init; } = 3;
    public int NotifyTrafficPercent { get; init; } = 10;
    /// <summary>When each "subscription id-event" notice was last shown.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> NotificationHistory { get; init; } = new Dictionary<string, DateTimeOffset>();

    public ReportConsent? AutomaticReportConsent { get; init; }
    public DateTimeOffset? ReportAttemptedAt { get; init; }
    public DateTimeOffset? ReportDeliveredAt { get; init; }
    public string? ControlEndpoint { get; init; }
    public string? ControlToken { get; init; }
    public string? ControlDeviceId { get; init; }

    /// <summary>Hours between timed refreshes, one of SubscriptionUpdates.Intervals; 0 is off.</summary>
    public int SubscriptionUpdateHours { get; init; } = 24;
    public bool UpdateSubscriptionOnConnect { get; init; } = true;

    // The active subscription. SubscriptionLibrary parks and restores exactly these fields.
    public string ActiveSubscriptionId { get; init; } = SubscriptionLibrary.NewId();
    public string? SubscriptionUrl { get; init; }
    public string? SubscriptionLabel { get; init; }
    public string? ProviderName { get; init; }
    public string? ProviderSupportUrl { get; init; }
    public IReadOnlyList<ServerProfile> Servers { get; init; } = [];
    public string? SelectedId { get; init; }
    public IReadOnlyList<string> FavoriteIds { get; init; } = [];
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? UsedBytes { get; init; }
    public long? TotalBytes { get; init; }
    public IReadOnlyList<string> FallbackUrls { get; init; } = [];
    /// <summary>A new address the provider suggested, waiting for the user's check and consent.</summary>
    public string? PendingMigrationUrl { get; init; }
    public SubscriptionSnapshot? PreviousSubscription { get; init; }
    /// <summary>Earlier versions of the list, newest first.</summary>
    public IReadOnlyList<SubscriptionSnapshot> SubscriptionHistory { get; init; } = [];
    public DateTimeOffset? SubscriptionLastAttemptAt { get; init; }
    public DateTimeOffset? SubscriptionRetryAt { get; init; }
    public int SubscriptionRefreshFailures { get; init; }

    public IReadOnlyList<SubscriptionEntry> OtherSubscriptions { get; init; } = [];
}

/// <summary>
/// One version of a subscription's content: what a restore brings back and what a library entry
/// shows on its card.
/// </summary>
public sealed record SubscriptionSnapshot
{
    public string? SubscriptionUrl { get; init; }
    public string? SubscriptionLabel { get; init; }
    public string? ProviderName { get; init; }
    public string? ProviderSupportUrl { get; init; }
    public IReadOnlyList<ServerProfile> Servers { get; init; } = [];
    public string? SelectedId { get; init; }
    public IReadOnlyList<string> FavoriteIds { get; init; } = [];
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? UsedBytes { get; init; }
    public long? TotalBytes { get; init; }
}

/// <summary>
/// A subscription of the library with everything that belongs to it alone: its content, backup
/// addresses, pending migration, history and refresh counters.
/// </summary>
public sealed record SubscriptionEntry
{
    public string Id { get; init; } = "";
    public SubscriptionSnapshot Snapshot { get; init; } = new();
    public IReadOnlyList<string> FallbackUrls { get; init; } = [];
    public string? PendingMigrationUrl { get; init; }
    public SubscriptionSnapshot? PreviousSubscription { get; init; }
    public IReadOnlyList<SubscriptionSnapshot> History { get; init; } = [];
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? RetryAt { get; init; }
    public int RefreshFailures { get; init; }

    /// <summary>The user's label, else the provider's name, else the address host.</summary>
    [JsonIgnore]
    public string Name => Snapshot.SubscriptionLabel ?? Snapshot.ProviderName
        ?? (Snapshot.SubscriptionUrl is { } url ? new Uri(url).IdnHost : L10n.Text("Подписка"));
}

public sealed record ConnectionPreset(string Id, string Name, ConnectionMode Mode, bool BypassLan,
    bool AutomaticSelection, NetworkPolicy Policy, string? SubscriptionId, string? ServerId);
