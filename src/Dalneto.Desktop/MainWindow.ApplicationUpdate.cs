/*
 * Offers, prepares and installs application updates for the main window. An update is prepared
 * either by passing the offer's envelope to UpdateCoordinator.PrepareAsync, or from a signed JSON
 * envelope and a zip package that the user picks. updateCancellation serves as the in-progress
 * flag: both preparation paths refuse to start while it is set, they clear it in finally, and the
 * cancel button cancels it. A successful preparation stores preparedUpdate, which enables
 * installation. SetUpdateBusy keeps the buttons consistent with these fields.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using ZXing;
using ZXing.Common;
using SkiaSharp;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The offer is shown only when the window is idle and no modal is open; otherwise it stays in
    /// pendingUpdateOffer for a later call. Moving it into currentUpdateOffer lets the modal's
    /// buttons act on it.
    /// </summary>
    internal void TryPresentUpdateOffer()
    {
        if (closing || busy || suspended || ModalOverlay.IsVisible || pendingUpdateOffer is not { } offer)
        {
            return;
        }

        pendingUpdateOffer = null;
        currentUpdateOffer = offer;
        PresentModal(L10n.Format("Доступна Dalneto {0}", offer.Manifest.Version),
            L10n.Text("Рекомендуем установить новую версию: она содержит исправления и улучшения. Перед установкой можно ознакомиться с изменениями."),
            false);
        ModalIcon.Kind = "download";
        ModalUpdateArea.IsVisible = true;
        ModalChangesButton.Content = L10n.Text("Что изменилось — на сайте");
        ModalUpdateButton.Content = L10n.Text("Скачать обновление");
        ModalUpdateNotes.Text = string.IsNullOrWhiteSpace(offer.Manifest.Notes)
            ? L10n.Text("Издатель не добавил описание изменений.") : offer.Manifest.Notes;
        // Each button appears only when the manifest supplies its URL. Focus goes to the download
        // button when there is one, otherwise to the dismiss button.
        ModalChangesButton.IsVisible = offer.Manifest.ChangelogUrl is not null;
        ModalUpdateButton.IsVisible = offer.Manifest.Url is not null;
        ModalAcknowledge.Content = L10n.Text("Позже");
        ModalAcknowledge.Classes.Set("primary", false);
        if (offer.Manifest.Url is not null)
        {
            ModalUpdateButton.Focus();
        }
        else
        {
            ModalAcknowledge.Focus();
        }
    }

    private async void DownloadOfferedUpdate(object? sender, RoutedEventArgs e)
    {
        var offer = currentUpdateOffer; if (offer is null || updateCancellation is not null || closing) return;
        // Dismissing the modal first lets the confirmation below appear, because ShowMessage is
        // skipped while ModalOverlay is visible. The timeout source is the one
        // CancelApplicationUpdate cancels.
        DismissModal(null, new()); using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        try
        {
            updateCancellation = timeout; SetUpdateBusy(true); AppUpdateStatus.Text = L10n.Text("Скачиваем и проверяем обновление…");
            // offer is a nullable value, so its envelope is read through Value. A null package
            // path is what separates this call from the manual path.
            preparedUpdate = await UpdateCoordinator.PrepareAsync(offer.Value.Envelope, null, timeout.Token);
            InstallUpdateButton.IsEnabled = true; AppUpdateStatus.Text = L10n.Format("Версия {0} готова. Отключите соединение перед установкой.", preparedUpdate.Version);
            if (!closing && !ModalOverlay.IsVisible) ShowMessage(L10n.Text("Обновление готово"), AppUpdateStatus.Text);
        }
        catch (ProfileException exception) { AppUpdateStatus.Text = exception.Message; }
        catch (OperationCanceledException) { AppUpdateStatus.Text = L10n.Text("Подготовка обновления отменена."); }
        catch { AppUpdateStatus.Text = L10n.Text("Не удалось подготовить обновление. Текущая версия сохранена."); }
        finally { updateCancellation = null; if (!closing) SetUpdateBusy(false); }
    }

    private void OpenUpdateChanges(object? sender, RoutedEventArgs e)
    {
        var changelog = currentUpdateOffer?.Manifest.ChangelogUrl; if (changelog is null) return;
        try { OpenSupportLink(SubscriptionClient.ValidateUrl(changelog)); }
        catch { ModalStatus.Text = L10n.Text("Не удалось открыть страницу изменений. Попробуйте позже."); }
    }

    /// <summary>
    /// Returning early because a picker was cancelled still runs finally, which clears
    /// updateCancellation and the busy state.
    /// </summary>
    private async void OpenUpdatePackage(object? sender, RoutedEventArgs e)
    {
        if (updateCancellation is not null || closing) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        try
        {
            updateCancellation = timeout;
            SetUpdateBusy(true);
            var envelope = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L10n.Text("Подписанный документ обновления"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(L10n.Text("Подпись обновления")) { Patterns = ["*.json"] }]
            }); var envelopePath = envelope.FirstOrDefault()?.TryGetLocalPath(); if (envelopePath is null) return;
            // Envelopes over 512 KiB (524,288 bytes) are rejected before they are read.
            if (new FileInfo(envelopePath).Length > 512 * 1024) throw new ProfileException(L10n.Text("Документ обновления слишком большой."));
            var envelopeText = await File.ReadAllTextAsync(envelopePath, timeout.Token);
            // The return value is discarded, so this call matters only through an exception. It
            // runs before the package picker opens, so a failure ends the flow without asking for
            // the zip.
            SignedDocuments.Release(envelopeText, Branding.PublicKey, ProductIdentity.Current.AppId, UpdateCoordinator.CurrentVersion, DateTimeOffset.UtcNow, false);
            var packagePicker = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L10n.Text("Архив обновления"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(L10n.Text("Пакет Dalneto")) { Patterns = ["*.zip"] }]
            }); var packagePath = packagePicker.FirstOrDefault()?.TryGetLocalPath(); if (packagePath is null) return;
            preparedUpdate = await UpdateCoordinator.PrepareAsync(envelopeText, packagePath, timeout.Token);
            AppUpdateStatus.Text = L10n.Format("Версия {0} готова. Отключите соединение перед установкой.", preparedUpdate.Version);
            InstallUpdateButton.IsEnabled = true;
        }
        catch (ProfileException exception) { AppUpdateStatus.Text = exception.Message; }
        catch (OperationCanceledException) { AppUpdateStatus.Text = L10n.Text("Подготовка обновления отменена."); }
        catch { AppUpdateStatus.Text = L10n.Text("Не удалось подготовить обновление. Текущая версия сохранена."); }
        finally
        {
            updateCancellation = null;
            if (!closing) SetUpdateBusy(false);
        }
    }

    /// <summary>
    /// Installation is refused while a preparation is running or when nothing is prepared, and it
    /// proceeds only in the Disconnected or Error engine states. quitRequested is set before
    /// Close() so the closing logic sees it.
    /// </summary>
    private void InstallApplicationUpdate(object? sender, RoutedEventArgs e)
    {
        if (preparedUpdate is null || busy || closing || updateCancellation is not null) return;
        if (engine.State is not (ConnectionState.Disconnected or ConnectionState.Error))
        {
            AppUpdateStatus.Text = L10n.Text("Сначала отключите VPN в Dalneto, чтобы установить обновление.");
            return;
        }
        try
        {
            UpdateCoordinator.LaunchHelper(preparedUpdate);
            quitRequested = true;
            Close();
        }
        catch (ProfileException exception) { AppUpdateStatus.Text = exception.Message; }
        catch { AppUpdateStatus.Text = L10n.Text("Windows не разрешила запустить установку. Текущая версия сохранена."); }
    }

    /// <summary>
    /// Does nothing when no preparation is running. Awaits that observe the token end with
    /// OperationCanceledException, which the preparing handler reports as a cancellation.
    /// </summary>
    private void CancelApplicationUpdate(object? sender, RoutedEventArgs e) => updateCancellation?.Cancel();

    /// <summary>
    /// Install is re-enabled only when preparedUpdate exists. A failed attempt does not clear an
    /// earlier prepared update, so that update stays installable.
    /// </summary>
    private void SetUpdateBusy(bool value)
    {
        CheckUpdateButton.IsEnabled = OpenUpdateButton.IsEnabled = !value;
        InstallUpdateButton.IsEnabled = !value && preparedUpdate is not null;
        CancelUpdateButton.IsVisible = value;
        AppUpdateProgress.IsVisible = value;
    }
}
