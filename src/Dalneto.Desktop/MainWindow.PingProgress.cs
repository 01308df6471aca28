/*
 * Shows ping-measurement progress as "n/total" text by posting updates to the UI thread, and turns
 * a missing result into a localized fallback text.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dalneto.Core;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    private void ReportAutomaticPingProgress(int n, int total)
    {
        // The update is skipped once the window is closing, or when no automatic check is running.
        Dispatcher.UIThread.Post(() => { if (!closing && automaticCheck) AutoSelectionSummary.Text = L10n.Format("Проверяем пинг: {0}/{1}", n, total); });
    }
    private void ReportPingProgress(int n, int total)
    {
        Dispatcher.UIThread.Post(() => { if (!closing) Notice.Text = L10n.Format("Измеряем пинг: {0}/{1}", n, total); });
    }

    /// <summary>
    /// A null value becomes localized "no response" text. Any non-null value, including an empty
    /// string, is returned unchanged.
    /// </summary>
    internal static string ResultOrUndetermined(string? value) => value ?? L10n.Text("нет ответа — результат не определён");
}
