/*
 * Lists the saved subscriptions on the home screen and handles choosing, deleting and refreshing
 * them. Each action first checks the busy and refreshingSubscription flags and keeps its task in
 * activeOperation or subscriptionOperation. Changed preferences are saved through
 * CommitPreferences, and the follow-up UI work runs only when that returns true. Choosing a
 * subscription while connected disconnects first and reconnects afterwards, and deleting the
 * active one disconnects. A non-active subscription is refreshed by selecting it in a copy of the
 * preferences, applying the download, then selecting the previous active id again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    private void UpdateHomeProviders()
    {
        if (HomeProviders == null) return;
        // Actions are offered only when nothing else is running and the engine is in a settled
        // state: Disconnected, Connected or Error.
        bool available = busy == false && refreshingSubscription == false && engine.State is ConnectionState.Disconnected or ConnectionState.Connected or ConnectionState.Error;
        var items = SubscriptionLibrary.Entries(saved).Select(s =>
        {
            bool hasTraffic = s.Snapshot.TotalBytes is > 0 && s.Snapshot.UsedBytes is >= 0;
            // The bar shows the share left: 3 GB used of 10 GB gives 100 × (1 − 0.3) = 70, and 12
            // GB used of 10 GB gives −20, clamped to 0. The second-to-last flag also needs a
            // subscription URL, because a subscription without one cannot be downloaded again.
            return new HomeProvider(s.Id, s.Name, s.Id == saved.ActiveSubscriptionId, hasTraffic, hasTraffic ? Math.Clamp(100 * (1 - (double)s.Snapshot.UsedBytes!.Value / s.Snapshot.TotalBytes!.Value), 0, 100) : 0, hasTraffic ? L10n.Format("Осталось: {0}", SubscriptionUpdates.RemainingTraffic(s.Snapshot.UsedBytes, s.Snapshot.TotalBytes)) : "", available, available && s.Snapshot.SubscriptionUrl != null, available);
        }).ToArray();
        // The list is replaced only when its contents differ, so an unchanged list is not rebuilt
        // on every call.
        if (HomeProviders.ItemsSource is not HomeProvider[] old || !old.SequenceEqual(items)) HomeProviders.ItemsSource = items;
        HomeAddSubscription.IsEnabled = available;
    }

    private async void ChooseHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id } && !busy && !refreshingSubscription && id != saved.ActiveSubscriptionId) await (activeOperation = ChooseHomeProviderAsync(id));
    }

    private async Task ChooseHomeProviderAsync(string id)
    {
        // Recorded before disconnecting so the previous connection can be restored at the end.
        bool reconnect = engine.State == ConnectionState.Connected;
        SetBusy(true);
        try
        {
            if (reconnect) { wantsConnection = false; await engine.DisconnectAsync(); }
            if (closing) return;
            // Returning here, or on closing above, also skips the reconnect at the end, because
            // the return leaves the whole method.
            if (!CommitPreferences(SubscriptionLibrary.Select(saved, id))) return;
            migrationCancellation?.Cancel(); measurements.Clear(); ServerSearch.Text = "";
            selectedAutomaticallyId = null; selectedAutomaticallyAt = null; SyncSubscriptionControls(); RefreshUi();
        }
        catch (ProfileException ex) { Notice.Text = ex.Message; reconnect = false; }
        finally { if (!closing) SetBusy(false); }
        // Runs after busy is cleared. A ProfileException above sets reconnect to false, so a
        // failed switch does not reconnect.
        if (reconnect && !closing) await ToggleConnectionAsync();
    }

    private void DeleteHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id }) RequestDeleteSubscription(id);
    }

    private void RequestDeleteSubscription(string id)
    {
        if (busy || refreshingSubscription || !SubscriptionLibrary.Entries(saved).Any(s => s.Id == id)) return;
        ShowMessage(L10n.Text("Удалить подписку?"), L10n.Text("Будут удалены серверы, избранное и история этой подписки. Если она подключена, соединение отключится."));
        // ConfirmDeleteSubscription reads this id when the user confirms in the modal.
        pendingDeleteId = id;
        ModalDeleteButton.Content = L10n.Text("Удалить подписку"); ModalDeleteButton.IsVisible = true; ModalAcknowledge.IsVisible = false;
        ModalCancel.IsVisible = true; ModalCancel.Content = L10n.Text("Отменить"); ModalCancel.Focus();
    }

    private async void ConfirmDeleteSubscription(object? sender, RoutedEventArgs e)
    {
        var id = pendingDeleteId;
        if (id == null || busy || refreshingSubscription) return;
        await (activeOperation = DeleteSubscriptionAsync(id));
    }

    private async Task DeleteSubscriptionAsync(string id)
    {
        ModalDeleteButton.IsEnabled = false; SetBusy(true);
        try
        {
            // Only deleting the active subscription stops the connection; other subscriptions are
            // removed while it stays up.
            if (id == saved.ActiveSubscriptionId) { wantsConnection = false; resumeCancellation?.Cancel(); await engine.DisconnectAsync(); }
            if (closing) return;
            if (CommitPreferences(SubscriptionLibrary.Remove(saved, id))) { measurements.Clear(); ServerSearch.Text = ""; selectedAutomaticallyId = null; selectedAutomaticallyAt = null; SyncSubscriptionControls(); RefreshUi(); Notice.Text = L10n.Text("Выбранная подписка удалена."); }
        }
        catch { Notice.Text = L10n.Text("Не удалось сохранить настройки в профиле Windows."); }
        finally { if (!closing) { SetBusy(false); ModalDeleteButton.IsEnabled = true; DismissModal(null, new RoutedEventArgs()); } }
    }

    private async void RefreshHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || busy || refreshingSubscription) return;
        if (id == saved.ActiveSubscriptionId) { await StartSubscriptionRefresh(SubscriptionRefreshReason.Manual); return; }
        await (subscriptionOperation = RefreshOtherProviderAsync(id));
    }

    private async Task RefreshOtherProviderAsync(string id)
    {
        var target = saved.OtherSubscriptions.FirstOrDefault(s => s.Id == id);
        var url = target?.Snapshot.SubscriptionUrl;
        if (url == null) return;
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        subscriptionCancellation = cancel; refreshingSubscription = true; SetBusy(busy);
        try
        {
            using var downloader = CreateSubscriptionDownloader();
            var downloaded = await Task.Run(() => downloader.DownloadWithFallbackAsync(url, target!.FallbackUrls, cancel.Token), cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            if (closing || suspended) return;
            string? activeId = saved.ActiveSubscriptionId;
            var updated = SubscriptionUpdates.Apply(SubscriptionLibrary.Select(saved, id), downloaded);
            // Selecting activeId again keeps the user's active subscription unchanged; Apply
            // replaced only the target's data.
            if (CommitPreferences(SubscriptionLibrary.Select(updated, activeId))) { RefreshUi(); Notice.Text = L10n.Text("Подписка обновлена."); }
        }
        catch (Exception ex) { if (!closing) Notice.Text = ex is ProfileException ? ex.Message : L10n.Text("Не удалось обновить подписку. Прежний список сохранён."); }
        finally { if (ReferenceEquals(subscriptionCancellation, cancel)) subscriptionCancellation = null; refreshingSubscription = false; if (!closing) SetBusy(busy); }
    }
}
