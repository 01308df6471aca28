using Avalonia.Input;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

/// <summary>Subscriptions and their servers, each handled from the window as a user does it.</summary>
public class SubscriptionTests
{
    [Fact]
    public void AddsThroughDialogClipboardAndHappLinkAndRefusesBadInput() => Ui.Run(async () =>
    {
        // The clipboard returns Ui.Links, so the Import button adds two servers without typing.
        var window = Ui.Open(Ui.NewFolder(), w => w.ClipboardReader = () => Task.FromResult<string?>(Ui.Links));
        try
        {
            Ui.Click(window.ImportButton);
            await Ui.Until(() => window.ServersList.ItemCount == 2);
            Assert.Equal(L10n.Text("Подписка добавлена"), window.ModalTitle.Text);
            Ui.Click(window.ModalAcknowledge);

            // Plain HTTP is refused before any download. The broken vless link gives a notice that
            // only starts with the compatibility text.
            await Ui.ImportAsync(window, "http://example.com/sub");
            Assert.Equal(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."), window.Notice.Text);
            await Ui.ImportAsync(window, "vless://broken");
            Assert.Contains(L10n.Text("Нет совместимых серверов. "), window.Notice.Text);

            await Ui.ImportAsync(window, "happ://add/" + Uri.EscapeDataString(Ui.Stub("/sub")));
            Assert.Equal("Stand-in provider", window.ProviderConnectionName.Text);
            Assert.Equal(2, SubscriptionLibrary.Entries(Ui.Saved(window)).Count);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void ImportsQrImageAndBrowserLink() => Ui.Run(async () =>
    {
        var url = Ui.Stub("/sub");
        // The picker returns a PNG that encodes the address. The decoded text fills the modal
        // input, and the import is then confirmed by hand.
        var window = Ui.Open(Ui.NewFolder(), w => w.QrPicker = () => Task.FromResult<byte[]?>(PlatformTests.QrPng(url, false)));
        try
        {
            Ui.Click(window.ImportQrButton);
            await Ui.Until(() => window.ModalOverlay.IsVisible);
            Assert.Equal(url, window.ModalInput.Text);
            Ui.Click(window.ModalImportButton);
            await Ui.Until(() => window.ServersList.ItemCount == 2);
            Ui.Click(window.ModalAcknowledge);

            // Browser import starts switched off, so the link only opens the "disabled" modal.
            window.ReceiveBrowserImport("happ://add/" + Uri.EscapeDataString(url));
            Assert.Equal(L10n.Text("Импорт из браузера отключён"), window.ModalTitle.Text);
            Ui.Click(window.ModalAcknowledge);
            window.BrowserImportToggle.IsChecked = true;
            // With the default registration, switching the toggle on fails with this message and
            // the toggle turns itself off. A no-op registration lets it stay on, and the next link
            // fills the modal input.
            Assert.Equal(L10n.Text("Windows не разрешила изменить обработчик ссылок."), window.Notice.Text);
            Assert.False(window.BrowserImportToggle.IsChecked);
            window.RegisterBrowserImport = _ => { };
            window.BrowserImportToggle.IsChecked = true;
            window.ReceiveBrowserImport("happ://add/" + Uri.EscapeDataString(url));
            Assert.Equal(url, window.ModalInput.Text);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void SearchesSelectsAndKeepsFavourites() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.ImportAsync(window, Ui.Links);
            // Filtering happens asynchronously, so the count is awaited, first for "shadow" and
            // then for the cleared search.
            window.ServerSearch.Text = "shadow";
            await Ui.Until(() => window.ServersList.ItemCount == 1);
            var found = window.ServersList.Items.Cast<ServerProfile>().Single();
            window.ServerSearch.Text = "";
            await Ui.Until(() => window.ServersList.ItemCount == 2);
            window.ServersList.SelectedItem = window.ServersList.Items.Cast<ServerProfile>().Single(p => p.Id == found.Id);
            Assert.Equal(found.Id, Ui.Saved(window).SelectedId);
            // Ctrl+D marks the selected server as a favourite, and favourites are listed first.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.D, KeyModifiers = KeyModifiers.Control });
            Assert.Equal([found.Id], Ui.Saved(window).FavoriteIds);
            var first = window.ServersList.Items.Cast<ServerProfile>().First();
            Assert.True(first.IsFavorite && first.Id == found.Id);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void RefreshesFromFallbackAndRestoresThePreviousList() => Ui.Run(async () =>
    {
        var main = Ui.Serve("refresh-main", Ui.Links);
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.ImportAsync(window, main);
            // The spare address serves one VMess server, so a refresh from it leaves exactly one
            // item.
            window.FallbackUrlInput.Text = Ui.Serve("refresh-spare", Environment.GetEnvironmentVariable("DALNETO_VMESS")!);
            Ui.Click(Ui.Button(window, "Добавить"));
            // The main address now answers 503 with Retry-After 60, which sends the refresh to the
            // spare address.
            Ui.Serve("refresh-main", "", """{"status": 503, "headers": {"Retry-After": "60"}}""");
            window.SubscriptionClock = () => DateTimeOffset.UtcNow.AddMinutes(1);
            Ui.Click(window.SubscriptionRefreshNow);
            await Ui.Until(() => !window.IsUpdatingSubscription && window.ServersList.ItemCount == 1);
            Assert.Equal(L10n.Text("Подписка обновлена."), window.SubscriptionUpdateStatus.Text);
            Assert.True(window.RestoreSubscriptionButton.IsVisible);

            // Restoring brings the two earlier servers back and stores SubscriptionUpdateHours as
            // 0.
            Ui.Click(window.RestoreSubscriptionButton);
            Assert.Equal(2, window.ServersList.ItemCount);
            Assert.Equal(0, Ui.Saved(window).SubscriptionUpdateHours);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void LibraryChoosesRenamesRestoresMigratesAndDeletes() => Ui.Run(async () =>
    {
        var first = Ui.Serve("library-a", Ui.Links);
        var moved = Ui.Serve("library-moved", Environment.GetEnvironmentVariable("DALNETO_SHADOWSOCKS")!);
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            await Ui.ImportAsync(window, first);
            await Ui.ImportAsync(window, Ui.Stub("/sub"));
            // Index 1 makes the first-imported subscription active, as the saved URL shows.
            window.SubscriptionLibrarySelector.SelectedIndex = 1;
            Assert.Equal(first, Ui.Saved(window).SubscriptionUrl);
            window.SubscriptionNameInput.Text = "Work";
            Ui.Click(Ui.Button(window, "Переименовать"));
            Assert.Equal("Work", SubscriptionLibrary.Entries(Ui.Saved(window))[0].Name);

            // The provider moves the list: the refresh brings a new version and offers the address.
            Ui.Serve("library-a", "", $$$"""{"status": 301, "headers": {"Location": "{{{moved}}}"}}""");
            window.SubscriptionClock = () => DateTimeOffset.UtcNow.AddMinutes(1);
            Ui.Click(window.SubscriptionRefreshNow);
            await Ui.Until(() => !window.IsUpdatingSubscription && window.MigrationOffer.IsVisible);
            Assert.Equal(L10n.Format("По сравнению с этой версией: добавлено {0}, удалено {1}, изменено {2}.", 0, 1, 0), window.HistoryDiffText.Text);
            // Confirming is possible only after the preview finishes. The confirmed address is
            // then stored, and restoring the older version gives two servers again.
            Ui.Click(window.PreviewMigrationButton);
            await Ui.Until(() => window.ConfirmMigrationButton.IsEnabled);
            Ui.Click(window.ConfirmMigrationButton);
            Assert.Equal(moved, Ui.Saved(window).SubscriptionUrl);
            Ui.Click(window.RestoreVersionButton);
            Assert.Equal(2, window.ServersList.ItemCount);

            // The selected inactive subscription is removed only after the modal's delete button,
            // leaving one entry.
            window.InactiveSubscriptions.SelectedIndex = 0;
            Ui.Click(Ui.Button(window, "Удалить выбранную подписку"));
            Ui.Click(window.ModalDeleteButton);
            await Ui.Until(() => !window.ModalOverlay.IsVisible);
            Assert.Single(SubscriptionLibrary.Entries(Ui.Saved(window)));
        }
        finally { await Ui.CloseAsync(window); }
    });
}
