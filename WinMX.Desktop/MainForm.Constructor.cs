/*
 * Builds the whole main window in one constructor pass: it creates the shared state (download
 * queues, room tabs, contacts, preferences), builds each page and adds it to the page host, and
 * links the views' events to the form's own handlers. Controls are docked in the order they are
 * added, so the order of Controls.Add calls sets the layout of each container. Preferences are
 * applied before any handler that would react to them is attached, except the diagnostics
 * checkbox, which is set on purpose after its handler. Two timers start here: a one-second
 * transfer meter, and a diagnostics heartbeat that runs only while logging is on. Once the window
 * is first shown, it loads unfinished downloads, checks for occupied ports and may connect on its
 * own.
 */
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form {
	public MainForm() {
		transfers = new TransfersView();
		transfersPage = new MainPage("Transfers");
		downloadQueue = new DownloadQueue();
		downloadClaims = new Dictionary<Guid, FileStream>();
		activeDownloads = new Dictionary<Guid, ActiveDownload>();
		downloadHistory = new DownloadHistory(DownloadHistory.DefaultDirectory);
		// The static hook gets a lambda rather than a value, so each lookup reads whatever network
		// session the form holds at that moment, including one created after construction.
		WpnIgnoredUsersLiveLookup.CurrentSession = () => this.network;
		diagnostics = new DiagnosticsLog();
		upnp = new UpnpPortMappings();
		// Used as a one-shot retry: its Tick handler below stops it first, and the Connect button
		// stops it before connecting by hand.
		networkRetry = new System.Windows.Forms.Timer();
		secondaryMode = new RadioButton {
			Dock = DockStyle.Top, Height = 28, Checked = true,
			Text = "Secondary connection through a WPN primary"
		};
		primaryMode = new RadioButton {
			Dock = DockStyle.Top, Height = 26, Text = "Primary connection"
		};
		tabs = new MainPageHost { Dock = DockStyle.Fill };
		home = new MainPage("Network");
		bandwidthPage = new MainPage("Bandwidth");
		downloadGraph = new BandwidthGraph("File downloads", Color.DeepSkyBlue);
		uploadGraph = new BandwidthGraph("File uploads", Color.LightGreen);
		channels = new MainPage("WinMX Peer Network");
		// The private-message window is a separate top-level form owned by no container here, so
		// the Disposed handler further down has to dispose it explicitly.
		privateWindow = new InsetDialog('\uE715', '\uE8BD') {
			Text = "Private messages",
			ClientSize = new Size(540, 280),
			MinimumSize = new Size(440, 230),
			StartPosition = FormStartPosition.CenterParent,
			ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false
		};
		// Every 900 ms tick flips showMessageIcon, so the unread indicator blinks on and off with
		// a 1.8 s period while this timer runs.
		privateMessageFlash = new System.Windows.Forms.Timer { Interval = 900 };
		unreadEnvelope = NavigationIcons.Create('\uE715');
		messageWindowButton = NavigationButton("", null, true, null);
		hotlistPanel = new Panel {
			Dock = DockStyle.Right, Width = 245, Visible = false
		};
		hotlist = new HotlistView();
		privateMessages = new PrivateMessagesView();
		announcementBar = new AnnouncementBar();
		nickname = new Label {
			Dock = DockStyle.Fill,
			Text = ScreenNameSettings.Load(),
			AccessibleName = "Screen name",
			AutoEllipsis = true,
			TextAlign = ContentAlignment.MiddleLeft
		};
		renameIdentity = new Button { Text = "Change…", AutoSize = true };
		preferences = ClientPreferences.Load();
		ignoredUsers = new WpnIgnoredUsers();
		recentContacts = new Dictionary<WpnRecipient, (long, bool)>();
		enableDiagnostics = new CheckBox();
		networkStatus = new Label {
			Dock = DockStyle.Fill,
			Padding = new Padding(5, 0, 12, 0),
			TextAlign = ContentAlignment.TopLeft
		};
		networkState = new Label {
			Dock = DockStyle.Fill,
			Padding = new Padding(5, 0, 0, 0),
			TextAlign = ContentAlignment.MiddleLeft,
			Font = new Font("Segoe UI Semibold", 13f)
		};
		lamp = new ConnectionLamp {
			Anchor = AnchorStyles.Top | AnchorStyles.Left,
			Margin = new Padding(3, 7, 7, 0)
		};
		networkFlash = new System.Windows.Forms.Timer { Interval = 500 };
		admissionWarning = new ToolStripStatusLabel { Visible = false };
		networkFooter = new ToolStripStatusLabel("Offline");
		networkIdentityTip = new ToolTip();
		connectNetwork = new Button { Text = "Connect", Width = 125 };
		disconnectNetwork = new Button { Text = "Disconnect", Width = 125 };
		// Starts as an already completed task, so code that awaits the last settings reconnect
		// before any has run continues at once.
		settingsReconnect = Task.CompletedTask;
		// Room names are matched with ordinal comparison: keys must match exactly, with case and
		// culture ignored for equality.
		roomTabs = new Dictionary<string, MainPage>(StringComparer.Ordinal);
		admissionWarningUntil = long.MinValue;
		// All of these are lambdas or method groups, so the view reads the network, primary state
		// and published files when it needs them and not at construction. With no sharing session
		// it gets an empty collection, not null.
		sharedLibrary = new SharedLibraryView(() => this.network, PublishPrimaryLibraryAsync,
			RestrictPrimaryLibrary, () => primary is { IsClosed: false },
			() => primarySharingSession?.GetPublishedLocalFiles() ?? [], RefreshSecondarySharesAsync);
		sharedLibrary.LibrarySettingsRequested += () => ShowSettings(false, true);
		Text = AppTitle;
		// The resource stream and the Icon built from it are disposed at the end of these using
		// blocks. Only the clone stays alive, as the form icon, until the form's Disposed event.
		using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("MX4U.ico")) {
			using var sourceIcon = new Icon(iconStream!);
			appIcon = (Icon)sourceIcon.Clone();
			Icon = appIcon;
			Disposed += (_, _) => appIcon.Dispose();
		}
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(1120, 700);
		MinimumSize = new Size(820, 480);
		Font = new Font("Segoe UI", 10f);
		webChatHost = new WebChatHost(FetchPublicChannelsForWebAsync, diagnostics.Write);
		browser = new(FetchChannelsAsync);
        // The join status is shown before the await, so the browser shows feedback while
        // OpenRoomAsync is still running.
        browser.RoomSelected += async room => {
			browser.ShowJoinStatus($"Opening {room}…");
			await OpenRoomAsync(room);
		};
		browser.HostRequested += async name => await HostRoomAsync(name);
		browser.CloseRequested += () => tabs.SelectedPage = home;
		channels.Controls.Add(browser);

		privateWindow.Controls.Add(privateMessages);
		privateMessages.MessageSent += privateWindow.Hide;
		privateMessages.CloseRequested += privateWindow.Hide;
		privateMessages.ReplyRequested += user => OpenMessage(user, false);
		privateMessages.LookupRequested += async (user, browse) => await ShowLookupAsync(user, browse, privateWindow);
		privateMessages.IgnoreRequested += ToggleIgnore;
		privateMessageFlash.Tick += (_, _) => {
			showMessageIcon = !showMessageIcon;
			UpdateMessageIndicators();
		};
		privateWindow.VisibleChanged += (_, _) => messageWindowButton.Visible = privateWindow.Visible;
		privateWindow.Activated += (_, _) => MarkSelectedMessageRead();
		privateMessages.ConversationSelected += () => {
			if (privateMessages.SelectedRecipient is { } recipient) {
				SetPrivateWindowCaption(recipient);
			}
			MarkSelectedMessageRead();
		};
		messageWindowButton.Click += (_, _) => privateWindow.Activate();
		// A user close only hides the window and cancels the close, so the window and its
		// conversation view are kept for reuse. On a close for any other reason, or once the main
		// form is closing, the close goes ahead.
		privateWindow.FormClosing += (_, e) => {
			if (e.CloseReason != CloseReason.UserClosing || closing) {
				return;
			}
			e.Cancel = true;
			privateWindow.Hide();
		};

		tabs.Controls.Add(home);
		tabs.Controls.Add(channels);
		Disposed += (_, _) => {
			privateWindow.Dispose();
			privateMessageFlash.Dispose();
			unreadEnvelope.Dispose();
		};
		// This is the first of two PageChanged handlers. It starts the channel list only when the
		// channels page becomes the selected page.
		tabs.PageChanged += async (_, _) => {
			if (tabs.SelectedPage == channels)
				await StartChannelsAsync();
		};
		toolbar = new FlowLayoutPanel {
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = true, Padding = new Padding(1), BackColor = SystemColors.Control
		};
		primaryToolbar = toolbar;
		chat = NavigationButton("Chat", null, active: true,
			icon: '\uE8BD');
		roomStrip = new FlowLayoutPanel {
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = true, Padding = new Padding(5, 3, 5, 3), BackColor = SystemColors.ControlLight,
			AccessibleName = "Channels and joined rooms"
		};
		roomSelectors = new Dictionary<MainPage, CheckBox>();
		roomTips = new ToolTip();
		Disposed += (_, _) => roomTips.Dispose();
		// Starts on the channel list so the Chat button has a page to return to before any room is
		// opened. The second PageChanged handler below moves it to the channel page or a room page
		// whenever one of them is selected.
		lastChatPage = channels;
		chat.Click += ShowChat;
		// Room pages are added to and removed from the page host at run time, so the Chat button
		// state is refreshed on both events as well as on page changes.
		tabs.ControlAdded += (_, _) => UpdateChatState();
		tabs.ControlRemoved += (_, _) => UpdateChatState();
		tabs.PageChanged += (_, _) => {
			if (tabs.SelectedPage is MainPage page &&
				(page == channels || roomTabs.ContainsValue(page))) {
				lastChatPage = page;
			}
			UpdateChatState();
		};
		UpdateChatState();
		var networkButton = NavigationButton("Networks", null, active: true,
			icon: '\uE7F4');
		libraryPage = new MainPage("Shared files");
		libraryPage.Controls.Add(sharedLibrary);
		tabs.Controls.Add(libraryPage);
		var libraryButton = NavigationButton("Shared Files", null, true,
			'\uE8B7');
		libraryButton.Click += (_, _) => tabs.SelectedPage = libraryPage;
		toolbar.Controls.Add(networkButton);
		toolbar.Controls.Add(libraryButton);
		toolbar.Controls.Add(chat);
		searchPage = new MainPage("Search");
		search = CreateSearchView(this);
		searchPage.Controls.Add(search);
		sharedLibrary.SearchNetworkRequested += () => tabs.SelectedPage = searchPage;
		sharedLibrary.SearchForFileRequested += SearchForSharedFileAsync;
		tabs.Controls.Add(searchPage);
		toolbar.Controls.Add(NavigationButton(
			"Search", () => tabs.SelectedPage = searchPage, icon: '\uE721'));
		// A null saved list is treated as no ignored users.
		ignoredUsers.Set(preferences.IgnoredUsers ?? []);
		privateMessages.Contacted += recipient => RememberContact(recipient, false);
		hotlistButton = NavigationButton("Hotlist", null, true, '\uE734');
		hotlistButton.Click += (_, _) => ShowHotlist();
		toolbar.Controls.Add(hotlistButton);
		hotlistIcon = hotlistButton.Image;
		ConnectHotlist(hotlist);
		var downloadsButton = NavigationButton("Transfers", null, true,
			'\uE8CB');
		downloadsButton.Click += (_, _) => tabs.SelectedPage = transfersPage;
		transfersPage.Controls.Add(transfers);
		transfers.LookupRequested += (peer, browse) => ShowLookupAsync(peer, browse);
		transfers.HotlistRequested += recipient => AddToHotlist(recipient.Name, recipient);
		transfers.IgnoreRequested += ToggleIgnore;
		// A method group is assigned, so the transfers view asks the live ignore list each time
		// and sees later ignore or unignore changes without being told.
		transfers.IsIgnored = ignoredUsers.Contains;
		transfers.LoadIncompleteRequested += LoadIncompleteDownloads;
		transfers.DownloadCleared += ForgetDownload;
		transfers.DownloadRemovalRequested += RemoveDownload;
		transfers.DownloadDeletionRequested += ConfirmDeleteDownloadFile;
		transfers.FindSourcesRequested += FindDownloadSourcesNow;
		transfers.PrioritizeDownloadRequested += id => MoveDownloadToFront(id, false);
		transfers.OptionsRequested += () => ShowSettings();
		transfers.IncomingFolderRequested += OpenIncomingFolder;
		transfers.MessageRequested += AddressMessage;
		tabs.Controls.Add(transfersPage);
		toolbar.Controls.Add(downloadsButton);
		// Row 0 sizes to the throttle button; the two graphs share the rest of the height equally,
		// 50% each.
		var bandwidthControls = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 1, RowCount = 3, Padding = new Padding(8)
		};
		bandwidthControls.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		bandwidthControls.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		bandwidthControls.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		bandwidthControls.Controls.Add(NavigationButton(
			"Adjust incoming and outgoing throttles",
			() => ShowSettings(true, false), true, null), 0, 0);
		bandwidthControls.Controls.Add(downloadGraph, 0, 1);
		bandwidthControls.Controls.Add(uploadGraph, 0, 2);
		bandwidthPage.Controls.Add(bandwidthControls);
		tabs.Controls.Add(bandwidthPage);
		bandwidthButton = NavigationButton("Bandwidth", () => tabs.SelectedPage = bandwidthPage,
			true, '\uE9D9');
		toolbar.Controls.Add(bandwidthButton);
		var typeGroup = new GroupBox {
			Text = "Connection type",
			Dock = DockStyle.Top,
			Height = 210,
			Padding = new Padding(12, 5, 12, 8)
		};
		var secondaryLabel = new Label {
			Text = "Connect through another user's Primary. Choose Secondary if your " +
				   "router or firewall prevents incoming connections.",
			Dock = DockStyle.Top, Height = 61,
			Padding = new Padding(22, 2, 0, 0)
		};
		var primaryLabel = new Label {
			Text = "Connect directly to other Primaries and help carry network traffic. " +
				   "Primary needs incoming TCP and UDP and uses more upload bandwidth.",
			Dock = DockStyle.Top, Height = 60,
			Padding = new Padding(22, 0, 0, 0)
		};
		// Controls docked to the top stack in reverse of the order they are added, so
		// secondaryMode ends up highest, then its label, then primaryMode and its label.
		typeGroup.Controls.Add(primaryLabel);
		typeGroup.Controls.Add(primaryMode);
		typeGroup.Controls.Add(secondaryLabel);
		typeGroup.Controls.Add(secondaryMode);
		// This is set before the CheckedChanged handlers are attached, so restoring the saved
		// choice does not run ChangeConnectionModeAsync at startup. Both radio buttons share
		// typeGroup as their parent, so checking primary clears secondary.
		if (preferences.PreferPrimaryConnection) {
			primaryMode.Checked = true;
		}
		primaryMode.CheckedChanged += ChangeConnectionModeAsync;
		secondaryMode.CheckedChanged += ChangeConnectionModeAsync;
		var identityGroup = new GroupBox {
			Text = "Network identity",
			Dock = DockStyle.Top,
			Height = 82,
			Padding = new Padding(14, 8, 14, 10)
		};
		var identityLayout = new TableLayoutPanel {
			Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1
		};
		identityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		// The middle column takes all the width left over from the label and the button, and the
		// screen name is cut off with an ellipsis when it does not fit.
		identityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		identityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		var nameLabel = new Label {
			Text = "Screen name",
			AutoSize = true,
			Anchor = AnchorStyles.Left
		};
		renameIdentity.Anchor = AnchorStyles.Right;
		renameIdentity.MinimumSize = new Size(96, 32);
		identityLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		identityLayout.Controls.Add(nameLabel, 0, 0);
		identityLayout.Controls.Add(nickname, 1, 0);
		identityLayout.Controls.Add(renameIdentity, 2, 0);
		renameIdentity.Click += async (_, _) => await RenameAsync();
		identityGroup.Controls.Add(identityLayout);
		Disposed += (_, _) => networkIdentityTip.Dispose();
		var statusGroup = new GroupBox {
			Dock = DockStyle.Top,
			Height = 115,
			Text = "Connection Status",
			Padding = new Padding(18, 4, 10, 8)
		};
		var statusLayout = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 2
		};
		// The lamp sits in a fixed 55-pixel column and spans both rows. The state headline gets a
		// fixed 39-pixel row, and the detail text fills what is left.
		statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55));
		statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
		statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		statusLayout.Controls.Add(lamp, 0, 0);
		statusLayout.SetRowSpan(lamp, 2);
		statusLayout.Controls.Add(networkState, 1, 0);
		statusLayout.Controls.Add(networkStatus, 1, 1);
		statusGroup.Controls.Add(statusLayout);
		networkFlash.Tick += (_, _) => lamp.Flash();
		var connectionButtons = new TableLayoutPanel {
			Dock = DockStyle.Top,
			Height = 44,
			ColumnCount = 2,
			RowCount = 1
		};
		connectionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		connectionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		connectNetwork.Dock = disconnectNetwork.Dock = DockStyle.Fill;
		connectNetwork.Margin = new Padding(3, 3, 8, 3);
		disconnectNetwork.Margin = new Padding(8, 3, 3, 3);
		connectionButtons.Controls.Add(connectNetwork, 0, 0);
		connectionButtons.Controls.Add(disconnectNetwork, 1, 0);
		diagnosticsPathTip = new ToolTip();
		// 900,000 ms is 15 minutes between heartbeat lines. The timer only runs while the
		// diagnostics box is checked.
		diagnosticHeartbeat = new System.Windows.Forms.Timer { Interval = 900_000 };
		diagnosticHeartbeat.Tick += (_, _) => {
			// Peer, secondary and search counts are added only while a primary connection is open;
			// otherwise the suffix is empty.
			var primaryStatus = primary is { IsClosed: false } activePrimary
				? $" P={activePrimary.PrimaryPeerCount}, S={activePrimary.IncomingSecondaryCount}, spm={activePrimary.SearchesPerMinute} (local and attached Secondary searches)."
				: "";
			diagnostics.Write($"Heartbeat. Network state: {networkState.Text}. Hosted room open: {hostedRoom is not null}.{primaryStatus}");
		};
		diagnosticsPathTip.SetToolTip(enableDiagnostics, diagnostics.FilePath);
		Disposed += DisposeDiagnosticIndicators;
		enableDiagnostics.CheckedChanged += async (_, _) => {
			preferences.DiagnosticLogging = enableDiagnostics.Checked;
			preferences.Save();

			// Logging is started before "enabled" is written, and "disabled" is written before
			// logging stops, so both markers land in the log file. An open hosted room, which logs
			// through the same file, is noted.
			if (enableDiagnostics.Checked) {
				diagnosticHeartbeat.Start();
				EnableDiagnosticsChanged(enableDiagnostics, EventArgs.Empty);
				if (hostedRoom is not null) {
					diagnostics.Write("Hosted room open: the room writes its events to this log.");
				}
				diagnostics.Write("Diagnostics enabled.");
			} else {
				diagnosticHeartbeat.Stop();
				diagnostics.Write("Diagnostics disabled.");
				EnableDiagnosticsChanged(enableDiagnostics, EventArgs.Empty);
			}
		};

		// This runs after the handler is attached on purpose. If the saved setting is on, the
		// checked change fires the handler, which starts the heartbeat, logging and the "enabled"
		// marker. If the setting is off, the box is already unchecked, so no event fires.
		enableDiagnostics.Checked = preferences.DiagnosticLogging;
		connectNetwork.Click += async (_, _) => {
			// Stopping the retry timer first keeps a pending automatic retry from starting a
			// second connection attempt while this manual one runs.
			networkRetry.Stop();
			// Primary mode returns right after ConnectPrimaryAsync; only the secondary path has a
			// catch here.
			if (primaryMode.Checked) {
				await ConnectPrimaryAsync();
				return;
			}
			try {
				await GetNetworkAsync();
			} catch (Exception ex) when (IsConnectionError(ex)) {
				// The error is shown only if the form is not closing, no retry is queued, and the
				// failure is not a cancellation. Any status text already on screen is left as it
				// is in those cases.
				if (!closing && !networkRetry.Enabled && ex is not OperationCanceledException) {
					networkStatus.Text = ex.Message;
				}
			}
		};
		networkRetry.Tick += async (_, _) => {
			// Stopping at the start makes each Start produce exactly one attempt; a further retry
			// needs the timer to be started again.
			networkRetry.Stop();
			if (closing) {
				return;
			}
			if (primaryMode.Checked) {
				await ConnectPrimaryAsync();
				return;
			}
			try {
				await GetNetworkAsync();
			} catch (Exception ex) when (IsConnectionError(ex)) {
				if (!closing && !networkRetry.Enabled && ex is not OperationCanceledException) {
					networkStatus.Text = ex.Message;
				}
			}
		};
		disconnectNetwork.Click += (_, _) => {
			if (!ConfirmStoppingActivity("Disconnect from the network?", "Disconnect")) {
				return;
			}
			// The counter goes up before DisconnectNetwork runs, so that code and the handlers it
			// triggers already see this disconnect as a manual one.
			manualDisconnects++;
			DisconnectNetwork();
		};
		networkPage = new Panel {
			Dock = DockStyle.Fill,
			AutoScroll = true,
			BackColor = SystemColors.Control
		};
		var peerNetworkButton = NavigationButton("WinMX Peer Network", null, true, '\uE774');
		networkContent = new Panel {
			Top = 14,
			Width = 620,
			Height = 510
		};
		networkContent.Controls.Add(typeGroup);
		networkContent.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
		networkContent.Controls.Add(identityGroup);
		networkContent.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
		networkContent.Controls.Add(statusGroup);
		networkContent.Controls.Add(connectionButtons);
		networkPage.Controls.Add(networkContent);
		// Centres the fixed 620-pixel content block, with a 24-pixel floor. Example: at a client
		// width of 1000 the left edge is (1000 − 620) / 2 = 190; at 600 the result would be −10,
		// so it is clamped to 24.
		networkPage.Resize += (_, _) => networkContent.Left =
			Math.Max(24, (networkPage.ClientSize.Width - networkContent.Width) / 2);
		home.Controls.Add(networkPage);
		var networkSections = new TableLayoutPanel {
			Dock = DockStyle.Top,
			Height = 47,
			ColumnCount = 2,
			Padding = new Padding(4, 2, 4, 2)
		};
		networkSections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		networkSections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		peerNetworkButton.Dock = DockStyle.Fill;
		networkSections.Controls.Add(peerNetworkButton, 0, 0);
		var diagnosticsButton = NavigationButton("Connection Diagnostics", null, true, null);
		diagnosticsButton.Dock = DockStyle.Fill;
		peerNetworkButton.Margin = new Padding(0, 2, 5, 2);
		diagnosticsButton.Margin = new Padding(5, 2, 0, 2);
		networkSections.Controls.Add(diagnosticsButton, 1, 0);
		// The diagnostics view gets a lambda for preferences, so it always reads the form's
		// current preferences object.
		connectionDiagnostics = new(Diagnostics, () => preferences) {
			Visible = false
		};
		home.Controls.Add(connectionDiagnostics);
		networkButton.Click += (_, _) => ShowOverview();
		peerNetworkButton.Click += (_, _) => ShowOverview();
		diagnosticsButton.Click += ShowConnectionDiagnostics;
		networkSectionButtons = networkSections;
		home.Controls.Add(networkSections);
		ShowNetworkState("Offline", "Click Connect to use the WinMX Peer Network.",
			ConnectionLampState.Offline);
		// The fill panel is added to the form first and the top bars afterwards, so the later
		// top-docked bars take their edges first and the pages fill what is left. StatusStrip
		// docks to the bottom by default.
		var pages = new Panel { Dock = DockStyle.Fill };
		pages.Controls.Add(tabs);
		hotlistPanel.Controls.Add(hotlist);
		pages.Controls.Add(hotlistPanel);
		Controls.Add(pages);
		var status = new StatusStrip();
		_ = status.Items.Add(networkFooter);
		_ = status.Items.Add(admissionWarning);
		Controls.Add(status);
		Controls.Add(roomStrip);
		Controls.Add(toolbar);
		var indicators = new FlowLayoutPanel {
			Dock = DockStyle.Top, AutoSize = true, WrapContents = false
		};
		// Stays hidden until the private-message window is shown; the VisibleChanged handler above
		// then keeps it in step with that window.
		messageWindowButton.Visible = false;
		indicators.Controls.Add(messageWindowButton);
		Controls.Add(indicators);
		top = new Panel { Dock = DockStyle.Top, Height = 34 };
		secondaryActions = new FlowLayoutPanel {
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false
		};
		secondaryActions.Controls.AddRange([
		                NavigationButton("Ignored", ShowIgnoredUsers,
                                 icon: '\uE733'),
		                NavigationButton("Settings", ShowSettings,
							 icon: '\uEC7A'),
            NavigationButton("Help", ShowHelp,
                icon: '\uE897')
		                ]);
		utilityToolbar = secondaryActions;
		top.Controls.Add(announcementBar);
		top.Controls.Add(secondaryActions);
		// Margins and minimum sizes are set after AddRange, because only then are the three
		// buttons in the panel's Controls collection.
		foreach (Control control in secondaryActions.Controls) {
			control.Margin = new Padding(4, 1, 4, 1);
			control.MinimumSize = new Size(80, 28);
		}
		// The toolbars are resized again whenever the top bar, the hotlist button, the utility
		// buttons or the announcement text change size or position, as well as once now.
		top.SizeChanged += (_, _) => UpdateToolbarSizes();
		hotlistButton.LocationChanged += (_, _) => UpdateToolbarSizes();
		hotlistButton.SizeChanged += (_, _) => UpdateToolbarSizes();
		secondaryActions.SizeChanged += (_, _) => UpdateToolbarSizes();
		announcementBar.ContentWidthChanged += (_, _) => UpdateToolbarSizes();
		toolbar.FontChanged += ToolbarFontChanged;
		UpdateToolbarSizes();
		Controls.Add(top);
		// Runs after the control tree is built, so the styling reaches every button created above.
		ButtonAppearance.Apply(this);
		foreach (var button in toolbar.Controls.OfType<Button>()) {
			button.Margin = new Padding(4, 1, 4, 1);
		}
		Shown += (_, _) => ApplyToolbarDpi();
		DpiChanged += (_, e) => ApplyToolbarDpi(e.DeviceDpiNew);
		ConfigureTrayIcon();
		transferMeter = new System.Windows.Forms.Timer { Interval = 1000 };
		transferMeter.Tick += (_, _) => {
			// With no primary connection both counters read 0.
			long uploaded = primary?.BytesUploaded ?? 0,
				downloaded = primary?.BytesDownloaded ?? 0;
			var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var elapsed = (now - lastTransferSampleMilliseconds) / 1_000d;
			// The first tick only records a baseline, since no earlier sample time exists yet; a
			// sample taken in the same millisecond is skipped so it cannot divide by zero.
			if (elapsed > 0 && lastTransferSampleMilliseconds > 0) {
				// Negative differences are clamped to zero, so a counter that drops, such as when
				// the primary is replaced or gone, gives a rate of 0 instead of a negative one.
				// Example: 60,000 bytes now against 10,000 at a sample 2 s earlier gives 25,000
				// B/s.
				uploadRate = Math.Max(0, uploaded - lastTransferSampleUploaded) / elapsed;
				downloadRate = Math.Max(0, downloaded - lastTransferSampleDownloaded) /
							   elapsed;
			}

			lastTransferSampleUploaded = uploaded;
			lastTransferSampleDownloaded = downloaded;
			lastTransferSampleMilliseconds = now;
		};
		// TransferMeterTick samples the graphs from the transfer rows, so Secondary transfers show too.
		transferMeter.Tick += TransferMeterTick;
		transferMeter.Start();
		Disposed += (_, _) => transferMeter.Dispose();
		ApplyPreferences();
		Shown += async (_, _) => {
			LoadIncompleteDownloads();
			// The port check runs on every start, even when auto-connect is off, so the user is
			// warned either way.
			var portsConflict = WarnAboutOccupiedPorts();
			// Auto-connect is skipped when it is turned off, and also in primary mode when the
			// ports are in use. Secondary mode still connects when the ports conflict.
			if (!preferences.AutoConnect || (primaryMode.Checked && portsConflict)) {
				return;
			}
			if (primaryMode.Checked) {
				await ConnectPrimaryAsync();
				return;
			}
			try {
				await GetNetworkAsync();
			} catch (Exception ex) when (IsConnectionError(ex)) {
				if (!closing && !networkRetry.Enabled && ex is not OperationCanceledException) {
					networkStatus.Text = ex.Message;
				}
			}
		};
	}
}
