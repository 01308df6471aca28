/*
 * Drives the main window headlessly through the Ui helper. Each test opens a window on a data
 * folder, interacts with it, and closes it in finally. One test seeds saved state through
 * SecureStore and checks startup values and navigation. The other imports a subscription from the
 * stub server and connects through the core.
 */
using Avalonia.Styling;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

public class WindowTests
{
    [Fact]
    public void StartsWithSavedStateAndShowsEveryPage() => Ui.Run(async () =>
    {
        var folder = Ui.NewFolder();
        var servers = SubscriptionParser.Parse("trojan://p@a.example.com:443#%F0%9F%87%A9%F0%9F%87%AA%20A\ntrojan://p@b.example.com:443#B").Servers;
        // The state is saved before the window opens, so startup must load language, theme,
        // servers and selection from it.
        new SecureStore(Path.Combine(folder, "state.dat")).Save(new SavedState
        {
            Language = "en", Theme = AppTheme.Dark, Servers = servers, SelectedId = servers[1].Id, ProviderName = "Stand-in"
        });
        var window = Ui.Open(folder);
        try
        {
            Assert.Equal("Dalneto", window.Title);
            Assert.Equal(ThemeVariant.Dark, window.RequestedThemeVariant);
            Assert.Equal(L10n.Catalog["Подключение"], window.PageTitle.Text);
            Assert.Equal(L10n.Catalog["Подключиться"], Avalonia.Automation.AutomationProperties.GetName(window.PowerButton));
            Assert.Equal(2, window.ServersList.ItemCount);
            // The saved selection is the second server, named "B".
            Assert.Equal("B", window.ConnectionDescription.Text);
            Assert.Equal("Stand-in", window.ProviderConnectionName.Text);
            // An icon whose name binds to nothing draws the connection icon.
            window.ModalIcon.Kind = null!;
            using (var frame = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(36, 36)))
            using (var context = frame.CreateDrawingContext()) window.ModalIcon.Render(context);
            // Each navigation button is paired with its page. Connection comes last, so the window
            // ends on its start page.
            foreach (var (nav, page) in new (Avalonia.Controls.Button, Avalonia.Controls.Control)[]
            {
                (window.SubscriptionNav, window.SubscriptionPage), (window.RoutingNav, window.RoutingPage),
                (window.ToolsNav, window.ToolsPage), (window.SettingsNav, window.SettingsPage), (window.ConnectionNav, window.ConnectionPage)
            })
            {
                Ui.Click(nav);
                Assert.True(page.IsVisible);
                Assert.Contains("active", nav.Classes);
            }
            // The support button switches to diagnostics and hides the connection page.
            Ui.Click(window.ApplicationSupportButton);
            Assert.True(window.DiagnosticsPage.IsVisible);
            Assert.False(window.ConnectionPage.IsVisible);
        }
        finally { await Ui.CloseAsync(window); }
    });

    [Fact]
    public void AddsStandInSubscriptionAndConnectsThroughTheCore() => Ui.Run(async () =>
    {
        var window = Ui.Open(Ui.NewFolder());
        try
        {
            // Health checks are pointed at the stub server, so latency can be measured.
            window.HealthEndpointsInput.Text = Ui.Stub("/generate_204");
            Ui.Click(window.SaveHealthEndpointsButton);
            window.SubscriptionInput.Text = Ui.Stub("/sub");
            Ui.Click(window.ImportButton);
            // Import runs asynchronously, so the test waits for both servers to appear.
            await Ui.Until(() => window.ServersList.ItemCount == 2);
            Assert.Equal("Stand-in provider", window.ProviderConnectionName.Text);
            Assert.Equal(L10n.Format("{0:0.#} ГБ из {1:0.#} ГБ", 7, 10), window.SubscriptionTrafficLeft.Text);
            // Either 29 or 30 days is accepted, depending on where the current moment falls
            // against the subscription's expiry.
            Assert.Contains(window.SubscriptionDaysLeft.Text, new[] { L10n.Format("Осталось {0} дн.", 29), L10n.Format("Осталось {0} дн.", 30) });

            // An hour later, connecting also refreshes the list.
            window.SubscriptionClock = () => DateTimeOffset.UtcNow.AddHours(2);
            Ui.Click(window.PowerButton);
            await Ui.Until(() => window.StatusPill.Classes.Contains("connected"));
            await Ui.Until(() => window.SubscriptionUpdateStatus.Text == L10n.Text("Список обновлён. Новые параметры применятся при следующем подключении."));
            // A measured latency shows up as digits.
            Assert.Matches(@"\d+", window.LatencyText.Text);
            Ui.Click(window.PowerButton);
            await Ui.Until(() => !window.StatusPill.Classes.Contains("connected"));
        }
        finally { await Ui.CloseAsync(window); }
    });
}
