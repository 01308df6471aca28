using System.IO.Pipes;
using Avalonia;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public static class Program
{
    private static string? link;
    private static string? updatedNonce;

    /// <summary>Set by the elevated restart that was asked to connect (--connect-once).</summary>
    public static bool ConnectAfterElevation { get; private set; }

    /// <summary>
    /// One pipe per user and application: a second start hands its link (or an empty line, which
    /// only shows the window) to the running one.
    /// </summary>
    private static string PipeName => "Dalneto." + ProductIdentity.Current.AppId + "." + Environment.UserName;

    [STAThread]
    public static int Main(string[] args)
    {
        // The update helper replaces the installation and starts the new version; it opens no window.
        if (args is ["--apply-update", var nonce, ..])
        {
            try { UpdateCoordinator.ApplyFromHelperAsync(nonce).GetAwaiter().GetResult(); return 0; }
            catch { return 1; }
        }
        ConnectAfterElevation = args.Contains("--connect-once");
        var updated = Array.IndexOf(args, "--updated");
        updatedNonce = updated >= 0 && updated + 1 < args.Length ? args[updated + 1] : null;
        link = args.FirstOrDefault(a => a.StartsWith("happ:", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        if (!args.Contains("--elevated") && HandOver(link ?? "")) return 0;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();

    private static bool HandOver(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(200);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(message);
            return true;
        }
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Once the window is open: the link of this start, the ready mark for an update that started
    /// this version, and the hand-over pipe for later starts.
    /// </summary>
    internal static void Attach(MainWindow window)
    {
        window.Opened += (_, _) =>
        {
            if (updatedNonce is not null) UpdateCoordinator.MarkReady(updatedNonce);
            if (link is not null) window.ReceiveBrowserImport(link);
        };
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    await server.WaitForConnectionAsync();
                    var message = await new StreamReader(server).ReadLineAsync();
                    Dispatcher.UIThread.Post(() =>
                    {
                        DiagnosticJournal.Current.Record(DiagnosticCode.DuplicateInstance);
                        if (string.IsNullOrWhiteSpace(message)) window.ShowFromTray();
                        else window.ReceiveBrowserImport(message.Trim());
                    });
                }
                catch (IOException)
                {
                    // Another instance owns the pipe name; this one simply does not take hand-overs.
                    return;
                }
            }
        });
    }
}
