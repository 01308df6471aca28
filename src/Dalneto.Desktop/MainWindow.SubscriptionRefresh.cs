/*
 * Refreshes the saved subscription from its URL and fallback URLs, with a 40-second limit on the
 * whole refresh. The attempt time is saved before the download starts. After the download, the
 * method waits until the window is neither busy nor resuming, and only then applies and stores the
 * new list. A result is dropped if the window closed, was suspended, or the subscription URL
 * changed in the meantime. The small records are list entries whose ToString gives their display
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    sealed record HomeProvider(
        string Id,
        string Name,
        bool Selected,
        bool HasTraffic,
        double RemainingPercent,
        string Traffic,
        bool CanSelect,
        bool CanRefresh,
        bool CanDelete);
    sealed record LibraryItem(string Id, string Name)
    {
        /// <summary>
        /// Returning Name means anything formatting the item with ToString shows only the name, not
        /// the record's generated member listing.
        /// </summary>
        public override string ToString() => Name;
    }
    sealed record RuleItem(string Key, string Label)
    {
        public override string ToString() => Label;
    }
    sealed record PresetItem(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    private async Task RefreshSavedSubscriptionAsync()
    {
        var url = saved.SubscriptionUrl;
        if (url == null)
            return;
        DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionRequested);
        // The source is also stored in subscriptionCancellation so other code can stop the
        // refresh; `using` disposes it when this method exits.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        subscriptionCancellation = cancellation;
        refreshingSubscription = true;
        subscriptionCancellationRequested = false;
        refreshMessage = null;
        // Stamping and saving the attempt before downloading keeps the attempt on record even if
        // the download never finishes.
        saved = saved with { SubscriptionLastAttemptAt = SubscriptionClock() };
        TrySave();
        SetBusy(busy);
        UpdateSubscriptionStatus();
        try
        {
            using var downloader = CreateSubscriptionDownloader();
            var download = await Task.Run(
                () => downloader.DownloadWithFallbackAsync(
                    url,
                    saved.FallbackUrls,
                    cancellation.Token),
                cancellation.Token);
            // This polls every 50 ms; it passes the token, so the 40-second limit covers this wait
            // as well as the download.
            while (busy || resuming)
                await Task.Delay(50, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // The URL check discards a download for a subscription that was replaced while the
            // request was in flight.
            if (closing || suspended || saved.SubscriptionUrl != url)
                return;
            var next = SubscriptionUpdates.Apply(saved, download);
            store.Save(next);
            saved = next;
            measurements.Clear();
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionUpdated);
            refreshMessage = engine.State == ConnectionState.Connected
                ? L10n.Text("Список обновлён. Новые параметры применятся при следующем подключении.")
                : L10n.Text("Подписка обновлена.");
            ImportWarnings.Text = "";
            RefreshUi();
        }
        catch (OperationCanceledException) when (subscriptionCancellationRequested || closing || suspended)
        {
            if (!closing)
                refreshMessage = L10n.Text("Обновление остановлено. Прежний список сохранён.");
        }
        catch (Exception error)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionFailed, error);
            if (!closing && saved.SubscriptionUrl == url)
            {
                saved = SubscriptionUpdates.Failed(
                    saved,
                    SubscriptionClock(),
                    (error as SubscriptionRequestException)?.RetryAt);
                TrySave();
                refreshMessage = error is ProfileException
                    ? error.Message
                    : L10n.Text("Не удалось обновить подписку. Прежний список сохранён.");
            }
        }
        finally
        {
            // Cleared only if no newer refresh has already replaced the field with its own source.
            if (ReferenceEquals(subscriptionCancellation, cancellation))
                subscriptionCancellation = null;
            refreshingSubscription = false;
            if (!closing)
            {
                SetBusy(busy);
                UpdateSubscriptionStatus();
            }
        }
    }
}
