/*
 * Builds a modal settings dialog. A tree on the left picks one of several pages, and all pages sit
 * in a single host panel. Controls are loaded from a ClientPreferences record, while the ports and
 * peer cache come from their own loaders. Edits stay in the controls and in a few fields (speed,
 * list colours, the cache-edited flag) until OK or Apply calls SaveChanges. SaveChanges checks
 * startup rooms, relay port and cache host, builds a new record from the saved baseline and writes
 * it only when it differs. Afterwards callers read Preferences, TcpChanged, UdpChanged,
 * SecondaryUploads and DiagnosticsEnabled.
 */
using WinMX.Core;

using System.Drawing;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WinMX.Desktop;

/// <summary>
/// Two-pane preference window.
/// </summary>
internal sealed class SettingsForm : InsetDialog
{
	/// <summary>
	/// Holds IP addresses as normalised strings: Block adds to it, Remove takes selected items out,
	/// and SaveChanges copies it into BlockedAddresses.
	/// </summary>
	readonly ListBox blockedAddresses = new();

	/// <summary>
	/// The last record loaded or successfully saved; each save replaces it, so a caller reading it
	/// after Apply or OK sees the stored values.
	/// </summary>
	internal ClientPreferences Preferences { get; private set; }

	/// <summary>
	/// Each node's Tag holds its page control, and AfterSelect shows only the tagged page.
	/// </summary>
	readonly TreeView navigation = new() { Width = 165, HideSelection = false };
	readonly Panel pageHost = new() { Dock = DockStyle.Fill, Padding = new Padding(6) };
	/// <summary>
	/// Shared status line for validation messages, save errors and the Apply confirmation.
	/// </summary>
	readonly Label feedback = new() { AutoSize = true, ForeColor = Color.DarkRed };
	readonly CheckBox startupRoomsEnabled = Check("", false);
	/// <summary>
	/// Column order matters: index 1 is the password column that CellFormatting masks and
	/// EditingControlShowing edits with a password box.
	/// </summary>
	readonly DataGridView startupRooms = new() { Width = 345, Height = 140, AccessibleName = "Rooms to join on startup" };
	/// <summary>
	/// Baseline that SaveChanges copies with `with`, so fields this form never edits carry over
	/// unchanged; comparing against it decides whether anything is written.
	/// </summary>
	ClientPreferences saved;
	readonly ComboBox language = new() { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
	(int Tcp, int Udp) savedPorts;
	PeerCacheSettings savedCache;
	readonly TextBox cacheHost = new();
	readonly NumericUpDown cacheTcp = new();
	readonly NumericUpDown cacheUdp = new();
	/// <summary>
	/// Set by any typing in the host box; only then is the host checked by Uri.CheckHostName, so an
	/// untouched host loaded from file is not rejected. Cleared after a save.
	/// </summary>
	bool cacheEdited;

	// Pages
	readonly NumericUpDown tcp = Port(9720, "TCP search port");
	/// <summary>
	/// Both port boxes start at 9720, but the constructor overwrites them with the stored ports.
	/// </summary>
	readonly NumericUpDown udp = Port(9720, "UDP search port");
	/// <summary>
	/// Port gives this box a minimum of 1; the constructor lowers it to 0 so the relay can be
	/// turned off.
	/// </summary>
	readonly NumericUpDown publicRelayPort = Port(9865, "Public upload relay TCP port");
	/// <summary>
	/// Each accept radio is placed by PortPage in a grid with its own "unavailable" radio, so
	/// checking one clears the other within that page.
	/// </summary>
	readonly RadioButton acceptTcp = Radio("Incoming TCP &port:", true);
	readonly RadioButton acceptUdp = Radio("Incoming U&DP port:", false);

	// Behaviour
	readonly CheckBox autoConnect = Check("Reconnect automatically &next time the application starts", true);
	readonly CheckBox fetch = Check("Download channel &names automatically when connected", true);
	readonly CheckBox filterTopic = Check("Follow the &topic's stated search filter in channels", false);
	readonly CheckBox expandSearch = Check("Expand search results at all times", true);
	readonly CheckBox expandDownloads = Check("Expand downloads at all times", true);
	readonly CheckBox switchTransfers = Check("Switch to Transfers if a &download is started", true);
	readonly CheckBox messageSound = Check("Play a sound when a message is received &while you are away", false);
	readonly CheckBox diagnostics = Check("Save diagnostic event instrumentation for troubleshooting", false);

	/// <summary>
	/// Written by the connection-type radios on the Internet page and copied to Speed on save.
	/// </summary>
	ConnectionType speed;
	/// <summary>
	/// List colours as ARGB integers; null means no custom colour, which the sample shows as black
	/// background and WhiteSmoke text.
	/// </summary>
	int? listBackground, listForeground;

	// Internet
	readonly CheckBox upnp = Check("Automatically configure a UPnP &router for incoming TCP and UDP", true);
	readonly CheckBox secondaryUploadsOption = new() { Text = "Accept optional &advanced peer uploads (off by default)", Checked = false, AutoSize = true, MinimumSize = new Size(345, 0) };

	/// <summary>
	/// Reads the checkbox directly, so it reports the current state whether or not a save happened.
	/// </summary>
	internal bool SecondaryUploads => secondaryUploadsOption.Checked;
	readonly TextBox incomingFolder = new() { Width = 250 };

	// Server behaviour
	readonly ComboBox bandwidthAverage = new() { Width = 55, DropDownStyle = ComboBoxStyle.DropDownList };

	// Transfers
	readonly NumericUpDown downloadRate = Number(IncomingTransferScheduler.DefaultMaximumBytesPerSecond / 1024, 4_194_304, "Download limit in KiB per second");

	/// <summary>
	/// Starts at the scheduler's default rate in KiB per second, kept between 1 and 4,194,304 by
	/// Number; the constructor replaces it only when a cap is stored.
	/// </summary>
	readonly NumericUpDown uploadRate = Number(OutgoingTransferScheduler.DefaultMaximumBytesPerSecond / 1024, 4_194_304, "Upload limit in KiB per second");
	/// <summary>
	/// An unchecked box saves a limit of 0, and the rate box next to it is then ignored.
	/// </summary>
	readonly CheckBox capDownload = Check("", false);
	readonly CheckBox capUpload = Check("", false);
	/// <summary>
	/// Number gives all four slot boxes a minimum of 1.
	/// </summary>
	readonly NumericUpDown uploadSlots = Number(2, 5, "Maximum simultaneous uploads");
	readonly NumericUpDown primaryDownloadSlots = Number(3, 5, "Primary user downloads");
	readonly NumericUpDown incomingSecondarySlots = Number(0, 5, "Advanced peer uploads");
	readonly NumericUpDown roomLimit = Number(4, 10, "Users permitted by a conferencing room");
	/// <summary>
	/// Both flags are recomputed on each save attempt that passes the relay-port check, by
	/// comparing the requested ports with savedPorts.
	/// </summary>
	internal bool TcpChanged { get; private set; }
	internal bool UdpChanged { get; private set; }
	internal bool DiagnosticsEnabled => diagnostics.Checked;

	/// <summary>
	/// Loads every control from the given preferences (ports and peer cache from their own
	/// loaders) and opens on the bandwidth or library page when asked.
	/// </summary>
	internal SettingsForm(ClientPreferences preferences, bool allowSecondaryUploads, bool diagnosticsEnabled, Control librarySettingsPage, bool openBandwidthPage, bool openLibraryPage) : base('\uE713')
	{
		Text = "Settings";
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new Size(640, 500);
		MinimumSize = new Size(560, 420);
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		// Preferences and the baseline both begin as the caller's record.
		Preferences = saved = preferences;
		savedPorts = IncomingPortSettings.Load();
		// Without a usable App/peer-cache.txt the page starts from the saved fields, so the user
		// can enter a cache here.
		try { savedCache = PeerCacheSettings.Load(); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			savedCache = new(preferences.PeerCacheHost, preferences.PeerCacheSecondaryTcpPort, preferences.PeerCachePrimaryUdpPort);
		}

		speed = preferences.Speed;
		listBackground = preferences.ListBackground;
		listForeground = preferences.ListForeground;
		acceptTcp.Checked = preferences.TcpEnabled;
		acceptUdp.Checked = preferences.UdpEnabled;
		// The port boxes show the separately stored ports, not the port fields of the preferences
		// record.
		tcp.Value = savedPorts.Tcp;
		udp.Value = savedPorts.Udp;
		// 0 turns the relay off, as the relay-port message tells the user.
		publicRelayPort.Minimum = 0;
		// Clamped because a NumericUpDown throws when Value falls outside Minimum..Maximum; for
		// example, 70000 becomes 65535.
		publicRelayPort.Value = Math.Clamp(preferences.PublicRelayPort, 0, 65535);
		autoConnect.Checked = preferences.AutoConnect;
		fetch.Checked = preferences.FetchChannels;
		filterTopic.Checked = preferences.FilterChannelTopics;
		expandSearch.Checked = preferences.ExpandSearchResults;
		expandDownloads.Checked = preferences.ExpandDownloads;
		switchTransfers.Checked = preferences.SwitchToTransfers;
		messageSound.Checked = preferences.PrivateMessageSound;
		diagnostics.Checked = diagnosticsEnabled;
		upnp.Checked = preferences.UpnpEnabled;
		secondaryUploadsOption.Checked = allowSecondaryUploads;
		incomingFolder.Text = preferences.IncomingFolder;
		// The limits are kept in bytes per second and edited in KiB per second.
		capDownload.Checked = preferences.DownloadByteLimit > 0;
		capUpload.Checked = preferences.UploadByteLimit > 0;
		// Rounds up to whole KiB: a stored 1500 bytes/s gives (1500+1023)/1024 = 2 KiB/s, which
		// saving writes back as 2048; the clamp keeps at least 1.
		if (capDownload.Checked)
			downloadRate.Value = Math.Clamp((preferences.DownloadByteLimit + 1023) / 1024, 1, 4_194_304);
		if (capUpload.Checked)
			uploadRate.Value = Math.Clamp((preferences.UploadByteLimit + 1023) / 1024, 1, 4_194_304);
		// Each value is clamped to its own box's range so loading never throws; for example, a
		// stored UploadSlots of 9 shows as 5.
		foreach (var (box, value) in new[] { (uploadSlots, preferences.UploadSlots), (primaryDownloadSlots, preferences.PrimaryDownloadSlots), (incomingSecondarySlots, preferences.IncomingSecondarySlots), (roomLimit, preferences.HostedRoomLimit) })
			box.Value = Math.Clamp(value, (int)box.Minimum, (int)box.Maximum);
		// Boxed ints, as SaveChanges reads them back.
		bandwidthAverage.Items.AddRange(Enumerable.Range(1, 8).Cast<object>().ToArray());
		// SelectedItem matches the boxed int by value; the clamp makes sure a listed item exists,
		// so a stored 0 selects 1 and a stored 12 selects 8.
		bandwidthAverage.SelectedItem = Math.Clamp(preferences.BandwidthAverageSeconds, 1, 8);
		blockedAddresses.Items.AddRange(preferences.BlockedAddresses);
		language.Items.AddRange(UiLanguage.Choices().ToArray());
		// Falls back to the first choice when the stored code matches none, which needs Choices to
		// return at least one entry.
		language.SelectedItem = language.Items.Cast<UiLanguageChoice>().FirstOrDefault(choice => choice.Code == preferences.Language) ?? language.Items[0];
		cacheHost.Text = savedCache.Host;
		cacheHost.Width = 250;
		// Both cache port boxes are limited to 1..65535, and the stored values are clamped into
		// that range.
		foreach (var (box, value, name) in new[] { (cacheTcp, savedCache.SecondaryTcpPort, "Peer cache TCP port"), (cacheUdp, savedCache.PrimaryUdpPort, "Peer cache UDP port") })
		{
			box.Minimum = 1;
			box.Maximum = 65535;
			box.Value = Math.Clamp(value, 1, 65535);
			box.Width = 73;
			box.AccessibleName = name;
		}
		// Only host edits set the flag; changing a cache port alone does not bring in the host
		// check.
		cacheHost.TextChanged += (_, _) => cacheEdited = true;

		// Startup rooms: passwords are shown to the editor in plain text and masked when painted,
		// so the saved, protected text is opened here and protected again on save.
		startupRooms.Columns.Add("Address", "Room");
		startupRooms.Columns.Add("Password", "Password");
		startupRooms.Columns.Add("Greeting", "Greeting");
		startupRooms.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		startupRooms.RowHeadersVisible = false;
		// Masks stored passwords when cells are painted, while the cell values keep the real text
		// for editing and saving.
		startupRooms.CellFormatting += CellFormatting;
		startupRooms.EditingControlShowing += (_, args) =>
		{
			// Set on every edit, so a text box shown for another column has masking turned off
			// again.
			if (args.Control is TextBox editor)
				editor.UseSystemPasswordChar = startupRooms.CurrentCell?.ColumnIndex == 1;
		};
		startupRoomsEnabled.Checked = preferences.JoinRoomsOnStartup;
		// A null list counts as empty, and rooms beyond MaximumRooms are not loaded.
		foreach (var address in (preferences.StartupRoomAddresses ?? []).Take(StartupRoomLogin.MaximumRooms))
		{
			string password;
			// A password that cannot be unprotected or decoded shows as empty so the row still
			// loads; saving with it empty stores no password for that room.
			try { password = StartupRoomLogin.Read(preferences, address) ?? ""; }
			catch (Exception exception) when (exception is CryptographicException or FormatException) { password = ""; }
			startupRooms.Rows.Add(address, password, preferences.StartupGreetingFor(address));
		}

		var blockedAddress = new TextBox { Width = 180, AccessibleName = "Address to block" };
		var block = new Button { Text = "&Block", AutoSize = true };
		var unblock = new Button { Text = "&Remove", AutoSize = true };
		blockedAddresses.Width = 345;
		blockedAddresses.Height = 150;
		blockedAddresses.SelectionMode = SelectionMode.MultiExtended;
		block.Click += (_, _) =>
		{
			// Trimmed and parsed, then stored in the parser's canonical form, so two spellings of
			// one address collapse into a single entry.
			if (!System.Net.IPAddress.TryParse(blockedAddress.Text.Trim(), out var address))
			{
				feedback.Text = "Enter an IP address such as 192.0.2.10.";
				return;
			}
			if (!blockedAddresses.Items.Contains(address.ToString()))
				blockedAddresses.Items.Add(address.ToString());
			// Cleared only after a valid address; on failure the text stays for correction and the
			// message explains why.
			blockedAddress.Clear();
		};
		unblock.Click += (_, _) =>
		{
			// Copied to an array first, because removing items changes SelectedItems while it is
			// being enumerated.
			foreach (var selected in blockedAddresses.SelectedItems.Cast<string>().ToArray())
				blockedAddresses.Items.Remove(selected);
		};
		var browse = new Button { Text = "B&rowse…", AutoSize = true };
		browse.Click += (_, _) =>
		{
			using var dialog = new FolderBrowserDialog { SelectedPath = incomingFolder.Text };
			if (dialog.ShowDialog(this) == DialogResult.OK)
				incomingFolder.Text = dialog.SelectedPath;
		};

		var nodes = navigation.Nodes;
		// Kept in a variable so the navigation buttons can be added once the nodes they jump to
		// exist.
		var generalPage = Page(autoConnect, fetch, filterTopic, expandSearch, expandDownloads, switchTransfers, messageSound, diagnostics, Row(Caption("Interface language:"), language), Caption("A new language shows the next time the application starts."));
		var general = AddPage(nodes, "General", generalPage);
		var rooms = AddPage(nodes, "Startup rooms", Page(Row(startupRoomsEnabled, Caption("Join these rooms when connected")), startupRooms, Caption("Passwords are protected for your Windows account. A greeting is sent to the room after joining.")));
		var internet = AddPage(nodes, "Internet", InternetPage());
		// The relay port row goes on the TCP page through PortPage's optional extra control.
		var tcpPage = AddPage(internet.Nodes, "TCP port", PortPage(acceptTcp, tcp, "TCP", "Incoming TCP &unavailable (behind a firewall)", "Other users connect to this port to browse and download your files.", Row(Caption("Public upload relay TCP port:"), publicRelayPort)));
		AddPage(internet.Nodes, "UDP port", PortPage(acceptUdp, udp, "UDP", "Incoming UDP u&navailable (behind a firewall)", "Searches and messages arrive on this port."));
		var router = AddPage(internet.Nodes, "Router", Page(upnp, secondaryUploadsOption, Row(Caption("Advanced peer upload slots:"), incomingSecondarySlots), Caption("UPnP forwards the incoming ports on routers that allow it.")));
		AddPage(internet.Nodes, "Peer cache", Page(Caption("The peer cache server introduces this client to the network."), Row(Caption("Host:"), cacheHost), Row(Caption("Secondary TCP port:"), cacheTcp), Row(Caption("Primary UDP port:"), cacheUdp)));
		AddPage(internet.Nodes, "Blocked addresses", Page(Caption("Connections from these addresses are refused."), blockedAddresses, Row(blockedAddress, block, unblock)));
		var transfers = AddPage(nodes, "Transfers", Page(Caption("Incoming files folder:"), Row(incomingFolder, browse), Row(Caption("Maximum simultaneous uploads:"), uploadSlots), Row(Caption("Primary user downloads:"), primaryDownloadSlots), Row(Caption("Users permitted by a conferencing room:"), roomLimit)));
		var bandwidth = AddPage(transfers.Nodes, "Bandwidth", Page(Row(capDownload, Caption("Limit downloads to"), downloadRate, Caption("KiB/s")), Row(capUpload, Caption("Limit uploads to"), uploadRate, Caption("KiB/s")), Row(Caption("Average the graphs over"), bandwidthAverage, Caption("seconds"))));
		AddPage(nodes, "Appearance", AppearancePage());
		var library = AddPage(nodes, "Shared file types", librarySettingsPage);
		// The caller's control is docked to fill the host panel like the built-in pages.
		librarySettingsPage.Dock = DockStyle.Fill;
		// GoTo needs the target TreeNodes, so this row is added after every page has been created.
		generalPage.Controls.Add(Row(GoTo("Startup rooms…", rooms), GoTo("Ports…", tcpPage), GoTo("Router…", router)));
		// Expanded so the nested Internet and Transfers pages are visible in the tree from the
		// start.
		navigation.ExpandAll();
		navigation.Dock = DockStyle.Left;
		navigation.AfterSelect += (_, args) =>
		{
			foreach (Control each in pageHost.Controls)
				each.Visible = each == args.Node?.Tag;
		};

		var ok = new Button { Text = "OK", Width = 88 };
		var cancel = new Button { Text = "Cancel", Width = 88, DialogResult = DialogResult.Cancel };
		var apply = new Button { Text = "&Apply", Width = 88 };
		// OK has no DialogResult of its own, so the form closes only when SaveChanges sets OK
		// after a successful save; Cancel closes without saving.
		ok.Click += (_, _) => SaveChanges(true);
		apply.Click += (_, _) => SaveChanges(false);
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
		// Right-to-left flow places the first control at the right edge, so the buttons read OK,
		// Cancel, Apply from the left.
		buttons.Controls.AddRange([apply, cancel, ok]);
		var status = new Panel { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(4, 4, 4, 0), Controls = { feedback } };
		AcceptButton = ok;
		CancelButton = cancel;
		// The fill panel is added first and the bottom bars last, because WinForms lays out docked
		// controls from the end of the collection: buttons take the very bottom, status sits above
		// them, navigation takes the left, and pageHost fills the rest.
		Controls.Add(pageHost);
		Controls.Add(navigation);
		Controls.Add(status);
		Controls.Add(buttons);
		// Setting the node raises AfterSelect, which shows its page; the library page wins when
		// both flags are set.
		navigation.SelectedNode = openLibraryPage ? library : openBandwidthPage ? bandwidth : general;
		UiLanguage.Observe(this);
	}

	/// <summary>
	/// Checks and commits every page. With close true it sets DialogResult to OK; otherwise it
	/// stays open and raises Applied. Any rejected input writes feedback and returns with nothing
	/// saved.
	/// </summary>
	void SaveChanges(bool close)
	{
		// Commit an in-progress grid cell edit, as OK would; Enter
		// mid-cell must not lose the row - but don't let the form close
		// early (with nothing saved) when validation rejects it, e.g.
		// blank rows with an invalid empty name mid-edit.
		if (!startupRooms.EndEdit())
			return;

		var addresses = new List<string>();
		// Keyed without case, matching seenAddresses, so per-room passwords and greetings line up
		// with the address check.
		var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var greetings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Rejects addresses that differ only in case; for example, "Lobby" followed by "lobby"
		// throws.
		var seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		try
		{
			foreach (DataGridViewRow row in startupRooms.Rows)
			{
				// The grid's blank entry row is not data.
				if (row.IsNewRow)
					continue;
				var address = (row.Cells[0].Value as string ?? "").Trim();
				var password = (row.Cells[1].Value as string ?? "").Trim();
				var greeting = (row.Cells[2].Value as string ?? "").Trim();
				// Fully blank rows are dropped silently, but a row with only a password or
				// greeting still goes through validation.
				if (address.Length == 0 && password.Length == 0 && greeting.Length == 0)
					continue;

				// A FormatException from this call or the checks below is caught at the end, and
				// its message is shown.
				StartupRoomLogin.Validate(address, password, greeting);
				if (!seenAddresses.Add(address))
					throw new FormatException($"List each startup room once.");
				// Checked before adding, so exactly MaximumRooms rows pass and the next one
				// throws.
				if (addresses.Count == StartupRoomLogin.MaximumRooms)
					throw new FormatException("Enter at most 20 startup rooms.");
				addresses.Add(address);
				if (password.Length > 0)
					passwords.Add(address, StartupRoomLogin.Protect(address, password));
				if (greeting.Length > 0)
					greetings.Add(address, greeting);
			}
		}
		catch (FormatException exception)
		{
			feedback.Text = exception.Message;
			return;
		}
		catch (CryptographicException)
		{
			feedback.Text = "Windows could not protect the startup room passwords.";
			return;
		}

		// Built from the baseline. BlockedAddresses reuses the saved array when the list is
		// unchanged, so a comparison by reference sees no change for that field.
		var updated = saved with
		{
			Speed = speed,
			TcpEnabled = acceptTcp.Checked,
			UdpEnabled = acceptUdp.Checked,
			AutoConnect = autoConnect.Checked,
			JoinRoomsOnStartup = startupRoomsEnabled.Checked,
			StartupRoomAddresses = addresses.ToArray(),
			StartupRoomPasswords = passwords,
			// The old single-value line is superseded by per-room greetings.
			StartupRoomGreeting = "",
			StartupRoomGreetings = greetings,
			FetchChannels = fetch.Checked,
			FilterChannelTopics = filterTopic.Checked,
			DiagnosticLogging = diagnostics.Checked,
			AllowSecondaryUploads = secondaryUploadsOption.Checked,
			PublicRelayPort = (int)publicRelayPort.Value,
			UpnpEnabled = upnp.Checked,
			BlockedAddresses = blockedAddresses.Items.Cast<string>().SequenceEqual(saved.BlockedAddresses) ? saved.BlockedAddresses : blockedAddresses.Items.Cast<string>().ToArray(),
			ExpandSearchResults = expandSearch.Checked,
			ExpandDownloads = expandDownloads.Checked,
			SwitchToTransfers = switchTransfers.Checked,
			PrivateMessageSound = messageSound.Checked,
			DownloadByteLimit = capDownload.Checked ? (long)downloadRate.Value * 1024 : 0,
			UploadByteLimit = capUpload.Checked ? (long)uploadRate.Value * 1024 : 0,
			IncomingSecondarySlots = (int)incomingSecondarySlots.Value,
			BandwidthAverageSeconds = (int)(bandwidthAverage.SelectedItem ?? 4),
			UploadSlots = (int)uploadSlots.Value,
			PrimaryDownloadSlots = (int)primaryDownloadSlots.Value,
			HostedRoomLimit = (int)roomLimit.Value,
			IncomingFolder = incomingFolder.Text,
			ListBackground = listBackground,
			ListForeground = listForeground
		};

		(int Tcp, int Udp) requested = ((int)tcp.Value, (int)udp.Value);
		// The relay cannot share the incoming TCP port; for example, 9720 for both is rejected. A
		// relay port of 0 never matches, because the TCP box's minimum is 1.
		if (updated.PublicRelayPort == requested.Tcp)
		{
			feedback.Text = "Choose a different TCP port for the public relay, or enter 0 to disable it.";
			return;
		}
		// Compared against the ports from the last successful save, since savedPorts is
		// replaced after each save.
		TcpChanged = requested.Tcp != savedPorts.Tcp;
		UdpChanged = requested.Udp != savedPorts.Udp;
		var selectedCache = new PeerCacheSettings(cacheHost.Text.Trim(), (int)cacheTcp.Value, (int)cacheUdp.Value);
		if (cacheEdited && Uri.CheckHostName(selectedCache.Host) == UriHostNameType.Unknown)
		{
			feedback.Text = "Enter a hostname or IP address without https:// or a path.";
			return;
		}
		try
		{
			updated = updated with
			{
				IncomingTcpPort = requested.Tcp,
				IncomingUdpPort = requested.Udp,
				PeerCacheHost = selectedCache.Host,
				PeerCacheSecondaryTcpPort = selectedCache.SecondaryTcpPort,
				PeerCachePrimaryUdpPort = selectedCache.PrimaryUdpPort,
				Language = ((UiLanguageChoice)language.SelectedItem)!.Code
			};
			// Written only when the new record differs from the baseline; an IO, access or data
			// error from Save is shown in the status line instead.
			if (updated != saved)
				updated.Save();
			// These run only after Save succeeds, so a failed save leaves the old baseline and
			// ports for the next attempt to compare against.
			cacheEdited = false;
			savedPorts = requested;
			savedCache = selectedCache;
			Preferences = saved = updated;
			if (close)
				DialogResult = DialogResult.OK;
			else
			{
				// None keeps the dialog open after Apply.
				DialogResult = DialogResult.None;
				feedback.Text = "Settings saved. Port changes apply to the current connection when needed.";
				// Raised after the baseline is replaced, so handlers reading Preferences see the
				// saved values.
				Applied?.Invoke(this, EventArgs.Empty);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			feedback.Text = exception.Message;
		}
	}

	/// <summary>
	/// Raised only by Apply, never by OK.
	/// </summary>
	internal event EventHandler? Applied;

	/// <summary>
	/// All of the local helpers share the listBackground and listForeground fields; each scheme
	/// button runs its action and then repaints the sample.
	/// </summary>
	FlowLayoutPanel AppearancePage()
	{
		var sample = new Label { Text = "Example file or channel", Width = 345, Height = 32, TextAlign = ContentAlignment.MiddleLeft };
		void ApplySample()
		{
			sample.BackColor = listBackground is { } backgroundArgb ? Color.FromArgb(backgroundArgb) : Color.Black;
			sample.ForeColor = listForeground is { } foregroundArgb ? Color.FromArgb(foregroundArgb) : Color.WhiteSmoke;
		}
		Button Scheme(string caption, Action action)
		{
			var button = new Button { Text = caption, AutoSize = true };
			button.Click += (_, _) =>
			{
				action();
				ApplySample();
			};
			return button;
		}
		// Cancelling keeps the current colour, or stores the fallback when none is set; for
		// example, a null background with Cancel stores Black's ARGB value.
		int Choose(int? current, Color fallback)
		{
			using var dialog = new ColorDialog { FullOpen = true, Color = current is { } value ? Color.FromArgb(value) : fallback };
			return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Color.ToArgb() : current ?? fallback.ToArgb();
		}
		// Paints the sample once so it matches the loaded colours before any button is used.
		ApplySample();
		return Page(Caption("List colours for Shared Files, the channel list, Search, Browse and Transfers."), Scheme("Dark Background / Light Text", () => { listBackground = Color.Black.ToArgb(); listForeground = Color.WhiteSmoke.ToArgb(); }), Scheme("Light Background / Dark Text", () => { listBackground = Color.White.ToArgb(); listForeground = Color.Black.ToArgb(); }), Row(Scheme("Background…", () => listBackground = Choose(listBackground, sample.BackColor)), Scheme("Text…", () => listForeground = Choose(listForeground, sample.ForeColor))), Scheme("Restore ElleTix Defaults", () => { listBackground = null; listForeground = null; }), sample);
	}

	FlowLayoutPanel InternetPage()
	{
		// Each entry pairs a ConnectionType with its label; in the two-column layout the radios
		// fill row by row.
		var speeds = new[] { (ConnectionType.Unknown, "Unknown"), (ConnectionType.ISDN128, "128K ISDN"), (ConnectionType.Modem14_4, "14.4K dial-up"), (ConnectionType.Cable, "Cable"), (ConnectionType.Modem28_8, "28.8K dial-up"), (ConnectionType.DSL, "DSL"), (ConnectionType.Modem33_6, "33.6K dial-up"), (ConnectionType.T1, "T1"), (ConnectionType.Modem56K, "56K dial-up"), (ConnectionType.T3, "T3 or faster"), (ConnectionType.ISDN64OrSatellite, "64K ISDN or satellite") };
		var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(6) };
		foreach (var choice in speeds)
		{
			// All radios share one container, so only one can stay checked; if no entry matches
			// speed, none starts checked.
			var option = Radio(choice.Item2, speed == choice.Item1);
			option.CheckedChanged += (_, _) =>
			{
				// CheckedChanged also fires on the radio being unchecked, so only the newly
				// checked one updates speed.
				if (option.Checked)
					speed = choice.Item1;
			};
			layout.Controls.Add(option);
		}
		return Page(Section("Connection Type", layout), Caption("Line speed takes effect the next time you connect."));
	}

	static FlowLayoutPanel PortPage(RadioButton enabled, NumericUpDown port, string suffix, string unavailable, string explanation, Control? additional = null)
	{
		// Starts as the opposite of the accept radio and sits in the same grid, so exactly one of
		// the two is checked.
		var unavailableOption = Radio(unavailable, !enabled.Checked);
		var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, RowCount = 4 };
		grid.Controls.Add(enabled, 0, 0);
		grid.Controls.Add(port, 1, 0);
		grid.Controls.Add(Caption(suffix), 2, 0);
		var explanationLabel = Caption(explanation + " If you use a router or firewall, forward the corresponding port to this computer.");
		grid.Controls.Add(explanationLabel, 0, 1);
		grid.SetColumnSpan(explanationLabel, 3);
		grid.Controls.Add(unavailableOption, 0, 2);
		grid.SetColumnSpan(unavailableOption, 3);
		port.Enabled = enabled.Checked;
		// The port box can be edited only while incoming connections are accepted; its value is
		// still saved when it is disabled.
		enabled.CheckedChanged += (_, _) => port.Enabled = enabled.Checked;
		var page = Page(Caption("Apply to use the new port. An active connection may reconnect."), grid);
		if (additional is not null)
			page.Controls.Add(additional);
		return page;
	}

	/// <summary>
	/// Pages start hidden and are shown only by AfterSelect when their node is selected.
	/// </summary>
	TreeNode AddPage(TreeNodeCollection nodes, string title, Control page)
	{
		page.Visible = false;
		pageHost.Controls.Add(page);
		var node = new TreeNode(title) { Tag = page };
		nodes.Add(node);
		return node;
	}

	/// <summary>
	/// Jumps to a page by selecting its node, which reuses the AfterSelect show and hide logic.
	/// </summary>
	Button GoTo(string caption, TreeNode target)
	{
		var button = new Button { Text = caption, AutoSize = true };
		button.Click += (_, _) => navigation.SelectedNode = target;
		return button;
	}

	/// <summary>
	/// Stacks the children top-down without wrapping and scrolls when they overflow the host panel.
	/// </summary>
	static FlowLayoutPanel Page(params Control[] children)
	{
		var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16, 12, 5, 6) };
		panel.Controls.AddRange(children);
		return panel;
	}

	static FlowLayoutPanel Row(params Control[] children)
	{
		var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		row.Controls.AddRange(children);
		return row;
	}

	/// <summary>
	/// Wraps the children in a titled GroupBox at least 365 px wide.
	/// </summary>
	static GroupBox Section(string title, params Control[] children)
	{
		var content = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(6) };
		content.Controls.AddRange(children);
		return new GroupBox { Text = title, AutoSize = true, MinimumSize = new Size(365, 0), Controls = { content } };
	}

	/// <summary>
	/// A maximum width of 342 with height 0 makes the auto-sized label wrap at that width and grow
	/// downward.
	/// </summary>
	static Label Caption(string content) => new() { Text = content, AutoSize = true, MaximumSize = new Size(342, 0), Margin = new Padding(4, 6, 4, 5) };

	/// <summary>
	/// Minimum is always 1, and the starting value is clamped into 1..max.
	/// </summary>
	static NumericUpDown Number(int value, int max, string name) => new() { Minimum = 1, Maximum = max, Value = Math.Clamp(value, 1, max), Width = 75, AccessibleName = name };

	/// <summary>
	/// Sets Value without clamping, so callers pass a value within 1..65535.
	/// </summary>
	static NumericUpDown Port(int value, string name) => new() { Minimum = 1, Maximum = 65535, Value = value, Width = 73, AccessibleName = name };
	static RadioButton Radio(string title, bool selected) => new() { Text = title, Checked = selected, AutoSize = true };

	static CheckBox Check(string title, bool selected) => new() { Text = title, Checked = selected, AutoSize = true };

	/// <summary>
	/// Replaces only the displayed text with a fixed mask and marks formatting as applied, so the
	/// cell value itself stays unchanged; empty passwords display as blank.
	/// </summary>
	void CellFormatting(object? _, DataGridViewCellFormattingEventArgs args)
	{
		// Never paint a stored room password; the editor still receives
		// it via EditingControlShowing.
		if (args.ColumnIndex == 1 && args.Value is string value && value.Length > 0)
		{
			args.Value = "••••••••";
			args.FormattingApplied = true;
		}
	}
}
