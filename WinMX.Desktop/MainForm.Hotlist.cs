/*
 * Runs the hotlist and the ignore list for the main window. Recent private-message contacts live
 * in an in-memory map capped at 100, while saved hotlist names, their last known routes and
 * ignored names are persisted through SaveContactPreferences as copies of the preferences record.
 * RefreshHotlist merges recent contacts, room participants whose names are saved, and offline
 * saved names into one sorted set of rows. RefreshHotlists also drives the flashing unread-message
 * icon. The Ignored Users dialog and the whois action bar both change the ignore list through
 * ToggleIgnore or a direct save, and the open dialog registers a fill callback in
 * ignoredUsersChanged.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form {
	/// <summary>
	/// Routes are rebuilt from the new contact list. A just-used address is placed ahead of the
	/// stored routes so NormalizeRoutes sees it first. The returned flag is the save result, and
	/// RemoveRequested uses it to stop before touching anything else.
	/// </summary>
	private bool SaveHotlist(string[] contacts, WpnRecipient? lastAddress = null) {
		var old = preferences.HotlistRoutes ?? [];
		var routes = HotlistContacts.NormalizeRoutes(contacts, lastAddress is null ? old : [lastAddress, .. old]);
		return SaveContactPreferences(preferences with { Hotlist = contacts, HotlistRoutes = routes }, "Hotlist");
	}

	/// <summary>Keeps only the latest 100 private-message contacts.</summary>
	private void RememberContact(WpnRecipient recipient, bool unread = false) {
		// Nothing is recorded while closing, with neither a Primary nor a network connection, or
		// for an ignored name, so ignored users never enter the map.
		if (closing || (primary is null && network is null) || ignoredUsers.Contains(recipient.Name)) return;
		// Eviction happens only for a new key. With 100 entries, the one with the smallest Order,
		// the least recently touched, is removed first, so the count stays at 100.
		if (!recentContacts.ContainsKey(recipient) && recentContacts.Count >= 100)
			recentContacts.Remove(recentContacts.MinBy(entry => entry.Value.Order).Key);
		// Each call takes the next order number, which makes the contact the newest. The unread
		// flag is sticky because && binds tighter than ||: an entry that already has a message
		// stays unread when touched again with unread false.
		recentContacts[recipient] = (++contactOrder, unread || recentContacts.TryGetValue(recipient, out var existing) && existing.HasMessage);
		RefreshHotlists();
	}

	private void ResetRecentContacts() {
		recentContacts.Clear();
		// During shutdown the view is not refreshed.
		if (!closing) RefreshHotlists();
	}

	private void ConnectHotlist(HotlistView view) {
		view.SetOptions(preferences.HotlistConfirmRemove, preferences.HotlistBrowseOnDoubleClick);
		// After saving, the view is set from preferences rather than from the event arguments, so
		// it shows whatever the preferences hold after the save.
		view.OptionsChanged += (confirm, browse) => {
			SaveContactPreferences(preferences with {
				HotlistConfirmRemove = confirm,
				HotlistBrowseOnDoubleClick = browse
			}, "Hotlist");
			view.SetOptions(preferences.HotlistConfirmRemove, preferences.HotlistBrowseOnDoubleClick);
		};
		view.AddUserRequested += AddHotlistUser;
		view.MessageRequested += AddressMessage;
		view.ReadRequested += ReadMessage;
		view.SaveRequested += peer => AddToHotlist(peer.Name, peer);
		view.LookupRequested += async (peer, browse) => await ShowLookupAsync(peer, browse);
		view.CheckLastAddressRequested += async peer => {
			// The silent last-address check is skipped for ignored names.
			if (!ignoredUsers.Contains(peer.Name)) await ShowLookupAsync(peer, false, checkOnly: true);
		};
		view.IgnoreRequested += ToggleIgnore;
		view.RemoveRequested += entry => {
			// Only saved entries change the persisted list, with names compared ignoring case. If
			// that save fails, the recent contact and the view are left as they are.
			if (entry.Saved) {
				var newContacts = HotlistContacts.Normalize(preferences.Hotlist)
					.Where(name => !name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
				if (!SaveHotlist(newContacts)) return;
			}
			if (entry.Recipient is not null) recentContacts.Remove(entry.Recipient);
			RefreshHotlists();
		};
	}

	private void AddHotlistUser() {
		using var dialog = new InsetDialog { Text = "Add User", StartPosition = FormStartPosition.CenterParent,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
		var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
			Padding = new Padding(12), WrapContents = false, Dock = DockStyle.Fill };
		var name = new TextBox { Width = 260, AccessibleName = "Screen name" };
		var ok = new Button { Text = "Add", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		var buttons = new FlowLayoutPanel { AutoSize = true };
		buttons.Controls.AddRange([ok, cancel]);
		layout.Controls.AddRange([new Label { Text = "Screen name", AutoSize = true }, name, buttons]);
		dialog.Controls.Add(layout);
		dialog.AcceptButton = ok;
		dialog.CancelButton = cancel;
		// Add is enabled only when the typed name, after ContactName and normalization, still
		// yields a non-empty entry.
		name.TextChanged += (_, _) => ok.Enabled = HotlistContacts.Normalize([ContactName(name.Text)]).Length > 0;
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		AddToHotlist(name.Text);
	}

	private void RefreshHotlists() {
		// The list is rebuilt only while the panel is shown; ShowHotlist refreshes it when
		// opening.
		if (hotlistPanel.Visible) RefreshHotlist(hotlist);
		// Unread messages from ignored users do not count toward the indicator.
		var hasMessage = recentContacts.Any(entry => entry.Value.HasMessage && !ignoredUsers.Contains(entry.Key.Name));
		// Checking Enabled keeps repeated refreshes from restarting a timer that is already
		// flashing. The icon is reset only when no unread message is left.
		if (hasMessage && !privateMessageFlash.Enabled) {
			showMessageIcon = true;
			privateMessageFlash.Start();
		} else if (!hasMessage) {
			privateMessageFlash.Stop();
			showMessageIcon = false;
		}
		hotlistButton.AccessibleName = hasMessage ? "Hotlist, unread private messages" : "Hotlist";
		UpdateMessageIndicators();
	}

	private void UpdateMessageIndicators() {
		hotlistButton.Image = showMessageIcon ? unreadEnvelope : hotlistIcon;
		hotlist.ShowMessageIcons(showMessageIcon);
	}

	private void RefreshHotlist(HotlistView view) {
		var saved = new HashSet<string>(HotlistContacts.Normalize(preferences.Hotlist), StringComparer.OrdinalIgnoreCase);
		var peers = new HashSet<WpnRecipient>();
		// Without any connection no live peers are listed, so every saved name appears as an
		// offline row.
		if (network is not null || primary is not null) {
			peers.UnionWith(recentContacts.Keys);
			// Room participants are added only with a nonzero address and port and a saved contact
			// name, so unsaved room members never appear.
			foreach (var peer in roomTabs.Values.SelectMany(page => page.Controls.OfType<RoomView>())
				.SelectMany(room => room.Participants))
				if (peer.PrimaryAddress != 0 && peer.PrimaryPort != 0 && saved.Contains(ContactName(peer.Name)))
					peers.Add(new WpnRecipient(peer.Name, peer.PrimaryAddress, peer.PrimaryPort));
		}
		// Ignored peers are dropped. A row counts as saved when its contact name is in the saved
		// set, and as unread when its recent-contact state has a message.
		var rows = peers.Where(peer => !ignoredUsers.Contains(peer.Name))
			.Select(peer => new HotlistRow(ContactName(peer.Name), peer, saved.Contains(ContactName(peer.Name)),
				recentContacts.TryGetValue(peer, out var state) && state.HasMessage)).ToArray();
		// Names that already have a live row are tracked so a saved name is not listed again as
		// offline.
		var liveNames = new HashSet<string>(rows.Select(entry => entry.Name), StringComparer.OrdinalIgnoreCase);
		// Last known routes are kept only for saved, non-ignored names and keyed by contact name
		// ignoring case. They give offline rows their last address.
		var lastAddresses = HotlistContacts.NormalizeRoutes(saved, preferences.HotlistRoutes)
			.Where(peer => !ignoredUsers.Contains(peer.Name)).ToDictionary(peer => ContactName(peer.Name),
				peer => peer, StringComparer.OrdinalIgnoreCase);
		// Lookups are allowed with a network session, or with a Primary that is still open.
		view.CanLookUp = network is not null || primary is not null && !primary.IsClosed;
		// Unread rows sort first, then by name and then recipient name, ignoring case. Offline
		// rows carry no recipient and no message.
		view.SetEntries([.. rows.Concat(saved.Where(name => !liveNames.Contains(name))
			.Select(name => new HotlistRow(name, null, true, false, lastAddresses.GetValueOrDefault(name))))
			.OrderByDescending(entry => entry.HasMessage)
			.ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
			.ThenBy(entry => entry.Recipient?.Name, StringComparer.OrdinalIgnoreCase)]);
	}

	private void ToggleIgnore(string login) {
		// The name is normalized first and must be 1 to 100 characters long; anything else is
		// dropped silently.
		var name = WpnIgnoredUsers.Normalize(login);
		if (name.Length is < 1 or > 100) return;
		var users = preferences.IgnoredUsers ?? [];
		// If the name is already ignored, every stored entry that normalizes to it is removed.
		// Otherwise it goes first and the list is cut to 512, so with 512 already stored the last,
		// oldest entry falls off.
		var newUsers = ignoredUsers.Contains(name)
			? users.Where(entry => !WpnIgnoredUsers.Normalize(entry).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray()
			: users.Prepend(name).Take(512).ToArray();
		SaveContactPreferences(preferences with { IgnoredUsers = newUsers }, "Ignored users");
	}

	private void ShowIgnoredUsers() {
		using var dialog = new InsetDialog { Text = "Ignored Users", StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(460, 330), MinimumSize = new Size(390, 270), MaximizeBox = false,
			MinimizeBox = false, ShowInTaskbar = false };
		var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Ignored users",
			IntegralHeight = false, BorderStyle = BorderStyle.None };
		var empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
			Text = "No ignored users.", AccessibleName = "No ignored users" };
		var table = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1) };
		table.Controls.Add(list);
		table.Controls.Add(empty);
		var status = new Panel { Dock = DockStyle.Bottom, Height = 43, Padding = new Padding(0, 8, 0, 0) };
		var count = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
		var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = 88,
			DialogResult = DialogResult.Cancel };
		status.Controls.Add(count);
		status.Controls.Add(close);
		dialog.CancelButton = close;
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false,
			Padding = new Padding(0, 0, 0, 8) };
		var add = NavigationButton("Add", null, true);
		var whois = NavigationButton("Whois", () => {
			// Whois first brings forward any open lookup windows for the selected names, then
			// opens one for each selected entry that has no window yet.
			foreach (WpnIgnoredUsersLiveLookup window in Application.OpenForms.OfType<WpnIgnoredUsersLiveLookup>()
				.Where(window => list.SelectedItems.OfType<object?>().Any(selected =>
					((window.Tag as WpnRecipient)?.Name ?? window.Text[(window.Text.IndexOf('\'') + 1)..^9])
						.Equals((selected as WpnRecipient)?.Name ?? preferences.IgnoredUsers?[list.SelectedIndex], StringComparison.OrdinalIgnoreCase))))
				window.Activate();
			foreach (var selected in list.SelectedItems.OfType<object?>().ToArray()) {
				// A selected recipient is used as it is. Otherwise the stored name is looked up
				// among the network's known peers, falling back to a recipient built from the name
				// alone.
				WpnRecipient recipient = selected is WpnRecipient route ? route
					: network?.GetKnownPeer(preferences.IgnoredUsers![list.SelectedIndex])
					?? new WpnRecipient(preferences.IgnoredUsers![list.SelectedIndex]);
				if (Application.OpenForms.OfType<WpnIgnoredUsersLiveLookup>().Any(window => window.Tag is WpnRecipient open && open.Name.Equals(recipient.Name, StringComparison.OrdinalIgnoreCase))) continue;
				WpnIgnoredUsersLiveLookup window = new(recipient);
				window.SetAppearance(FileListTheme.NativeControls, FileListTheme.Text,
					preferences.ListForeground is int foreground ? Color.FromArgb(foreground) : Color.Empty,
					FileListTheme.Background, preferences.ListBackground is int background ? Color.FromArgb(background) : Color.Empty,
					preferences.TextFont, (float)preferences.TextFontSize);
				window.FormClosed += (_, _) => {
					window.ShowInTaskbar = false;
					GC.KeepAlive(recipient);
				};
				// Each window is owned by the dialog, so it stays above it.
				window.Show(dialog);
			}
		});
		var remove = NavigationButton("Remove", null, true);
		add.Click += (_, _) => AddUsername();
		remove.Click += (_, _) => {
			// Nothing happens without a selection or a stored list. Removed names are normalized
			// and matched ignoring case against normalized stored entries, so differently written
			// duplicates are removed together.
			if (list.SelectedItems.Count < 1 || preferences.IgnoredUsers is null) return;
			var removed = list.SelectedItems.OfType<object?>().Select(entry => entry is WpnRecipient peer ? peer.Name
				: preferences.IgnoredUsers[list.SelectedIndex]).Select(WpnIgnoredUsers.Normalize)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			var users = preferences.IgnoredUsers.Where(entry => !removed.Contains(WpnIgnoredUsers.Normalize(entry))).ToArray();
			SaveContactPreferences(preferences with { IgnoredUsers = users }, "Ignored users");
		};
		// The icon is disposed when the method returns, after the modal dialog has closed.
		using var dialogIcon = NavigationIcons.CreateWindowIcon('\uE733');
		dialog.Icon = dialogIcon;
		using var menu = new ContextMenuStrip();
		var menuWhois = menu.Items.Add("Whois", null, (_, _) => whois.PerformClick());
		menu.Items.Add("Remove", null, (_, _) => remove.PerformClick());
		foreach (Button button in new[] { add, whois, remove }) {
			button.MinimumSize = new Size(88, 32);
			button.Margin = new Padding(0, 0, 6, 0);
		}
		buttons.Controls.AddRange([add, whois, remove]);
		dialog.Controls.Add(table);
		dialog.Controls.Add(status);
		dialog.Controls.Add(buttons);
		FileListTheme.ApplyControls(dialog);
		dialog.BackColor = SystemColors.Control;
		// The green and red accents apply only to themed buttons, not to native controls.
		if (!FileListTheme.NativeControls) {
			add.ForeColor = Color.FromArgb(21, 95, 41);
			add.FlatAppearance.BorderColor = Color.FromArgb(59, 146, 77);
			remove.ForeColor = Color.FromArgb(155, 32, 32);
			remove.FlatAppearance.BorderColor = Color.FromArgb(193, 97, 97);
		}
		// High contrast uses system colors in place of the theme and the saved list colors.
		table.BackColor = SystemInformation.HighContrast ? SystemColors.WindowFrame : FileListTheme.Border;
		empty.BackColor = SystemInformation.HighContrast ? SystemColors.Window : preferences.ListBackground is int tableBackground
			? Color.FromArgb(tableBackground) : FileListTheme.Background;
		list.BackColor = SystemInformation.HighContrast ? SystemColors.Window : preferences.ListBackground is int listBackground
			? Color.FromArgb(listBackground) : FileListTheme.Background;
		empty.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText
			: preferences.ListForeground is int foreground ? Color.FromArgb(foreground) : FileListTheme.Text;
		list.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText
			: preferences.ListForeground is int listForeground ? Color.FromArgb(listForeground) : FileListTheme.Text;
		list.ContextMenuStrip = menu;
		// A click on a selected row or on empty space keeps the current selection, so a
		// right-click opens the menu for all of it. Any other click selects only the row under the
		// cursor.
		list.MouseDown += (_, args) => {
			int index = list.IndexFromPoint(args.Location);
			if (index >= 0 && list.SelectedIndices.Contains(index) || index < 0 && list.SelectedIndices.Count > 0) return;
			list.ClearSelected();
			if (index >= 0) list.SelectedIndex = index;
		};
		list.SelectedIndexChanged += (_, _) => {
			var selected = list.SelectedItems.OfType<object?>().ToArray();
			// Whois also needs a network session, while Remove needs only a selection.
			whois.Enabled = selected.Length > 0 && network is not null;
			menuWhois.Enabled = selected.Length > 0 && network is not null;
			remove.Enabled = selected.Length > 0;
		};
		menu.Opening += (_, args) => args.Cancel = list.SelectedItems.Count < 1;
		void AddUsername() {
			using InsetDialog querying = new() { Text = "Ignoring User", StartPosition = FormStartPosition.CenterParent,
				AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
			Label label = new() { Dock = DockStyle.Top, Padding = new Padding(12), AutoSize = true,
				Text = "Ignoring... Close to stop contacting the server." };
			Button stop = new() { Text = "Stop Query", DialogResult = DialogResult.Cancel, AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(0, 8, 12, 0) };
			panel.Controls.Add(stop);
			querying.CancelButton = stop;
			querying.Controls.Add(label);
			querying.Controls.Add(panel);
			// Set when the progress dialog closes, so a reply arriving afterwards is discarded
			// instead of acted on.
			bool queryClosed = false;
			// Cancelling, or entering only spaces, returns before the progress dialog is shown.
			if (PromptScreenName(dialog, "Ignore User") is not { } typed) return;
			querying.Shown += async (_, _) => {
				string? resolved = null;
				// A complete typed address is used directly. Otherwise the network resolves the
				// name. With neither, resolved stays null and the user is told the server gave no
				// name.
				if (WpnRecipient.Parse(typed) is { IsComplete: true } recipient) resolved = recipient.Name;
				else if (network is not null) resolved = (await network.GetUserCompleteAsync(typed)).Recipient?.Name;
				if (!queryClosed) {
					// The progress dialog is closed before the toggle or the message, so neither
					// appears behind it.
					querying.Close();
					if (resolved is not null) ToggleIgnore(resolved);
					else MessageBox.Show(dialog, "The server did not provide this username.", "Ignored Users", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			};
			querying.FormClosed += (_, _) => queryClosed = true;
			// ShowDialog blocks here while the Shown handler runs the query.
			querying.ShowDialog(dialog);
		}
		// The list is filled before the modal dialog opens.
		FillIgnoredUsers(list, empty, count);
		dialog.ShowDialog(this);
	}

	/// <summary>Set while the Ignored Users dialog is open; refills its list after each save.</summary>
	Action? ignoredUsersChanged;

	/// <summary>
	/// One row per ignored name, in the saved order. The count and the empty notice follow the
	/// list, and the list is refilled whenever the ignore list is saved while the dialog is open.
	/// </summary>
	private void FillIgnoredUsers(ListBox list, Label empty, Label count) {
		void fill() {
			var users = preferences.IgnoredUsers ?? [];
			list.BeginUpdate();
			list.Items.Clear();
			foreach (var user in users) list.Items.Add(user);
			list.EndUpdate();
			// The list and the empty notice swap visibility. The count is singular only for
			// exactly one user and uses digit grouping otherwise.
			list.Visible = users.Length > 0;
			empty.Visible = users.Length == 0;
			count.Text = users.Length == 1 ? "1 ignored user" : $"{users.Length:N0} ignored users";
			list.ClearSelected();
		}
		fill();
		ignoredUsersChanged = fill;
		// Once the list is disposed the callback is cleared, so later saves do not touch a closed
		// dialog.
		list.Disposed += (_, _) => ignoredUsersChanged = null;
	}

	/// <summary>Asks for a screen name; null when cancelled or left empty.</summary>
	private static string? PromptScreenName(IWin32Window owner, string title) {
		using var prompt = new InsetDialog { Text = title, StartPosition = FormStartPosition.CenterParent,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
		var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
			Padding = new Padding(12), WrapContents = false, Dock = DockStyle.Fill };
		var name = new TextBox { Width = 260, AccessibleName = "Screen name" };
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		var buttons = new FlowLayoutPanel { AutoSize = true };
		buttons.Controls.AddRange([ok, cancel]);
		layout.Controls.AddRange([new Label { Text = "Screen name", AutoSize = true }, name, buttons]);
		prompt.Controls.Add(layout);
		prompt.AcceptButton = ok;
		prompt.CancelButton = cancel;
		// The typed name is trimmed, so OK with only spaces returns null, the same as Cancel.
		return prompt.ShowDialog(owner) == DialogResult.OK && name.Text.Trim() is { Length: > 0 } typed ? typed : null;
	}

	private void ShowHotlist() {
		hotlistPanel.Visible = !hotlistPanel.Visible;
		// Showing the panel refreshes it, because RefreshHotlists skips the view while it is
		// hidden.
		if (hotlistPanel.Visible) RefreshHotlists();
	}

	private static TextBox CreateWhoisProfile() => new() { Dock = DockStyle.Fill, Multiline = true,
		ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Vertical,
		AccessibleName = "Whois profile" };

	/// <summary>
	/// Without a file list only the dialog theme is applied. With one, headers and cells are
	/// owner-drawn through FileListTheme.
	/// </summary>
	private void ApplyLookupAppearance(Form dialog, ListView? files = null) {
		FileListTheme.ApplyControls(dialog);
		dialog.BackColor = SystemColors.Control;
		if (files is null) return;
		files.DrawColumnHeader += FileListTheme.DrawHeader;
		files.DrawSubItem += (_, args) => FileListTheme.DrawCell(files, args);
		FileListTheme.Apply(files, preferences);
	}

	private void AddWhoisActions(Form dialog, WpnRecipient recipient, Button refresh) {
		var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
			Padding = new Padding(5) };
		var ignore = NavigationButton(ignoredUsers.Contains(recipient.Name) ? "Stop ignoring" : "Ignore", null,
			true);
		ignore.Click += (_, _) => {
			ToggleIgnore(recipient.Name);
			// The label is read back from the ignore list after toggling, since ToggleIgnore may
			// reject the name or fail to save.
			ignore.Text = ignoredUsers.Contains(recipient.Name) ? "Stop ignoring" : "Ignore";
		};
		var close = NavigationButton("OK", dialog.Close, true);
		// OK is both the accept and the cancel button, so Enter and Esc both close the dialog.
		dialog.AcceptButton = close;
		dialog.CancelButton = close;
		actions.Controls.AddRange([refresh,
			NavigationButton("Browse", async () => await ShowLookupAsync(recipient, true, dialog), true, '\uE8B7'),
			NavigationButton("Send Message", () => AddressMessage(recipient), true, '\uE715'), ignore,
			NavigationButton("Add to Hotlist", () => AddToHotlist(recipient.Name, recipient), true),
			NavigationButton("Copy full username", () => Clipboard.SetText(recipient.Name), true)]);
		var lower = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
			Padding = new Padding(5), FlowDirection = FlowDirection.RightToLeft };
		lower.Controls.Add(close);
		dialog.Controls.Add(actions);
		dialog.Controls.Add(lower);
	}
}
