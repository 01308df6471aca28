/*
 * Drives the main window's settings, tray, update and support features as a user would. Each test
 * opens a window on a new folder through Ui.Open, which can replace pickers, sinks and feeds
 * before the window is used. It then acts on controls and checks both what the window shows and
 * what Ui.Saved reads back as stored settings. Expected texts are built from the Russian source
 * strings through L10n. The window is closed in a finally block, so a failed assertion still
 * releases it.
 */
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

/// <summary>Routing, appearance, behaviour, updates and support, from the window.</summary>
public class SettingsTests
{
    [Fact]
    public void SavesRulesDnsAndPresets() => Ui.Run(async () =>
    {
        // The picker is replaced so that Add Application gets /usr/bin/curl at once, with no file
        // dialog.
        var window = Ui.Open(Ui.NewFolder(), w => w.ApplicationPicker = () => Task.FromResult<string?>("/usr/bin/curl"));
        try
        {
            // The mixed-case input is later expected as "ads.example.com", so the window
            // lower-cases domains before it stores them.
            window.DomainInput.Text = "Ads.Example.COM";
            window.DomainAction.SelectedIndex = (int)RouteAction.Block;
            Ui.Click(window.AddDomainButton);
            Ui.Click(window.AddApplicationButton);
            // Adding an application waits on the picker's task, so the list fills only after that
            // task completes.
            await Ui.Until(() => window.ApplicationRules.ItemCount == 1);
            window.DnsSelector.SelectedIndex = (int)DnsProfile.Custom;
            window.CustomDnsHost.Text = "https://dns.example.net/dns-query";
            Ui.Click(window.SaveDnsButton);
            // A DoH address with a host name is refused until an IP is also given, so only the
            // second save reaches the policy that is checked below.
            Assert.Equal(L10n.Text("Для DoH с доменным именем укажите также его IP."), window.DnsStatus.Text);
            window.CustomDnsIp.Text = "9.9.9.9";
            Ui.Click(window.SaveDnsButton);
            var policy = Ui.Saved(window).NetworkPolicy;
            Assert.Equal([new DomainRoute("ads.example.com", RouteAction.Block)], policy.Domains);
            Assert.Equal("/usr/bin/curl", policy.Applications.Single().Path);
            Assert.Equal(("https://dns.example.net/dns-query", "9.9.9.9"), (policy.CustomDnsAddress, policy.CustomDnsIp));

            // The preset captures the current rules, which include the one blocked domain. After
            // the domain is removed, applying the preset brings back exactly that one rule, and
            // deleting the preset leaves no presets at all.
            window.PresetName.Text = "Home";
            Ui.Click(window.SavePresetButton);
            window.DomainRules.SelectedIndex = 0;
            Ui.Click(window.RemoveDomainButton);
            Ui.Click(window.ApplyPresetButton);
            Assert.Single(Ui.Saved(window).NetworkPolicy.Domains);
            Ui.Click(window.DeletePresetButton);
            Assert.Empty(Ui.Saved(window).Presets);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void ChangesThemeLanguageContrastAndMotion() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            // Index 1 shows the untranslated source texts and index 2 shows the catalog
            // translations. Only the second choice is left stored, as "en".
            window.LanguageSelector.SelectedIndex = 1;
            Assert.Equal("Подключение", window.PageTitle.Text);
            Assert.Equal("Не подключено", window.TopState.Text);
            window.LanguageSelector.SelectedIndex = 2;
            Assert.Equal(L10n.Catalog["Подключение"], window.PageTitle.Text);
            Assert.Equal(L10n.Catalog["Не подключено"], window.TopState.Text);
            Assert.Equal(L10n.Catalog["Светлая"], ((string[])window.ThemeSelector.ItemsSource!)[1]);
            Assert.Equal("en", Ui.Saved(window).Language);

            // The dark theme sets the window's requested variant, marks the quick dark button
            // "selected" and gives the connection card a gradient whose first stop is checked.
            window.ThemeSelector.SelectedIndex = (int)AppTheme.Dark;
            Assert.Equal(ThemeVariant.Dark, window.RequestedThemeVariant);
            Assert.Contains("selected", window.QuickDarkTheme.Classes);
            Assert.Equal(Color.Parse("#1B2643"), ((LinearGradientBrush)window.ConnectionCard.Background!).GradientStops[0].Color);
            // High contrast replaces the gradient with a solid black brush, which is why the cast
            // changes from LinearGradientBrush to ISolidColorBrush.
            window.HighContrastToggle.IsChecked = true;
            Assert.Contains("high-contrast", window.Classes);
            Assert.Equal(Colors.Black, ((ISolidColorBrush)window.ConnectionCard.Background!).Color);
            window.ThemeSelector.SelectedIndex = (int)AppTheme.Light;
            // The template is applied so that the toggle's ContentPresenter exists before
            // GetTemplateChildren searches for it. In the light theme with high contrast still on,
            // foregrounds stay white.
            window.HighContrastToggle.ApplyTemplate();
            Assert.Equal(Colors.White, ((ISolidColorBrush)window.AutoSelectButton.Foreground!).Color);
            Assert.Equal(Colors.White, ((ISolidColorBrush)window.HighContrastToggle.GetTemplateChildren().OfType<ContentPresenter>().Single().Foreground!).Color);
            // Reduced motion adds a window class and turns off the indeterminate progress
            // animation.
            window.ReducedMotion.IsChecked = true;
            Assert.Contains("reduced-motion", window.Classes);
            Assert.False(window.ConnectionProgress.IsIndeterminate);
            Assert.Equal((AppTheme.Light, true, true), (Ui.Saved(window).Theme, Ui.Saved(window).HighContrast, Ui.Saved(window).ReducedMotion));
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void ClosesToTrayAndNotifiesOfTheEndOfTheSubscription() => Ui.Run(async () =>
    {
        // The sink records each notification text and returns true in place of showing a system
        // notification.
        var notes = new List<string>();
        var window = Ui.Open(Ui.NewFolder(), w => w.NotificationSink = (_, text) => { notes.Add(text); return true; });
        try
        {
            await Ui.ImportAsync(window, Ui.Stub("/sub"));
            // The clock is moved 29 days ahead of the imported subscription. Two checks in a row
            // give only one note, so a notice already sent is not repeated.
            window.SubscriptionClock = () => DateTimeOffset.UtcNow.AddDays(29);
            window.CheckSubscriptionNotifications();
            window.CheckSubscriptionNotifications();
            Assert.Single(notes);

            // With the tray enabled and close-to-tray checked, Close hides the window instead of
            // ending it, and the tray lists the imported servers.
            window.EnableTray();
            window.CloseToTray.IsChecked = true;
            window.Close();
            Assert.False(window.IsVisible);
            window.ShowFromTray();
            Assert.True(window.IsVisible);
            Assert.NotEmpty(window.TrayServers());
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void OffersTheSignedUpdate() => Ui.Run(async () =>
    {
        // The feed address is set before the window loads, and the window checks it on its own, so
        // the test only waits for the modal offering 9.0.0.
        var window = Ui.Open(Ui.NewFolder(), w => w.UpdateFeedAddress = () => Ui.Stub("/feed"));
        try
        {
            await Ui.Until(() => window.ModalOverlay.IsVisible);
            Assert.Equal(L10n.Format("Доступна Dalneto {0}", "9.0.0"), window.ModalTitle.Text);
            Ui.Click(window.ModalUpdateButton);
            // The check button is enabled again once the update attempt ends, and the status says
            // that this build can't install the update.
            await Ui.Until(() => window.CheckUpdateButton.IsEnabled);
            Assert.Equal(L10n.Text("Обновление доступно в распакованной сборке приложения."), window.AppUpdateStatus.Text);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void ExportsClearsAndSendsDiagnosticsAndLinksSupport() => Ui.Run(async () =>
    {
        // The code 482913 written here is the one the link step below accepts, while 000000 is
        // refused. The device-subscription file holds the address that the device import adds.
        var root = Environment.GetEnvironmentVariable("DALNETO_STUB_ROOT")!;
        File.WriteAllText(Path.Combine(root, "enroll-code"), "482913");
        File.WriteAllText(Path.Combine(root, "device-subscription"), Ui.Stub("/sub"));
        byte[]? saved = null;
        // The saver keeps the report bytes and reports success, so no save dialog opens.
        var window = Ui.Open(Ui.NewFolder(), w => w.ReportSaver = (_, bytes) => { saved = bytes; return Task.FromResult(true); });
        try
        {
            Ui.Click(Ui.Button(window, "Диагностика и отчёты"));
            Assert.True(window.DiagnosticsPage.IsVisible);
            Assert.NotEmpty(window.DiagnosticsPreview.Text!);
            Ui.Click(window.SaveDiagnosticsButton);
            await Ui.Until(() => saved is not null);
            Assert.Equal(L10n.Text("Отчёт сохранён. Прикрепите ZIP-файл к обращению в поддержку."), window.DiagnosticsStatus.Text);
            Ui.Click(window.ClearDiagnosticsButton);
            Assert.Equal(L10n.Text("История технических событий очищена."), window.DiagnosticsStatus.Text);

            // Ui.Stub("") is the server's base address, used here as the report endpoint.
            window.ReportEndpointInput.Text = Ui.Stub("");
            window.ReportCode.Text = "000000";
            Ui.Click(window.LinkSupportButton);
            await Ui.Until(() => window.LinkSupportButton.IsEnabled);
            Assert.Equal(L10n.Text("Код не подошёл. Запросите в поддержке новый код."), window.DiagnosticsStatus.Text);
            window.ReportCode.Text = "482913";
            Ui.Click(window.LinkSupportButton);
            await Ui.Until(() => window.SendDiagnosticsButton.IsVisible);
            Ui.Click(window.SendDiagnosticsButton);
            await Ui.Until(() => window.SendDiagnosticsButton.IsEnabled);
            // Only the text before "{" is compared, because the ticket number comes from the
            // server.
            Assert.StartsWith(L10n.Text("Отчёт отправлен. Номер обращения: {0}.").Split('{')[0], window.DiagnosticsStatus.Text);
            Ui.Click(window.ImportDeviceSubscriptionButton);
            await Ui.Until(() => window.ImportDeviceSubscriptionButton.IsEnabled);
            Assert.Equal(L10n.Text("Подписка устройства добавлена."), window.DiagnosticsStatus.Text);
            // Unlinking support hides the send button again.
            Ui.Click(window.UnlinkSupportButton);
            Assert.False(window.SendDiagnosticsButton.IsVisible);
        }
        finally { await Ui.CloseAsync(window); }
    });
}
