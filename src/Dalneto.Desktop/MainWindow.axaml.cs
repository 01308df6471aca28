/*
 * Holds the main window's shared state: boolean flags, dispatcher timers, cancellation sources and
 * pending tasks, plus readonly services and factory delegates fixed at construction. Nullable
 * fields start out null and booleans start false, so any member reading them must handle that
 * starting state. One Windows system call is declared for reading system colors.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System.Runtime.InteropServices;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private bool changingTheme;
    private string? measurementSubscriptionId;
    private bool automaticCheck;
    private DispatcherTimer? automaticTimer;
    private DispatcherTimer? automaticReportTimer;
    private CancellationTokenSource? automaticReportCancellation;
    private bool updatingAutomaticReports;
    private bool automaticReportSending;
    /// <summary>
    /// Readonly fields can be assigned only in a constructor or initializer, so these dependencies
    /// keep the same instance for the window's lifetime.
    /// </summary>
    private readonly SecureStore store;
    private readonly IVpnEngine engine;
    /// <summary>
    /// These are delegates rather than values, so each invocation returns whatever the supplied
    /// function yields at that moment, such as the current administrator status or active tunnel
    /// name.
    /// </summary>
    private readonly Func<IVpnEngine> probeFactory;
    private readonly Func<bool> isAdministrator;
    private readonly Func<string?> activeTunnel;
    private readonly Func<SubscriptionClient> subscriptionFactory;
    private Task? activeOperation;
    private CancellationTokenSource? action;
    private CancellationTokenSource? recoveryAction;
    /// <summary>
    /// The timer gets a one-second interval here but is not started; a DispatcherTimer raises Tick
    /// on the UI thread only once it is enabled.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private ServerProfile? activeProfile;
    private ConnectionMode activeMode;
    private bool lastImportSucceeded;
    private bool connectingRequest;
    /// <summary>
    /// These five independent flags share one declaration, and each starts false.
    /// </summary>
    private bool busy, closing, filtering, probing, switching, allowClose;
    private WindowsIntegration? windowsIntegration;
    private DiagnosticReport? diagnosticPreview;
    private bool elevating;
    private bool savedConnection;
    private PowerNotifications? powerNotifications;
    private Task? powerOperation;
    private CancellationTokenSource? resumeCancellation;
    private bool wantsConnection, suspended, resuming;
    private bool clipboardReading;
    private DateTimeOffset? selectedAutomaticallyAt;
    private string? selectedAutomaticallyId;
    private IInputElement? previousFocus;
    private GuardState? guardState;
    private bool guardChanging;
    private bool guardPolling;
    private long guardGeneration;
    private DispatcherTimer? guardTimer;
    private string? pendingDeleteId;
    private bool qrReading;
    private CancellationTokenSource? inspectionCancellation;
    private Uri? portalAddress;
    private bool updatingLibrary;
    private SubscriptionDownload? migrationPreview;
    private string? migrationSource, migrationUrl;
    private CancellationTokenSource? migrationCancellation;
    private bool trayAvailable, quitRequested;
    private DispatcherTimer? networkTimer;
    private string? physicalNetwork;
    private bool pendingNetworkChange;
    private bool reportOperation;
    private CancellationTokenSource? reportCancellation;
    private bool updatingRouting;
    private DispatcherTimer? subscriptionTimer;
    private CancellationTokenSource? subscriptionCancellation;
    private Task? subscriptionOperation;
    private bool subscriptionCancellationRequested;
    private bool refreshingSubscription;
    private bool settingSubscriptionControls;
    private bool pendingConnectionRefresh;
    private bool wasConnected;
    private string? refreshMessage;
    private bool readingTraffic;
    private TrafficSnapshot? lastTraffic;
    private CancellationTokenSource? updateCancellation;
    private PreparedUpdate? preparedUpdate;
    /// <summary>
    /// Each offer pairs a release manifest with the signed envelope it came in, which preparing the
    /// update verifies again.
    /// </summary>
    private (ReleaseManifest Manifest, string Envelope)? pendingUpdateOffer;
    /// <summary>
    /// It has the same shape as the pending offer, and a null value means no offer is held.
    /// </summary>
    private (ReleaseManifest Manifest, string Envelope)? currentUpdateOffer;
    private bool startupUpdateChecked;

    /// <summary>
    /// This Win32 call exists only on Windows; the returned COLORREF packs red in the lowest byte,
    /// then green, then blue, for the system element chosen by index.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetSysColor(int index);
}
