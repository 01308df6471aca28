/*
 * Brings subscription links in from a browser handler or a QR image, and runs network checks from
 * the settings screen. Both import paths only open the modal with ModalInput filled in, and the
 * Add action in that modal performs the import. The IPv4/IPv6 check and the captive-portal check
 * share inspectionCancellation. While it is set, the portal check will not start, and pressing the
 * network check again cancels whichever check is running. After each await the closing flag is
 * checked again, so results are not written to a window that is shutting down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When set, this supplies the image bytes instead of the system file dialog; a null result
    /// ends the import quietly.
    /// </summary>
    internal Func<Task<byte[]?>>? QrPicker { get; set; }

    private void InitializeImports()
    {
        BrowserImportToggle.IsChecked = saved.BrowserImport;
    }

    internal void ReceiveBrowserImport(string link)
    {
        if (closing) return;
        // The window is brought forward before any check so that the message or modal below is
        // seen.
        Show(); Activate();
        if (!saved.BrowserImport) { ShowMessage(L10n.Text("Импорт из браузера отключён"), L10n.Text("Разрешите импорт ссылок в настройках приложения.")); return; }
        if (busy || engine.State is ConnectionState.Connecting or ConnectionState.Disconnecting) { ShowMessage(L10n.Text("Импорт подписки"), L10n.Text("Остановите соединение Dalneto и повторите открытие ссылки.")); return; }
        try
        {
            var uri = BrowserImport.Parse(link);
            // IdnHost gives the host in its ASCII (Punycode) form, so the user sees the host as
            // encoded for DNS rather than in Unicode letters.
            PresentModal(L10n.Text("Подписка из браузера"), L10n.Format("Источник: {0}. Проверьте провайдера и нажмите «Добавить».", new Uri(uri).IdnHost), true);
            ModalInput.Text = uri;
        }
        catch (ProfileException ex) { ShowMessage(L10n.Text("Не удалось открыть ссылку"), ex.Message); }
    }

    private void BrowserImportChanged(object? sender, RoutedEventArgs e)
    {
        // loading is set whenever the toggle is reset in code below, so those resets do not
        // re-enter this handler.
        if (loading) return;
        bool enabled = BrowserImportToggle.IsChecked == true;
        try
        {
            RegisterBrowserImport(enabled);
            // The handler is registered before saving; if saving fails, the registration is
            // reversed and the toggle returns to the saved value.
            if (!CommitPreferences(saved with { BrowserImport = enabled })) { RegisterBrowserImport(!enabled); loading = true; BrowserImportToggle.IsChecked = saved.BrowserImport; loading = false; }
        }
        catch (ProfileException ex) { loading = true; BrowserImportToggle.IsChecked = saved.BrowserImport; loading = false; Notice.Text = ex.Message; }
        catch { loading = true; BrowserImportToggle.IsChecked = saved.BrowserImport; loading = false; Notice.Text = L10n.Text("Windows не разрешила изменить обработчик ссылок."); }
    }

    private async void ImportQr(object? sender, RoutedEventArgs e)
    {
        if (busy || qrReading || closing) return;
        qrReading = true;
        try
        {
            var picker = QrPicker;
            byte[]? bytes = picker != null ? await picker() : null;
            if (picker == null)
            {
                var picked = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = L10n.Text("QR-код подписки"), AllowMultiple = false, FileTypeFilter = new[] { new FilePickerFileType(L10n.Text("Изображения")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } } } })).FirstOrDefault();
                if (picked == null) return;
                await using var input = await picked.OpenReadAsync();
                using var output = new MemoryStream();
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    // The limit is 8 × 1024 × 1024 bytes and is checked before writing. With
                    // 8,384,000 bytes held, a full 8,192-byte read makes 8,392,192 and stops the
                    // import, while a 4,000-byte read gives 8,388,000 and is kept.
                    if (output.Length + read > 8_388_608) throw new ProfileException(L10n.Text("Изображение должно быть меньше 8 МБ."));
                    output.Write(buffer, 0, read);
                }
                bytes = output.ToArray();
            }
            if (bytes == null || closing) return;
            // Decoding runs on the thread pool to keep the window responsive.
            string uri = await Task.Run(() => QrImport.Decode(bytes));
            // State may have changed during the picker and the decode, so busy and the connection
            // state are checked again.
            if (closing || busy) return;
            if (engine.State is ConnectionState.Connecting or ConnectionState.Disconnecting)
            {
                ShowMessage(L10n.Text("Импорт QR"), L10n.Text("Остановите соединение перед добавлением подписки.")); return;
            }
            PresentModal(L10n.Text("Подписка из QR"), L10n.Text("QR прочитан на вашем устройстве. Нажмите «Добавить», чтобы импортировать подписку."), true);
            ModalInput.Text = uri;
        }
        catch (ProfileException ex) { if (!closing) Notice.Text = ex.Message; }
        catch { if (!closing) Notice.Text = L10n.Text("Не удалось прочитать QR-код."); }
        finally { qrReading = false; }
    }

    private async void InspectNetwork(object? sender, RoutedEventArgs e)
    {
        // A press while any check is running acts as Stop; the running check then ends in its
        // cancellation catch.
        if (inspectionCancellation != null) { inspectionCancellation.Cancel(); return; }
        // The timeout source doubles as the stop source, so a manual stop and the 15-second limit
        // report the same message.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        inspectionCancellation = timeout;
        NetworkCheckButton.Content = L10n.Text("Остановить проверку");
        NetworkCheckResult.Text = L10n.Text("Проверяем IPv4 и IPv6…");
        try
        {
            using var client = InspectionClient();
            // Four queries run in parallel under one 15-second limit: the Windows route and the
            // Dalneto route, each for IPv4 and IPv6. The result indexes follow this order.
            var addresses = await Task.WhenAll(NetworkInspection.PublicAddressAsync(client, false, timeout.Token), NetworkInspection.PublicAddressAsync(client, true, timeout.Token), engine.QueryPublicAddressAsync(false, timeout.Token), engine.QueryPublicAddressAsync(true, timeout.Token));
            if (closing) return;
            NetworkCheckResult.Text = L10n.Format("Маршрут Windows · IPv4: {0}\nМаршрут Windows · IPv6: {1}\nЧерез Dalneto · IPv4: {2}\nЧерез Dalneto · IPv6: {3}", ResultOrUndetermined(addresses[0]), ResultOrUndetermined(addresses[1]), ResultOrUndetermined(addresses[2]), ResultOrUndetermined(addresses[3]));
            // DNS servers come from adapters that are up and not loopback, with duplicates removed
            // and at most 12 shown.
            string[] dns = await Task.Run(() => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback).SelectMany(n => n.GetIPProperties().DnsAddresses).Select(a => a.ToString()).Distinct().Take(12).ToArray());
            if (!closing) DnsCheckResult.Text = L10n.Format("DNS, указанные Windows: {0}. Это настройки адаптеров, а не подтверждение отсутствия утечки.", dns.Length == 0 ? L10n.Text("не определены") : string.Join(", ", dns));
        }
        catch (OperationCanceledException) { if (!closing) NetworkCheckResult.Text = L10n.Text("Проверка остановлена или истекло время ожидания."); }
        catch { if (!closing) NetworkCheckResult.Text = L10n.Text("Не удалось завершить проверку. Текущее соединение сохранено."); }
        finally { inspectionCancellation = null; if (!closing) NetworkCheckButton.Content = L10n.Text("Проверить IPv4 и IPv6"); }
    }

    private async void CheckCaptivePortal(object? sender, RoutedEventArgs e)
    {
        // Unlike the network check, this does not cancel a running inspection; it simply refuses
        // to start.
        if (inspectionCancellation != null || closing) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        inspectionCancellation = timeout;
        PortalCheckButton.IsEnabled = false;
        PortalOpenButton.IsVisible = false;
        // Cleared first so the open button never reuses an address from an earlier check.
        portalAddress = null;
        PortalResultText.Text = L10n.Text("Проверяем доступ к странице входа…");
        try
        {
            using var client = InspectionClient();
            var result = await NetworkInspection.CheckPortalAsync(client, timeout.Token);
            if (closing) return;
            portalAddress = result.SignIn;
            // For SignInRequired only the scheme, host and port of the sign-in address are shown,
            // as GetLeftPart(UriPartial.Authority) drops the path and query.
            PortalResultText.Text = result.Status switch
            {
                PortalStatus.Internet => L10n.Text("Проверочный адрес доступен. Страница входа в сеть не обнаружена."),
                PortalStatus.SignInRequired => L10n.Text("Сеть может требовать входа. ") + (portalAddress == null ? L10n.Text("Откройте страницу входа в настройках Wi-Fi.") : L10n.Text("Адрес страницы: ") + portalAddress.GetLeftPart(UriPartial.Authority)),
                _ => L10n.Text("Состояние сети не определено. Проверьте Wi-Fi и доступ к интернету.")
            };
            // The open button appears only when the check returned a sign-in address.
            PortalOpenButton.IsVisible = portalAddress != null;
        }
        catch (OperationCanceledException) { if (!closing) PortalResultText.Text = L10n.Text("Проверка остановлена."); }
        catch { if (!closing) PortalResultText.Text = L10n.Text("Не удалось проверить доступ к сети."); }
        finally { inspectionCancellation = null; if (!closing) PortalCheckButton.IsEnabled = true; }
    }

    private void OpenPortal(object? sender, RoutedEventArgs e)
    {
        if (portalAddress != null)
            try { OpenSupportLink(portalAddress); }
            catch { PortalResultText.Text = L10n.Text("Не удалось открыть браузер."); }
    }

    /// <summary>
    /// Both test pages are fixed addresses opened in the browser through OpenSupportLink.
    /// </summary>
    private void OpenDnsTest(object? sender, RoutedEventArgs e) => OpenInspectionPage("https://browserleaks.com/dns");
    private void OpenRtcTest(object? sender, RoutedEventArgs e) => OpenInspectionPage("https://browserleaks.com/webrtc");

    private void OpenInspectionPage(string url)
    {
        try { OpenSupportLink(new Uri(url)); }
        catch { NetworkCheckResult.Text = L10n.Text("Не удалось открыть браузер."); }
    }
}
