/*
 * Runs the subscription library page: switching and renaming subscriptions, browsing and restoring
 * saved list versions, keeping up to two fallback addresses, and a two-step move to a new
 * subscription address. It also holds the tray hooks, the startup and launch settings, and live
 * language switching. Most handlers check the loading, busy and refreshingSubscription flags,
 * build a new state from saved with a with-expression and pass it to CommitPreferences, and
 * refresh the controls only when that succeeds. The migration flow is preview then confirm:
 * PreviewMigration records the address and source subscription it checked, and ConfirmMigration
 * applies the download only if both still match saved.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Dalneto.Desktop;

public partial class MainWindow
{
	/// <summary>
	/// Rebuilds the library, history, fallback and migration controls from saved; does nothing
	/// while SubscriptionLibrarySelector is null.
	/// </summary>
	private void UpdateLibraryUi()
	{
		if (SubscriptionLibrarySelector is null) return;
		// Set while selectors are rewritten, so SelectLibrarySubscription and HistoryChanged
		// ignore the selection events these assignments raise; the finally block clears it even if
		// a step throws.
		updatingLibrary = true;
		try
		{
			var items = Dalneto.Desktop.Services.SubscriptionLibrary.Entries(saved).Select(s => new LibraryItem(s.Id, s.Name)).ToArray();
			// ItemsSource is reassigned only when the items differ, so the list is not reset when
			// nothing has changed.
			if (SubscriptionLibrarySelector.ItemsSource is not LibraryItem[] current || !current.SequenceEqual(items))
				SubscriptionLibrarySelector.ItemsSource = items;
			// FindIndex gives -1 when the active id is not in the list, which clears the
			// selection.
			SubscriptionLibrarySelector.SelectedIndex = Array.FindIndex(items, s => s.Id == saved.ActiveSubscriptionId);
			// Switching subscriptions is allowed only when idle and the engine is Disconnected or
			// Error.
			SubscriptionLibrarySelector.IsEnabled = !busy && !refreshingSubscription && engine.State is Dalneto.Desktop.Services.ConnectionState.Disconnected or Dalneto.Desktop.Services.ConnectionState.Error;
			var inactive = items.Where(s => s.Id != saved.ActiveSubscriptionId).ToArray();
			if (InactiveSubscriptions.ItemsSource is not LibraryItem[] previous || !previous.SequenceEqual(inactive))
				InactiveSubscriptions.ItemsSource = inactive;
			UpdateHomeProviders();
			// Left alone while focused so a name being typed is not overwritten; falls back to
			// ProviderName, then to empty text.
			if (!SubscriptionNameInput.IsFocused) SubscriptionNameInput.Text = saved.SubscriptionLabel ?? saved.ProviderName ?? "";
			// Each entry shows a 1-based position, the local update time as dd.MM HH:mm and the
			// server count.
			var history = saved.SubscriptionHistory.Select((s, i) => Dalneto.Core.L10n.Format("{0}. {1:dd.MM HH:mm} · {2} серверов", i + 1, s.UpdatedAt?.ToLocalTime(), s.Servers.Count))
				.ToArray();
			if (HistorySelector.ItemsSource is not string[] shown || !shown.SequenceEqual(history))
			{
				HistorySelector.ItemsSource = history;
				// Selection goes back to the first entry only when the list text changed, or to -1
				// when it is empty, so an unchanged refresh keeps the user's choice.
				HistorySelector.SelectedIndex = history.Length == 0 ? -1 : 0;
			}
			RestoreVersionButton.IsEnabled = history.Length > 0 && !busy && !refreshingSubscription;
			// Shows only the IDN host of each fallback address, joined with " · ".
			FallbackSummary.Text = saved.FallbackUrls.Count == 0 ? Dalneto.Core.L10n.Text("Резервные адреса не заданы")
				: string.Join(" · ", saved.FallbackUrls.Select(u => new Uri(u).IdnHost));
			MigrationOffer.IsVisible = saved.PendingMigrationUrl is not null;
			// A preview is dropped once the pending address or the active subscription differs
			// from the one it was made for.
			if (migrationUrl != saved.PendingMigrationUrl || migrationSource != saved.ActiveSubscriptionId) { migrationPreview = null; ConfirmMigrationButton.IsEnabled = false; }
			// The description is rewritten only when no preview is held and no check is running,
			// so it does not replace their messages.
			if (migrationPreview is null && migrationCancellation is null) MigrationDescription.Text = saved.PendingMigrationUrl is string pendingUrl ? Dalneto.Core.L10n.Format("Предложен новый адрес: {0}. Текущий: {1}. Сначала проверьте новый список.", new Uri(pendingUrl).IdnHost, saved.SubscriptionUrl is null ? "—" : new Uri(saved.SubscriptionUrl).IdnHost) : "";
		}
		finally { updatingLibrary = false; }
		// Runs after updatingLibrary is cleared, once per refresh, against the history selection
		// just set.
		UpdateHistoryDiff();
	}

	/// <summary>
	/// Ignores its own refresh events, reselection of the active entry, and changes while busy,
	/// refreshing, connecting or connected. If the commit fails, UpdateLibraryUi moves the selector
	/// back to the still active entry. On success it cancels any running migration check and clears
	/// measurements and the search before redrawing. A ProfileException from Select is shown in
	/// Notice.
	/// </summary>
	private void SelectLibrarySubscription(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
	{ if (loading || updatingLibrary || busy || refreshingSubscription || engine.State is Dalneto.Desktop.Services.ConnectionState.Connecting or Dalneto.Desktop.Services.ConnectionState.Connected || SubscriptionLibrarySelector.SelectedItem is not LibraryItem item || item.Id == saved.ActiveSubscriptionId) return;
		try { if (!CommitPreferences(Dalneto.Desktop.Services.SubscriptionLibrary.Select(saved, item.Id))) { UpdateLibraryUi(); return; } migrationCancellation?.Cancel(); measurements.Clear(); ServerSearch.Text = ""; SyncSubscriptionControls(); RefreshUi(); }
		catch (Dalneto.Core.ProfileException ex) { Notice.Text = ex.Message; }
	}

	/// <summary>
	/// A name that NormalizeName rejects (null) saves nothing.
	/// </summary>
	private void RenameSubscription(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{ var name = Dalneto.Core.SubscriptionMetadata.NormalizeName(SubscriptionNameInput.Text); if (name is null) return; if (CommitPreferences(saved with { SubscriptionLabel = name })) UpdateLibraryUi(); }
	/// <summary>
	/// Deletes the entry picked in the inactive list; no selection does nothing.
	/// </summary>
	private void DeleteOtherSubscriptions(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (InactiveSubscriptions.SelectedItem is LibraryItem item) RequestDeleteSubscription(item.Id);
	}
	/// <summary>
	/// Changes made by UpdateLibraryUi are skipped because that method calls UpdateHistoryDiff
	/// itself afterwards.
	/// </summary>
	private void HistoryChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e) { if (!updatingLibrary) UpdateHistoryDiff(); }

	private void UpdateHistoryDiff()
	{
		if (HistoryDiffText is null) return;
		int index = HistorySelector.SelectedIndex;
		// Covers both no selection (-1) and an index left over from a longer history.
		if (index < 0 || index >= saved.SubscriptionHistory.Count)
		{
			HistoryDiffText.Text = Dalneto.Core.L10n.Text("История появится после изменения списка.");
			return;
		}
		// Compares the chosen stored version with a snapshot of the current saved list.
		var diff = Dalneto.Desktop.Services.SubscriptionLibrary.Diff(saved.SubscriptionHistory[index], Dalneto.Desktop.Services.SubscriptionUpdates.Snapshot(saved));
		HistoryDiffText.Text = Dalneto.Core.L10n.Format("По сравнению с этой версией: добавлено {0}, удалено {1}, изменено {2}.", diff.Added, diff.Removed, diff.Changed);
	}

	/// <summary>
	/// Restores the version at the history selector's index; a ProfileException from Restore is
	/// shown in Notice. On success the running migration check is cancelled and measurements are
	/// cleared, because the active list has changed.
	/// </summary>
	private void RestoreSelectedVersion(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (busy || refreshingSubscription) return;
		try
		{
			var state = Dalneto.Desktop.Services.SubscriptionLibrary.Restore(saved, HistorySelector.SelectedIndex);
			if (!CommitPreferences(state)) return;
			migrationCancellation?.Cancel();
			measurements.Clear(); SyncSubscriptionControls(); RefreshUi();
			Notice.Text = Dalneto.Core.L10n.Text("Версия восстановлена. Автообновление приостановлено; активное соединение продолжает работать.");
		}
		catch (Dalneto.Core.ProfileException ex) { Notice.Text = ex.Message; }
	}

	private void AddFallbackUrl(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (busy || refreshingSubscription) return;
		try
		{
			// Validation returns a Uri whose AbsoluteUri is compared, so the duplicate checks
			// below work on the same normalised form.
			string url = Dalneto.Core.SubscriptionClient.ValidateUrl(FallbackUrlInput.Text ?? "").AbsoluteUri;
			// A copy of the main address or of an existing fallback is ignored without a message.
			if (url == saved.SubscriptionUrl || saved.FallbackUrls.Contains(url)) return;
			// With two fallbacks already stored, a third is refused through the same Notice path
			// as validation errors.
			if (saved.FallbackUrls.Count >= 2) throw new Dalneto.Core.ProfileException(Dalneto.Core.L10n.Text("Можно добавить до двух резервных адресов."));
			if (CommitPreferences(saved with { FallbackUrls = [.. saved.FallbackUrls, url] })) { FallbackUrlInput.Text = ""; UpdateLibraryUi(); }
		}
		catch (Dalneto.Core.ProfileException ex) { Notice.Text = ex.Message; }
	}
	/// <summary>
	/// Removes every fallback address, only when idle.
	/// </summary>
	private void ClearFallbackUrls(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (!busy && !refreshingSubscription && CommitPreferences(saved with { FallbackUrls = [] })) UpdateLibraryUi(); }

	/// <summary>
	/// migrationCancellation being non-null means a check is already running, so a second click
	/// returns at once. The source id and address are stored in fields so ConfirmMigration and
	/// UpdateLibraryUi can tell whether the preview is stale. The 35-second deadline source doubles
	/// as migrationCancellation, so RejectMigration, switching or restoring can cancel it.
	/// </summary>
	private async void PreviewMigration(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (busy || closing || refreshingSubscription || migrationCancellation is not null || saved.PendingMigrationUrl is not { } url) return;
		PreviewMigrationButton.IsEnabled = false; ConfirmMigrationButton.IsEnabled = false; migrationPreview = null;
		string source = migrationSource = saved.ActiveSubscriptionId;
		migrationUrl = url;
		using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(35));
		try
		{
			migrationCancellation = deadline;
			using var client = subscriptionFactory();
			var download = await client.DownloadAsync(url, deadline.Token);
			// Catches a cancellation that arrives after the download has already returned.
			deadline.Token.ThrowIfCancellationRequested();
			// Any import warning or an empty server list rejects the new address.
			if (download.Import.Warnings.Count > 0 || download.Import.Servers.Count == 0) throw new Dalneto.Core.ProfileException(Dalneto.Core.L10n.Text("Новая подписка содержит ошибки."));
			// If the window is closing, or the pending address or active subscription changed
			// during the download, the result is dropped without a message.
			if (closing || saved.PendingMigrationUrl != url || saved.ActiveSubscriptionId != source) return;
			migrationPreview = download;
			MigrationDescription.Text = Dalneto.Core.L10n.Format("Проверено: {0}, серверов {1}. Подтвердите перенос, чтобы заменить адрес.", new Uri(url).IdnHost, download.Import.Servers.Count);
			ConfirmMigrationButton.IsEnabled = true;
		}
		catch { if (!closing) MigrationDescription.Text = Dalneto.Core.L10n.Text("Проверить новый адрес не удалось. Действующая подписка сохранена."); }
		finally { migrationCancellation = null; if (!closing) PreviewMigrationButton.IsEnabled = true; }
	}

	/// <summary>
	/// Repeats the staleness checks because state may have changed since the preview. The
	/// downloaded list is applied through SubscriptionUpdates.Apply, then the main address becomes
	/// the new one, and the pending address and all fallbacks are cleared. If the commit fails, the
	/// preview is kept.
	/// </summary>
	private void ConfirmMigration(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (busy || refreshingSubscription || migrationPreview is null || saved.ActiveSubscriptionId != migrationSource || saved.PendingMigrationUrl is null || saved.PendingMigrationUrl != migrationUrl) return;
		var state = Dalneto.Desktop.Services.SubscriptionUpdates.Apply(saved, migrationPreview) with { SubscriptionUrl = migrationUrl, PendingMigrationUrl = null, FallbackUrls = [] };
		if (!CommitPreferences(state)) return;
		migrationPreview = null;
		ConfirmMigrationButton.IsEnabled = false;
		RefreshUi();
		Notice.Text = Dalneto.Core.L10n.Text("Адрес подписки изменён. Активное VPN-соединение сохранено.");
	}

	private void RejectMigration(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Cancels a running check before the pending address is cleared; the preview is dropped
		// only if the save succeeds.
		migrationCancellation?.Cancel();
		if (CommitPreferences(saved with { PendingMigrationUrl = null })) { migrationPreview = null; UpdateLibraryUi(); }
	}

	internal void EnableTray() => trayAvailable = true;
	internal void ShowFromTray() { Show(); WindowState = Avalonia.Controls.WindowState.Normal; Activate(); }
	/// <summary>
	/// Tray server actions are blocked while closing, busy or when the modal overlay is visible.
	/// </summary>
	internal bool CanUseTrayServers => !closing && !busy && !ModalOverlay.IsVisible;
	/// <summary>
	/// OrderByDescending on a bool puts favourites first. The sort is stable, so list order holds
	/// within each group. At most 50 servers are returned.
	/// </summary>
	internal (string Id, string Name, bool Selected)[] TrayServers() => saved.Servers.OrderByDescending(s => saved.FavoriteIds.Contains(s.Id)).Take(50)
		.Select(s => (s.Id, s.ListTitle, s.Id == saved.SelectedId)).ToArray();
	/// <summary>
	/// Clears the search and refilters first so the target is in ServersList; an id that is not
	/// found leaves the selection unchanged.
	/// </summary>
	internal void SelectFromTray(string id)
	{
		if (!CanUseTrayServers) return;
		ShowFromTray(); SetPage("connection"); ServerSearch.Text = ""; FilterServers();
		if (ServersList.Items.Cast<Dalneto.Core.ServerProfile>().FirstOrDefault(p => p.Id == id) is { } profile) ServersList.SelectedItem = profile;
	}
	internal void ToggleFromTray()
	{
		if (closing) return;
		ShowFromTray();
		ToggleConnection(null, new Avalonia.Interactivity.RoutedEventArgs());
	}
	internal void QuitFromTray() { quitRequested = true; Close(); }
	private void InitializeLifecycle()
	{
		StartWithWindows.IsChecked = saved.StartWithWindows;
		AutoConnectOnLaunch.IsChecked = saved.AutoConnectOnLaunch;
		CloseToTray.IsChecked = saved.CloseToTray;
	}
	/// <summary>
	/// Each registration has its own try, so a startup failure still lets the link handler be
	/// registered. If both fail, the second message replaces the first.
	/// </summary>
	private void RefreshDesktopRegistrations()
	{
		try { if (saved.StartWithWindows) RegisterStartup(true); }
		catch { Notice.Text = Dalneto.Core.L10n.Text("Не удалось изменить автозапуск. Запустите Dalneto из постоянной папки и повторите."); }
		try { if (saved.BrowserImport) RegisterBrowserImport(true); }
		catch { Notice.Text = Dalneto.Core.L10n.Text("Windows не разрешила изменить обработчик ссылок."); }
	}
	private void InitializeLaunchBehavior()
	{
		// Posted at Background priority from Opened, so it runs after the higher-priority work
		// already queued. It connects if the preference or Program.ConnectAfterElevation is set
		// and a server is selected.
		Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		{ if ((saved.AutoConnectOnLaunch || Program.ConnectAfterElevation) && Selected is not null && !ModalOverlay.IsVisible && !closing && !busy) ToggleConnection(null, new()); }, Avalonia.Threading.DispatcherPriority.Background);
	}
	private void StartWithWindowsChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (loading) return;
		bool enabled = StartWithWindows.IsChecked == true;
		try
		{
			// Registers first and saves second; if the save fails, the registration is reversed
			// and the exception is rethrown to the outer catch.
			RegisterStartup(enabled);
			var candidate = saved with { StartWithWindows = enabled };
			try { store.Save(candidate); saved = candidate; }
			catch { RegisterStartup(!enabled); throw; }
		}
		catch { loading = true; StartWithWindows.IsChecked = saved.StartWithWindows; loading = false; Notice.Text = Dalneto.Core.L10n.Text("Не удалось изменить автозапуск. Запустите Dalneto из постоянной папки и повторите."); }
	}
	private void LaunchPreferenceChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{ if (loading) return; saved = saved with { AutoConnectOnLaunch = AutoConnectOnLaunch.IsChecked == true, CloseToTray = CloseToTray.IsChecked == true }; TrySave(); }

	private void InitializeLocalization()
	{
		UpdateLanguageResources();
		LanguageSelector.ItemsSource = new[] { Dalneto.Core.L10n.Text("Как на устройстве") }
			.Concat(Dalneto.Core.L10n.Languages.Select(l => l.NativeName)).ToArray();
		// Entry 0 is the device language, so codes are shifted by one. An unknown code gives
		// FindIndex -1, plus 1, which is 0, so the system entry is shown.
		LanguageSelector.SelectedIndex = saved.Language == "system" ? 0 : Dalneto.Core.L10n.Languages.ToList().FindIndex(l => l.Code == saved.Language) + 1;
	}

	private void UpdateLanguageResources()
	{
		ReleaseVersionText.Text = Dalneto.Desktop.Services.UpdateCoordinator.CurrentVersion;
		FlowDirection = Dalneto.Core.L10n.RightToLeft ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight;
		// Refresh every bound catalogue value in place.
		foreach (var entry in Dalneto.Core.L10n.Catalog)
			Resources[Dalneto.Core.L10n.Key(entry.Key)] = Dalneto.Core.L10n.Text(entry.Key);
		// This entry has placeholders, so it is set separately with the product name and version
		// filled in.
		Resources[Dalneto.Core.L10n.Key("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы")] =
			Dalneto.Core.L10n.Format("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы",
				Dalneto.Core.ProductIdentity.Current.Name, Dalneto.Desktop.Services.UpdateCoordinator.CurrentVersion);
	}

	private void LanguageChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
	{
		// The upper bound is Count, not Count - 1, because of the extra entry 0. With three
		// languages, indices 0 to 3 are valid, and index 2 maps to Languages[1].
		if (loading || closing || LanguageSelector.SelectedIndex < 0 || LanguageSelector.SelectedIndex > Dalneto.Core.L10n.Languages.Count) return;
		string candidate = LanguageSelector.SelectedIndex == 0 ? "system" : Dalneto.Core.L10n.Languages[LanguageSelector.SelectedIndex - 1].Code;
		if (!CommitPreferences(saved with { Language = candidate })) return;
		// Read before Configure, so TranslateRendered can map text shown in the old language.
		string previous = Dalneto.Core.L10n.Language;
		Dalneto.Core.L10n.Configure(candidate);
		// Keeps selection and page handlers from acting on the changes made below.
		loading = true;
		try
		{
			// Logical and visual trees are merged and deduplicated, so each control is translated
			// once.
			var controls = this.GetLogicalDescendants().OfType<Avalonia.Controls.Control>()
				.Concat(this.GetVisualDescendants().OfType<Avalonia.Controls.Control>()).Distinct().ToArray();
			// Captured before UpdateLanguageResources changes resource-backed text, so each
			// TextBlock is translated from what was actually on screen.
			var rendered = controls.OfType<Avalonia.Controls.TextBlock>().ToDictionary(c => c, c => c.Text);
			UpdateLanguageResources();
			foreach (var control in controls)
			{
				if (control is EmojiTextBlock) continue;
				// These named controls are never translated.
				if (control.Name is "ProviderConnectionName" or "ProviderNameLabel" or "BrandName" or "ProviderSupportAddress" or "ConnectionDescription" or "ModalUpdateNotes") continue;
				// Only named TextBlocks or ones without a Text binding are rewritten.
				if (control is Avalonia.Controls.TextBlock text && (text.Name is not null || Avalonia.Data.BindingOperations.GetBindingExpressionBase(text, Avalonia.Controls.TextBlock.TextProperty) is null)
					&& rendered[text] is string value) text.SetCurrentValue(Avalonia.Controls.TextBlock.TextProperty, Dalneto.Core.L10n.TranslateRendered(value, previous));
				if (control is Avalonia.Controls.ContentControl content && content.Content is string contentText
					&& Avalonia.Data.BindingOperations.GetBindingExpressionBase(content, Avalonia.Controls.ContentControl.ContentProperty) is null)
					content.SetCurrentValue(Avalonia.Controls.ContentControl.ContentProperty, Dalneto.Core.L10n.TranslateRendered(contentText, previous));
				if (control is Avalonia.Controls.TextBox { PlaceholderText: { } placeholder } box)
					box.SetCurrentValue(Avalonia.Controls.TextBox.PlaceholderTextProperty, Dalneto.Core.L10n.TranslateRendered(placeholder, previous));
				// String combos are translated item by item. The index is restored because a new
				// ItemsSource resets it. LanguageSelector is rebuilt separately below.
				if (control is Avalonia.Controls.ComboBox { ItemsSource: string[] values } combo && combo != LanguageSelector)
				{
					int index = combo.SelectedIndex;
					combo.ItemsSource = values.Select(v => Dalneto.Core.L10n.TranslateRendered(v, previous)).ToArray();
					combo.SelectedIndex = index;
				}
				if (Avalonia.Automation.AutomationProperties.GetName(control) is { } automationName)
					Avalonia.Automation.AutomationProperties.SetName(control, Dalneto.Core.L10n.TranslateRendered(automationName, previous));
			}
			int selected = LanguageSelector.SelectedIndex;
			LanguageSelector.ItemsSource = new[] { Dalneto.Core.L10n.Text("Как на устройстве") }.Concat(Dalneto.Core.L10n.Languages.Select(l => l.NativeName)).ToArray();
			LanguageSelector.SelectedIndex = selected;
			// Re-applies the visible page, falling back to connection, so page-dependent text is
			// produced again in the new language.
			SetPage(SettingsPage.IsVisible ? "settings" : ToolsPage.IsVisible ? "tools" : RoutingPage.IsVisible ? "routing"
				: SubscriptionPage.IsVisible ? "subscription" : DiagnosticsPage.IsVisible ? "diagnostics" : "connection");
			// The section refreshes regenerate text built in code, which the loop above does not
			// reach.
			RefreshUi();
			UpdateAutomaticReportsUi();
			UpdateRoutingUi();
			UpdateLibraryUi();
			UpdateProviderUi();
		}
		finally { loading = false; }
	}
}
