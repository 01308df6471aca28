using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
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

    public static void Run(Func<Task> test) => Session.Dispatch(test, CancellationToken.None).GetAwaiter().GetResult();

    public static string NewFolder() => Directory.CreateTempSubdirectory("dalneto-window-").FullName;

    public static MainWindow Open(string folder, Action<MainWindow>? beforeShow = null)
    {
        var window = new MainWindow(new SecureStore(Path.Combine(folder, "state.dat")));
        beforeShow?.Invoke(window);
        window.Show();
        return window;
    }

    public static async Task CloseAsync(MainWindow window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.QuitFromTray();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Check(CheckBox box, bool value) => box.IsChecked = value;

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
}
