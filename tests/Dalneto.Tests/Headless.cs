using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dalneto.Desktop;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests;

/// <summary>The application, started without a display for the window tests.</summary>
public sealed class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Runs window tests on the headless UI thread, with the window made by its real constructor over
/// a store in a fresh folder; the cores beside the tests are the stand-ins of stubs/.
/// </summary>
static class Ui
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly);

    public static void Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    public static string NewFolder() => Directory.CreateTempSubdirectory("dalneto-window-").FullName;

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MainWindow, string> Stores = [];

    public static MainWindow Open(string folder, Action<MainWindow>? beforeShow = null)
    {
        var window = new MainWindow(new SecureStore(Path.Combine(folder, "state.dat")));
        Stores.Add(window, Path.Combine(folder, "state.dat"));
        beforeShow?.Invoke(window);
        window.Show();
        return window;
    }

    /// <summary>What the window has saved.</summary>
    public static SavedState Saved(MainWindow window) => new SecureStore(Stores.TryGetValue(window, out var path) ? path : null).Load();

    public static async Task CloseAsync(MainWindow window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.QuitFromTray();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The window set the language its state asked for; other tests read the source texts.
        Dalneto.Core.L10n.Configure("ru");
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    public static string Stub(string path) => Environment.GetEnvironmentVariable("DALNETO_STUB_URL") + path;

    /// <summary>Puts a document on the stand-in server, with FILE.headers.json when given.</summary>
    public static string Serve(string name, string content, string? headers = null)
    {
        var root = Environment.GetEnvironmentVariable("DALNETO_STUB_ROOT")!;
        File.WriteAllText(Path.Combine(root, name), content);
        var sidecar = Path.Combine(root, name + ".headers.json");
        if (headers is null) File.Delete(sidecar); else File.WriteAllText(sidecar, headers);
        return Stub("/" + name);
    }

    public static string Links => Environment.GetEnvironmentVariable("DALNETO_VMESS") + "\n" + Environment.GetEnvironmentVariable("DALNETO_SHADOWSOCKS");

    /// <summary>Adds a subscription through the page's input, as a user does, and waits for the end.</summary>
    public static async Task ImportAsync(MainWindow window, string input)
    {
        window.SubscriptionInput.Text = input;
        Click(window.ImportButton);
        await Until(() => window.ImportButton.IsEnabled && !window.CancelImportButton.IsVisible);
    }

    /// <summary>The health check goes to the stand-in server, then the stand-in subscription is added.</summary>
    public static async Task SubscribeAsync(MainWindow window)
    {
        window.HealthEndpointsInput.Text = Stub("/generate_204");
        Click(window.SaveHealthEndpointsButton);
        await ImportAsync(window, Stub("/sub"));
    }

    public static async Task ConnectAsync(MainWindow window, bool connected = true)
    {
        Click(window.PowerButton);
        await Until(() => window.StatusPill.Classes.Contains("connected") == connected && window.PowerButton.IsEnabled && window.ServersList.IsEnabled);
    }

    /// <summary>A button without a name, found by its text.</summary>
    public static Button Button(MainWindow window, string source) => window.GetLogicalDescendants().OfType<Button>()
        .Single(b => b.Name is null && b.Content as string == Dalneto.Core.L10n.Text(source));
}
