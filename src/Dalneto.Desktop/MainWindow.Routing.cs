/*
 * Backs the main window's network watching, its link to a support control server and its editing
 * of routing preferences. A five-second timer compares physical network fingerprints and, when one
 * changes, disconnects the engine and resumes it. The support handlers enroll with a server, fetch
 * this device's subscription and send diagnostic reports. The routing handlers rebuild
 * NetworkPolicy or presets and persist them. All of these read and replace the shared `saved`
 * state, and each write goes to `store` before `saved` is reassigned, so a failed save leaves
 * memory and disk agreeing. Flags such as `busy`, `resuming`, `reportOperation` and
 * `updatingRouting` keep these paths from running into each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    #region Network monitor

    /// <summary>
    /// Polling starts only once the window has opened, so the first fingerprint and the timer never
    /// exist before the window is shown.
    /// </summary>
    private void InitializeNetworkMonitoring()
    {
        Opened += (_, _) =>
        {
            // Baseline fingerprint; later ticks compare against it.
            physicalNetwork = PhysicalNetworkMonitor.Fingerprint();
            networkTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(5),
                DispatcherPriority.Background,
                (_, _) =>
                {
                    // While closing or suspended, a tick neither compares nor recovers, so changes
                    // during those periods are not recorded.
                    if (closing || suspended)
                        return;

                    var current = PhysicalNetworkMonitor.Fingerprint();
                    // A null reading is treated as unknown rather than as a change, so a failed
                    // read never triggers recovery on its own.
                    if (current is not null
                        && physicalNetwork is not null
                        && current != physicalNetwork)
                    {
                        // The flag survives across ticks, so a change seen while busy or resuming
                        // is handled on the first later tick when both are clear.
                        pendingNetworkChange = true;
                    }
                    // Keeps the previous baseline when the read fails, so the next good reading is
                    // compared against the last known network.
                    physicalNetwork = current ?? physicalNetwork;

                    if (pendingNetworkChange && !busy && !resuming)
                    {
                        // Cleared before handling: if HandleNetworkChange then returns early (no
                        // wanted connection, or auto-recover off), the change is dropped rather
                        // than retried.
                        pendingNetworkChange = false;
                        HandleNetworkChange();
                    }
                });
            networkTimer.Start();
        };
    }

    /// <summary>
    /// Recovery only runs when the user wants a connection and has AutoRecover on, and no other
    /// operation or shutdown is in progress.
    /// </summary>
    internal void HandleNetworkChange()
    {
        if (closing || suspended || busy || resuming
            || !wantsConnection || !saved.AutoRecover)
        {
            return;
        }

        DiagnosticJournal.Current.Record(DiagnosticCode.NetworkChanged);
        // The task is kept in powerOperation rather than awaited, so the timer callback returns at
        // once.
        powerOperation = RecoverNetworkAsync();
    }

    private async Task RecoverNetworkAsync()
    {
        // Set before any await so the timer and HandleNetworkChange see recovery in progress and
        // do not start a second one.
        resuming = true;
        SetBusy(true);
        try
        {
            await engine.DisconnectAsync();
            await ResumeAsync(null, L10n.Text("смены сети"));
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryFailed, exception);
            // After the window starts closing, the UI is left untouched; the failure is still
            // journaled.
            if (!closing)
            {
                Notice.Text = L10n.Text(
                    "Сеть изменилась. Повторите подключение, когда интернет станет доступен.");
            }
        }
        finally
        {
            // Always cleared, even on failure, so later network changes can trigger recovery
            // again.
            resuming = false;
            if (!closing)
                SetBusy(false);
        }
    }

    #endregion

    #region Diagnostics reports

    private void UpdateDeliveryUi()
    {
        // Linked means both endpoint and token are stored; the device id is not part of this test.
        bool supportLinked = saved.ControlEndpoint is not null
            && saved.ControlToken is not null;

        ReportEndpoint.Text = saved.ControlEndpoint ?? "";
        // IdnHost shows only the host, in ASCII-compatible form, not the full endpoint path.
        ReportDestination.Text = supportLinked
            ? L10n.Format(
                "Получатель: {0}. Отправка только по вашей кнопке.",
                new Uri(saved.ControlEndpoint!).IdnHost)
            : L10n.Text("Сервер поддержки пока не подключён. " +
                "Сохраните ZIP и передайте его вручную.");

        // Visibility follows the link state, while enabling only depends on no report operation
        // running.
        ImportDeviceSubscriptionButton.IsVisible = supportLinked;
        ImportDeviceSubscriptionButton.IsEnabled =
            !reportOperation;

        SendDiagnosticsButton.IsVisible = supportLinked;
        SendDiagnosticsButton.IsEnabled = supportLinked
            && !reportOperation;
        LinkSupportButton.IsEnabled = !reportOperation;
        UnlinkSupportButton.IsVisible = supportLinked;
        UnlinkSupportButton.IsEnabled = !reportOperation;
    }

    /// <summary>
    /// async void event handler; reportOperation doubles as a re-entry guard and as the flag that
    /// disables the support buttons during the call.
    /// </summary>
    private async void LinkSupport(object? sender, RoutedEventArgs e)
    {
        if (reportOperation)
            return;

        reportOperation = true;
        UpdateDeliveryUi();
        try
        {
            // The endpoint is validated and normalized to its absolute form before any network
            // call; a rejection lands in the catch below.
            string endpoint = ControlClient.ValidateEndpoint(
                ReportEndpointInput.Text ?? "").AbsoluteUri;
            string code = ReportCode.Text?.Trim() ?? "";
            // The enrollment code is cleared from the box before the request, so it is gone from
            // the screen whether or not enrollment succeeds.
            ReportCode.Text = "";

            using var client = ControlFactory();
            // Enrollment is abandoned after 20 seconds; the token source is published in
            // reportCancellation only while the call runs.
            using var deadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(20));
            reportCancellation = deadline;
            var enrollment = await client.EnrollAsync(
                endpoint, code, deadline.Token);

            var next = saved with
            {
                ControlEndpoint = endpoint,
                ControlToken = enrollment.AccessToken,
                ControlDeviceId = enrollment.DeviceId
            };
            // Persisted before assignment, so `saved` gains the token only if it reached the
            // store.
            store.Save(next);
            saved = next;
            DiagnosticsStatus.Text = L10n.Text(
                "Служба поддержки подключена. Отчёты отправляются только по вашему действию.");
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.ReportFailed, exception);
            // ProfileException messages are shown as written; any other failure gets a generic
            // hint to check the address and code.
            DiagnosticsStatus.Text = exception is ProfileException
                ? exception.Message
                : L10n.Text("Не удалось подключить поддержку. Проверьте адрес и код.");
        }
        finally
        {
            reportCancellation = null;
            reportOperation = false;
            UpdateDeliveryUi();
        }
    }

    /// <summary>
    /// Fetches this device's subscription URL from the linked server and imports it through the
    /// normal import path.
    /// </summary>
    private async void ImportDeviceSubscription(
        object? sender, RoutedEventArgs e)
    {
        if (reportOperation || busy || closing
            || saved.ControlEndpoint is null
            || saved.ControlToken is null)
        {
            return;
        }

        // Importing is refused while the VPN is connected; the user is asked to stop it first.
        if (engine.State == ConnectionState.Connected)
        {
            ShowMessage(
                L10n.Text("VPN подключён"),
                L10n.Text("Перед добавлением подписки устройства остановите подключение Dalneto."));
            return;
        }

        reportOperation = true;
        UpdateDeliveryUi();
        try
        {
            using var client = ControlFactory();
            using var deadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(20));
            reportCancellation = deadline;
            var access = await client.CheckAccessAsync(
                saved.ControlEndpoint,
                saved.ControlToken,
                deadline.Token);
            // A response for a different device id is rejected, so a subscription meant for
            // another device is not imported.
            if (access.DeviceId != saved.ControlDeviceId)
            {
                throw new ProfileException(L10n.Text(
                    "Ответ не соответствует этому устройству."));
            }
            if (!closing)
            {
                // ImportAsync reports its outcome through lastImportSucceeded and Notice; on
                // failure the status line mirrors Notice's message.
                await ImportAsync(access.SubscriptionUrl);
                DiagnosticsStatus.Text = lastImportSucceeded
                    ? L10n.Text("Подписка устройства добавлена.")
                    : Notice.Text;
            }
        }
        catch (Exception exception)
        {
            // During shutdown the error is swallowed without touching controls.
            if (!closing)
            {
                DiagnosticsStatus.Text = exception is ProfileException
                    ? exception.Message
                    : L10n.Text("Не удалось получить подписку. Проверьте связь и синхронизацию узла.");
            }
        }
        finally
        {
            reportCancellation = null;
            reportOperation = false;
            if (!closing)
                UpdateDeliveryUi();
        }
    }

    private async void SendDiagnostics(object? sender, RoutedEventArgs e)
    {
        // Requires a previewed report and a complete link; otherwise the click is ignored.
        if (reportOperation || diagnosticPreview is null
            || saved.ControlEndpoint is null || saved.ControlToken is null)
        {
            return;
        }

        // The report, endpoint and token are captured before the await, so the request uses the
        // values current at click time.
        var report = diagnosticPreview;
        string endpoint = saved.ControlEndpoint;
        string token = saved.ControlToken;
        reportOperation = true;
        UpdateDeliveryUi();
        try
        {
            using var client = ControlFactory();
            using var deadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(20));
            reportCancellation = deadline;
            string reference = await client.SendReportAsync(
                endpoint, token, report, deadline.Token);
            DiagnosticJournal.Current.Record(DiagnosticCode.ReportSent);
            // Shows the first eight characters of the returned reference in upper case, e.g.
            // "3f9a0c17e2…" becomes "3F9A0C17".
            DiagnosticsStatus.Text = L10n.Format(
                "Отчёт отправлен. Номер обращения: {0}.",
                reference[..8].ToUpperInvariant());
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.ReportFailed, exception);
            DiagnosticsStatus.Text = exception is ProfileException
                ? exception.Message
                : L10n.Text("Отправить не удалось. Сохраните отчёт и передайте его вручную.");
        }
        finally
        {
            reportCancellation = null;
            reportOperation = false;
            UpdateDeliveryUi();
        }
    }

    /// <summary>
    /// Removes endpoint, token and device id together; unlinking is local and makes no request to
    /// the server.
    /// </summary>
    private void UnlinkSupport(object? sender, RoutedEventArgs e)
    {
        if (reportOperation)
            return;

        var next = saved with
        {
            ControlEndpoint = null,
            ControlToken = null,
            ControlDeviceId = null
        };
        try
        {
            // On a failed save `saved` keeps the old link, so the UI stays linked and the user can
            // retry.
            store.Save(next);
            saved = next;
            UpdateDeliveryUi();
            DiagnosticsStatus.Text = L10n.Text(
                "Служба поддержки отключена на этом устройстве.");
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.StoreFailed, exception);
            DiagnosticsStatus.Text = L10n.Text(
                "Не удалось сохранить изменение. Попробуйте ещё раз.");
        }
    }

    #endregion

    #region Individual routing

    /// <summary>
    /// Single point for persisting preferences: returns false and leaves `saved` unchanged when the
    /// store throws, after journaling and setting Notice.
    /// </summary>
    private bool CommitPreferences(SavedState next)
    {
        try
        {
            store.Save(next);
            saved = next;
            return true;
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.StoreFailed, exception);
            Notice.Text = L10n.Text("Не удалось сохранить изменения. Предыдущие настройки сохранены.");
            return false;
        }
    }

    private void InitializeRouting()
    {
        // The same array feeds both action boxes; its order (VPN, direct, block) must match the
        // RouteAction values that SelectedIndex is cast to when rules are added.
        string[] actions =
        [
            L10n.Text("Через VPN"), L10n.Text("Напрямую"), L10n.Text("Блокировать")
        ];
        DomainAction.ItemsSource = actions;
        ApplicationAction.ItemsSource = actions;
        DomainAction.SelectedIndex = 0;
        ApplicationAction.SelectedIndex = 0;
        // Item order must match DnsProfile values, since SelectedIndex is cast to and from
        // DnsProfile when the list is filled, previewed and saved.
        DnsSelector.ItemsSource = new[]
        {
            L10n.Text("DNS провайдера"), "Cloudflare", "Quad9", "AdGuard DNS",
            L10n.Text("Свой DNS")
        };
        UpdateRoutingUi();
    }

    private void UpdateRoutingUi()
    {
        // Can run before the controls exist; nothing is updated then.
        if (DnsSelector is null)
            return;
        // Suppresses the selection and toggle handlers while controls are filled from `saved`, so
        // refreshing the UI does not save or redraw drafts.
        updatingRouting = true;
        try
        {
            HealthEndpointsTitle.Text = L10n.Text("Адреса проверки интернета");
            HealthEndpointsHelp.Text = L10n.Text(
                "До двух HTTPS-адресов вашего провайдера, по одному на строку. " +
                "Они должны отвечать HTTP 204. Без ключей и параметров. " +
                "Затем проверяются Cloudflare и Google.");
            SaveHealthEndpointsButton.Content = L10n.Text("Сохранить настройки");
            // Leaves the text alone while the user is typing in it, so a refresh does not wipe an
            // unsaved edit.
            if (!HealthEndpointsInput.IsFocused)
            {
                HealthEndpointsInput.Text = string.Join(
                    "\n", saved.NetworkPolicy.HealthCheckUrls);
            }
            DnsSelector.SelectedIndex = (int)saved.NetworkPolicy.Dns;
            CustomDnsIp.Text = saved.NetworkPolicy.Dns == DnsProfile.Custom
                ? saved.NetworkPolicy.CustomDnsIp ?? ""
                : "";
            DnsHelp.Text = L10n.Text(
                "Выберите, кто будет находить адреса сайтов. В TUN настройка действует " +
                "для устройства, в Прокси — для запросов, обрабатываемых клиентом.");
            // One box shows the custom server: the saved address first, then the host, then the
            // IP, falling back to empty.
            CustomDnsHost.Text = saved.NetworkPolicy.CustomDnsAddress
                                 ?? saved.NetworkPolicy.CustomDnsHost
                                 ?? saved.NetworkPolicy.CustomDnsIp
                                 ?? "";
            CustomDnsHost.PlaceholderText = L10n.Text("IP DNS или HTTPS-ссылка DoH");
            CustomDnsIp.PlaceholderText = L10n.Text("IP для подключения к DoH");
            DnsCustomHelp.Text = L10n.Text(
                "Пример: 9.9.9.9 или https://dns.quad9.net/dns-query. " +
                "Для DoH с доменным именем также укажите IP: это исключает дополнительный запрос к системному DNS.");
            OverrideProvider.IsChecked = saved.NetworkPolicy.OverrideProviderSettings;
            BlockAds.IsChecked = saved.NetworkPolicy.BlockAdvertising;
            ProtocolFallbackToggle.IsChecked = saved.ProtocolFallback;
            DomainRules.ItemsSource = saved.NetworkPolicy.Domains
                .Select(r => new RuleItem(r.Domain, r.Domain + " · " + ActionName(r.Action)))
                .ToArray();
            ApplicationRules.ItemsSource = saved.NetworkPolicy.Applications
                .Select(r => new RuleItem(r.Path, Path.GetFileName(r.Path) + " · " + ActionName(r.Action)))
                .ToArray();
            // The selected preset is remembered by id across the rebuild; if it no longer exists,
            // FindIndex gives -1 and Math.Max selects the first item.
            string? selected = (PresetSelector.SelectedItem as PresetItem)?.Id;
            PresetSelector.ItemsSource = saved.Presets
                .Select(p => new PresetItem(p.Id, p.Name)).ToArray();
            PresetSelector.SelectedIndex = Math.Max(0,
                saved.Presets.FindIndex(p => p.Id == selected));
            CustomDnsPanel.IsVisible = saved.NetworkPolicy.Dns == DnsProfile.Custom;
            // Runs last so the panel visibility and enabled states reflect the freshly set
            // selector and ad-blocking box.
            UpdateDnsDraftUi();
        }
        finally
        {
            updatingRouting = false;
        }
    }

    /// <summary>
    /// Any value other than Direct or Block is labelled as going through the VPN.
    /// </summary>
    private static string ActionName(RouteAction action)
        => action switch
        {
            RouteAction.Direct => L10n.Text("напрямую"),
            RouteAction.Block => L10n.Text("блокировать"),
            _ => L10n.Text("через VPN")
        };

    /// <summary>
    /// Policy edits are allowed only when idle and fully disconnected or in error; otherwise the
    /// user is told to stop the connection and false is returned.
    /// </summary>
    private bool CanEditPolicy()
    {
        if (!busy && !closing
            && engine.State is ConnectionState.Disconnected or ConnectionState.Error)
        {
            return true;
        }
        Notice.Text = L10n.Text(
            "Остановите соединение перед изменением маршрутов или профиля.");
        return false;
    }

    /// <summary>
    /// Validation runs before saving, and anything it throws reaches the caller. Measurements are
    /// cleared only after a successful save, since they were taken under the old policy.
    /// </summary>
    private void SavePolicy(NetworkPolicy policy)
    {
        var next = saved with { NetworkPolicy = policy.Validate() };
        if (!CommitPreferences(next))
            return;
        measurements.Clear();
        UpdateRoutingUi();
    }

    private void AddDomain(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
            return;
        try
        {
            // SelectedIndex -1 (nothing selected) is clamped to 0, so the rule defaults to VPN.
            var rule = new DomainRoute(
                NetworkPolicy.NormalizeDomain(DomainInput.Text ?? ""),
                (RouteAction)Math.Max(0, DomainAction.SelectedIndex));
            // Any rule for the same normalized domain is replaced and the new one appended, e.g.
            // adding "example.com" as Block removes its earlier Direct rule.
            SavePolicy(saved.NetworkPolicy with
            {
                Domains = saved.NetworkPolicy.Domains.Where(r => r.Domain != rule.Domain)
                    .Append(rule).ToList()
            });
            // The input is cleared only after a successful call; a ProfileException keeps the text
            // for correction.
            DomainInput.Text = "";
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
    }

    private void RemoveDomain(object? sender, RoutedEventArgs e)
    {
        // item.Key holds the domain the rule was displayed for.
        if (!CanEditPolicy() || DomainRules.SelectedItem is not RuleItem item)
            return;
        SavePolicy(saved.NetworkPolicy with
        {
            Domains = saved.NetworkPolicy.Domains.Where(r => r.Domain != item.Key).ToList()
        });
    }

    /// <summary>
    /// When set, this replaces the system file dialog as the source of the application path.
    /// </summary>
    internal Func<Task<string?>>? ApplicationPicker { get; set; }

    private async void AddApplication(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
            return;
        try
        {
            // Non-local picks make TryGetLocalPath return null, which is treated like a cancelled
            // dialog.
            string? path = ApplicationPicker is null
                ? (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = L10n.Text("Выбрать приложение"), AllowMultiple = false,
                        FileTypeFilter =
                        [
                            new FilePickerFileType(L10n.Text("Приложение Windows"))
                            {
                                Patterns = ["*.exe"]
                            }
                        ]
                    })).FirstOrDefault()?.TryGetLocalPath()
                : await ApplicationPicker();
            // Checked again after the dialog closes, because a connection may have started while
            // it was open.
            if (path is null || !CanEditPolicy())
                return;
            var rule = new AppRoute(
                path, (RouteAction)Math.Max(0, ApplicationAction.SelectedIndex));
            // Paths are compared case-insensitively, so "C:\App.exe" and "c:\app.exe" yield one
            // rule.
            SavePolicy(saved.NetworkPolicy with
            {
                Applications = saved.NetworkPolicy.Applications
                    .Where(r => !r.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                    .Append(rule).ToList()
            });
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
        catch
        {
            Notice.Text = L10n.Text("Не удалось выбрать приложение.");
        }
    }

    private void RemoveApplication(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy() || ApplicationRules.SelectedItem is not RuleItem item)
            return;
        // Removal compares the stored path exactly, which matches because Key was taken from that
        // same stored path.
        SavePolicy(saved.NetworkPolicy with
        {
            Applications = saved.NetworkPolicy.Applications
                .Where(r => r.Path != item.Key).ToList()
        });
    }

    private void DnsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Both draft handlers check their target control for null because they can fire before
        // every control has been created.
        if (!updatingRouting && CustomDnsPanel is not null)
            UpdateDnsDraftUi();
    }

    private void DnsAdvertisingChanged(object? sender, RoutedEventArgs e)
    {
        if (!updatingRouting && DnsStatus is not null)
            UpdateDnsDraftUi();
    }

    /// <summary>
    /// Updates only the on-screen draft; nothing is saved until SaveDnsPolicy. When ad blocking is
    /// ticked, the server choice is disabled, since AdGuard DNS is used instead.
    /// </summary>
    private void UpdateDnsDraftUi()
    {
        CustomDnsPanel.IsVisible = DnsSelector.SelectedIndex == (int)DnsProfile.Custom;
        DnsSelector.IsEnabled = !(BlockAds.IsChecked ?? false);
        CustomDnsPanel.IsEnabled = !(BlockAds.IsChecked ?? false);
        DnsStatus.Text = L10n.Text((BlockAds.IsChecked ?? false)
            ? "Блокировка рекламы использует AdGuard DNS вместо выбранного сервера."
            : "Обычный DNS не шифруется сам по себе. DoH шифрует запросы. DNS браузера и прямые маршруты могут работать отдельно.");
    }

    private void SaveRoutingOverrides(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
            return;
        SavePolicy(saved.NetworkPolicy with
        {
            OverrideProviderSettings = OverrideProvider.IsChecked ?? false
        });
    }

    private void SaveHealthEndpoints(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
            return;
        try
        {
            // Splitting on both '\r' and '\n' with empty entries removed handles Windows line
            // endings, e.g. "a\r\nb" yields ["a", "b"].
            SavePolicy(saved.NetworkPolicy with
            {
                HealthCheckUrls = (HealthEndpointsInput.Text ?? "")
                    .Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries
                        | StringSplitOptions.TrimEntries).ToList()
            });
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
        }
    }

    private void SaveDnsPolicy(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
        {
            // The refusal is repeated next to the DNS controls, where the user clicked.
            DnsStatus.Text = Notice.Text;
            return;
        }
        try
        {
            var selected = (DnsProfile)Math.Max(0, DnsSelector.SelectedIndex);
            var policy = saved.NetworkPolicy with
            {
                Dns = selected,
                CustomDnsAddress = CustomDnsHost.Text,
                CustomDnsIp = CustomDnsIp.Text,
                CustomDnsHost = null,
                BlockAdvertising = BlockAds.IsChecked ?? false
            };
            if (CommitPreferences(saved with { NetworkPolicy = policy.Validate() }))
            {
                // Same follow-up as SavePolicy, with a DNS-specific confirmation added on success.
                measurements.Clear();
                UpdateRoutingUi();
                DnsStatus.Text = L10n.Text(
                    "DNS сохранён. Он будет применён при следующем подключении; остальные правила подписки сохранены.");
            }
            else
            {
                DnsStatus.Text = Notice.Text;
            }
        }
        catch (ProfileException exception)
        {
            Notice.Text = exception.Message;
            DnsStatus.Text = exception.Message;
        }
    }

    private void ProtocolFallbackChanged(object? sender, RoutedEventArgs e)
    {
        // Saved only on user toggles; programmatic changes during loading or a UI refresh are
        // ignored. Unlike policy edits, this is allowed while connected.
        if (!loading && !updatingRouting)
            CommitPreferences(saved with
                { ProtocolFallback = ProtocolFallbackToggle.IsChecked ?? false });
    }

    private void SavePreset(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy())
            return;
        string? name = SubscriptionMetadata.NormalizeName(PresetName.Text);
        if (name is null)
        {
            Notice.Text = L10n.Text("Введите название профиля.");
            return;
        }
        // A name matching an existing preset regardless of case reuses that preset's id, so saving
        // overwrites it instead of adding a duplicate.
        var existing = saved.Presets.FirstOrDefault(p =>
            p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The limit of 12 applies only to new names: with 12 stored, a new name is refused while
        // an existing name is still replaced.
        if (existing is null && saved.Presets.Count >= 12)
        {
            Notice.Text = L10n.Text("Можно сохранить до 12 профилей.");
            return;
        }
        // Snapshot of the current mode, LAN bypass, selection settings, validated policy and
        // active subscription and server; a new preset gets a 32-hex-digit GUID id.
        var preset = new ConnectionPreset(
            existing?.Id ?? Guid.NewGuid().ToString("N"), name, saved.Mode,
            saved.BypassLan, saved.AutomaticSelection, saved.NetworkPolicy.Validate(),
            saved.ActiveSubscriptionId, saved.SelectedId);
        if (!CommitPreferences(saved with
        {
            Presets = saved.Presets.Where(p => p.Id != preset.Id).Append(preset).ToList()
        }))
        {
            return;
        }
        UpdateRoutingUi();
        Notice.Text = L10n.Text("Профиль сохранён.");
    }

    #endregion
}
