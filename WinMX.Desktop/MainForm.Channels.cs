/*
 * Channel and room handling for the main window: it builds the room list from LAN discovery, other
 * local instances and the internet directory, hosts a room on the Primary connection, joins saved
 * startup rooms one at a time, checks incoming ports, and routes private messages and hotlist
 * changes. Several async paths copy primary into a local before awaiting and compare it by
 * reference afterwards, dropping the result if the connection was replaced meanwhile. Preference
 * edits are saved to disk first and only then assigned to the preferences field, so a failed save
 * leaves the in-memory settings as they were.
 */
using System.Drawing;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Web;
using WinMX.Core;
using System.Text.Json;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
    /// <summary>
    /// Runs ApplyIdentityAsync on every RoomView in every room tab at once; the task ends when all
    /// have ended and faults if any of them faults.
    /// </summary>
    private async Task ApplyRoomIdentityAsync(string screenName, WpnRecipient? identity)
        => await Task.WhenAll(roomTabs.Values.SelectMany(page => page.Controls.OfType<RoomView>()).ToArray()
            .Select(view => view.ApplyIdentityAsync(screenName, identity)));

    private async Task StartChannelsAsync()
    {
        // The hosted listing is refreshed on every call, even when the network fetch below is
        // skipped.
        browser.RefreshHostedListing();
        // When Primary mode is checked but no primary exists yet, this returns without setting
        // requestedChannels, so a later call can still fetch; once the fetch starts, later calls
        // do nothing.
        if (!preferences.FetchChannels || requestedChannels || primaryMode.Checked && primary is null)
            return;
        requestedChannels = true;
        await browser.FetchAsync();
    }

    private static Task<IReadOnlyList<WpnChannel>> FetchPublicChannelsForWebAsync(CancellationToken token)
    {
        // Cancellation is checked before the settings are loaded, so a cancelled token never reads
        // them.
        token.ThrowIfCancellationRequested();
        // Settings are loaded fresh on each call, and the lookup goes through the peer cache's
        // secondary TCP port.
        var settings = PeerCacheSettings.Load();
        return WpnChannelBrowser.FetchViaCacheAsync(settings.Host, settings.SecondaryTcpPort, token);
    }

    private async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(CancellationToken token, IProgress<WpnChannel> progress)
    {
        // Rooms found on the LAN, and rooms other instances on this account host.
        var lan = (await LanRooms.DiscoverAsync(token)).Select(entry => entry.Room).Concat(localRooms.ReadOtherInstances()
            .SelectMany(entry => new[] { entry.Public, entry.Lan }).OfType<WpnChannel>()).ToArray();
        // LAN rooms are reported at once, before the slower internet lookup starts.
        foreach (var room in lan) progress.Report(room);
        // Internet results pass through this filter, so the caller's progress only sees entries
        // that are public listings.
        var publicOnly = new Progress<WpnChannel>(room =>
        {
            if (LanRooms.IsPublicListing(room)) progress.Report(room);
        });
        try
        {
            var internet = await FetchPublicChannelsAsync(token, publicOnly);
            // Internet rooms come first and DistinctBy keeps the first match, so an internet
            // "Lobby" wins over a LAN "lobby" of the same name.
            return internet.Where(LanRooms.IsPublicListing)
                .Concat(lan).DistinctBy(room => room.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (Exception ex) when (lan.Length != 0 && !token.IsCancellationRequested && IsConnectionError(ex))
        {
            // A connection failure falls back to the LAN rooms only if some were found and the
            // fetch was not cancelled; otherwise the exception goes on to the caller.
            return lan;
        }
    }

    private async Task<IReadOnlyList<WpnChannel>> FetchPublicChannelsAsync(CancellationToken token, IProgress<WpnChannel>? progress)
    {
        // A snapshot of primary, so replacing the connection during an await can be detected
        // below.
        var connection = primary;
        if (connection is not null)
        {
            // IPAddress.Any stands for no observed IPv4 address, so directory replies could not
            // reach this client directly.
            if (!connection.ObservedAddress.Equals(IPAddress.Any))
            {
                var channels = await connection.FetchChannelsAsync(token, progress);
                // The primary changed while fetching; results from the old connection are dropped
                // as an empty list.
                if (!ReferenceEquals(primary, connection)) return [];
                if (channels.Count != 0) return channels;
                diagnostics.Write("Primary room lookup returned no usable replies. Trying a separate room directory lookup.");
            }
            else diagnostics.Write("Primary has no observed IPv4 address for direct directory replies. Trying a separate room directory lookup.");
            // Reached when there is no observed address or the direct lookup returned nothing.
            var fallback = await connection.FetchDirectoryFallbackAsync(token, progress);
            return ReferenceEquals(primary, connection) ? fallback : [];
        }
        // Without a Primary, the lookup goes through the network connection returned by
        // GetNetworkAsync.
        return await (await GetNetworkAsync(token)).FetchChannelsAsync(token, progress);
    }

    private async Task HostRoomAsync(string name)
    {
        // Hosting needs a Primary connection, and only one hosted page may be open.
        if (primary is not { } connection || hostedPage is not null) return;
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Type a room name in the channel filter field, then choose Host room.");
            return;
        }
        name = name.Trim();
        var separator = name.LastIndexOf('_');
        // Rejects a name ending in an underscore plus 12 hex digits: for "Lobby_0A1B2C3D4E5F" the
        // separator is at 5 and the length is 18, so 18 - 5 = 13. Because separator must be above
        // 0, a leading underscore alone is not rejected.
        if (separator > 0 && name.Length - separator == 13 && name[(separator + 1)..].All(Uri.IsHexDigit))
        {
            MessageBox.Show(this, "Remove the underscore and 12-character address suffix before hosting. Use only the room name.",
                "Host room", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The name is encoded before the preset lookup, so presets are keyed by the encoded
            // name.
            name = LegacyRoomText.Encode(name);
            var preset = HostedRoomPreset.Load(name);
            // A saved preset decides local or remote without asking; otherwise the question
            // defaults to No.
            var choice = preset is null ? MessageBox.Show(this,
                "Allow people on other computers to join? The room will be listed by default, and you can uncheck Listed after it opens. " +
                "Choose No for a room on this computer only.", "Host room", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                : preset.AllowRemote ? DialogResult.Yes : DialogResult.No;
            // The dialog is modal, so the primary may have been replaced while it was open;
            // hosting then stops.
            if (choice == DialogResult.Cancel || !ReferenceEquals(primary, connection)) return;
            var remote = choice == DialogResult.Yes;
            if (remote && connection.ObservedAddress.Equals(IPAddress.Any))
            {
                MessageBox.Show(this, "The peer cache did not report a shareable IPv4 address.");
                return;
            }
            // A preset saved with another port asks first; any answer but Yes stops hosting.
            if (preset is not null && preset.Port != connection.IncomingTcpPort &&
                MessageBox.Show(this, $"The saved room used port {preset.Port}. Your current Primary port is {connection.IncomingTcpPort}. Open it at the new address?",
                    "Host room", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // The owner is the room identity's name, or else a login built from the encoded
            // nickname.
            var owner = RoomIdentity()?.Name ?? ChatUsername.ForLogin(LegacyRoomText.Encode(nickname.Text.Trim()));
            // The preset's participant limit is used as is; otherwise the preference is clamped to
            // 1..600, so 0 becomes 1 and 1000 becomes 600.
            var host = connection.CreateHostedRoom(name, owner, remote, DiagnosticsLog.BanPath(name), diagnostics.Write,
                preset?.ParticipantLimit ?? Math.Clamp(preferences.HostedRoomLimit, 1, 600), AppVersion);
            preset?.Restore(host);
            // Both lambdas are read when the LAN listing runs, so later changes to primary or to
            // advertiseHostedLan take effect without rehosting.
            host.ListOnLan(() => primary?.ObservedAddress, () => Volatile.Read(ref advertiseHostedLan));
            connection.SetHostedRoom(host);
            diagnostics.Write("Hosted room started.");
            // Remote rooms share the address built from the observed IPv4; local rooms share the
            // local join address.
            var shareAddress = remote ? host.AddressFor(connection.ObservedAddress) : host.LocalJoinAddress;
            await OpenRoomAsync(host.LocalJoinAddress, host, remote ? connection : null, owner, shareAddress, null, null, preset);
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // Only connection errors are shown here; other exceptions propagate.
            MessageBox.Show(this, ex.Message, "Could not host room", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string AddStartupRoom(string address)
    {
        try
        {
            // AddRoom returns the same instance when nothing changed, which the reference check
            // below treats as a duplicate.
            var updated = StartupRoomLogin.AddRoom(preferences, address);
            if (ReferenceEquals(updated, preferences)) return "This room is already set to join on startup.";
            updated.Save();
            preferences = updated;
            return "Room added. Edit its password or message in Settings > Startup rooms.";
        }
        catch (FormatException ex)
        {
            // The format error's message is returned to the user as it is.
            return ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            diagnostics.Write("Could not save startup room: " + ex.Message);
            return "Could not save the startup room.";
        }
    }

    private async Task JoinStartupRoomsAsync()
    {
        if (startupRoomsStarted || !preferences.JoinRoomsOnStartup || closing) return;
        startupRoomsStarted = true;
        // Rooms are joined one after another, with case-insensitive duplicates removed and the
        // list cut to StartupRoomLogin.MaximumRooms.
        foreach (var address in (preferences.StartupRoomAddresses ?? []).Distinct(StringComparer.OrdinalIgnoreCase).Take(StartupRoomLogin.MaximumRooms))
        {
            // Stops when the app is closing, the option was turned off, or neither the Primary nor
            // the network connection is open.
            if (closing || !preferences.JoinRoomsOnStartup) break;
            if ((primary is null || primary.IsClosed) && (network is null || network.IsClosed)) break;
            if (roomTabs.ContainsKey(address)) continue;
            string? password;
            // A password that cannot be decrypted or parsed skips only this room.
            try { password = StartupRoomLogin.Read(preferences, address); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
            {
                diagnostics.Write("Startup room skipped because its saved password could not be opened.");
                continue;
            }
            // RunContinuationsAsynchronously keeps the rest of this loop from running inside the
            // onAccepted callback.
            var accepted = new TaskCompletionSource<RoomView>(TaskCreationOptions.RunContinuationsAsynchronously);
            var opening = OpenRoomAsync(address, onAccepted: view => accepted.TrySetResult(view), startupPassword: password);
            // If opening finishes before any accept, the room refused; awaiting it again surfaces
            // any exception it raised.
            if (await Task.WhenAny(opening, accepted.Task) == opening && !accepted.Task.IsCompleted)
            {
                await opening;
                diagnostics.Write("Startup room did not accept the connection.");
                continue;
            }
            var room = await accepted.Task;
            diagnostics.Write(password is null ? "Startup room joined." : "Startup room joined and login command sent.");
            var greeting = preferences.StartupGreetingFor(address).Trim();
            // Empty greetings and greetings starting with '/' are not sent.
            if (greeting.Length != 0 && !greeting.StartsWith('/'))
            {
                // After the delay the state is checked again, since the app may be closing or the
                // room tab closed.
                await Task.Delay(TimeSpan.FromSeconds(6));
                if (!closing && preferences.JoinRoomsOnStartup && !room.IsDisposed)
                    diagnostics.Write(await room.SendStartupGreetingAsync(greeting) ? "Startup greeting sent." : "Startup greeting could not be sent.");
            }
        }
    }

    private bool WarnAboutOccupiedPorts()
    {
        // Only enabled protocols are checked; the result is true after the warning has been shown.
        var ports = IncomingPortSettings.Load();
        List<string> occupied = [];
        if (preferences.TcpEnabled && IsPortOccupied(SocketType.Stream, ProtocolType.Tcp, ports.Tcp))
            occupied.Add("TCP " + ports.Tcp);
        if (preferences.UdpEnabled && IsPortOccupied(SocketType.Dgram, ProtocolType.Udp, ports.Udp))
            occupied.Add("UDP " + ports.Udp);
        if (occupied.Count == 0) return false;
        var message = "The following incoming ports are already in use: " + string.Join(", ", occupied) +
            ".\n\nClose the other program using them or choose different ports in Settings.";
        ShowConnectionWarning("Incoming ports already in use", message);
        return true;
    }

    private static bool IsPortOccupied(SocketType type, ProtocolType protocol, int port)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol) { ExclusiveAddressUse = true };
        // Outside Windows a TCP port bound by nothing but the last run's connections in TIME_WAIT
        // is free, as the Primary's listener takes it; a listening socket still blocks this bind.
        if (type == SocketType.Stream && Environment.OSVersion.Platform == PlatformID.Unix)
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // In use or access denied counts as occupied; any other socket error counts as free.
        try { socket.Bind(new IPEndPoint(IPAddress.Any, port)); }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied) { return true; }
        catch (SocketException) { return false; }
        return false;
    }

    private void ShowConnectionWarning(string title, string text, bool roomNotice = false)
    {
        // Room notices get no title glyph; other warnings pass the glyph to InsetDialog.
        using var dialog = new InsetDialog(roomNotice ? null : '\uE7F4')
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new(485, 150),
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false
        };
        Label message = new() { Dock = DockStyle.Fill, Padding = new(8), Text = text };
        FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        actions.Controls.Add(ok);
        // Room notices use a fixed-size bar without a heading; the other branch auto-sizes to fit
        // the title and text.
        if (roomNotice)
        {
            dialog.ClientSize = new(410, 128);
            // The dark colours are used unless high contrast is on, where system colours are used.
            var dark = !SystemInformation.HighContrast;
            using Bitmap noticeIcon = SystemIcons.Warning.ToBitmap();
            using Font noticeFont = new(dialog.Font, FontStyle.Bold);
            // The bitmap and font above are disposed when the method returns, which happens only
            // after the modal ShowDialog has closed.
            TableLayoutPanel bar = new()
            {
                Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 2, RowCount = 1,
                BackColor = dark ? Color.FromArgb(19, 26, 36) : SystemColors.Window
            };
            bar.ColumnStyles.Add(new(SizeType.Absolute, 42));
            bar.ColumnStyles.Add(new(SizeType.Percent, 100));
            PictureBox warning = new() { Image = noticeIcon, SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Fill, Margin = Padding.Empty, TabStop = false };
            message.Margin = Padding.Empty;
            message.Padding = Padding.Empty;
            message.Font = noticeFont;
            message.TextAlign = ContentAlignment.MiddleLeft;
            message.ForeColor = dark ? Color.White : SystemColors.WindowText;
            bar.Controls.Add(warning, 0, 0);
            bar.Controls.Add(message, 1, 0);
            ok.MinimumSize = new(88, 29);
            ok.Margin = new(0, 7, 0, 0);
            dialog.Controls.Add(bar);
            dialog.Controls.Add(actions);
            // OK is both accept and cancel, so Enter and Escape both close the dialog.
            dialog.AcceptButton = ok;
            dialog.CancelButton = ok;
            ButtonAppearance.Apply(dialog);
            dialog.ShowDialog(this);
            return;
        }
        // The general warning grows and shrinks with its content instead of keeping the initial
        // 485x150 size.
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        dialog.AutoSize = true;
        dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        using Bitmap icon = SystemIcons.Warning.ToBitmap();
        using Font emphasized = new(dialog.Font, FontStyle.Bold);
        bool highContrast = SystemInformation.HighContrast;
        TableLayoutPanel layout = new()
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2,
            Padding = new(12), Margin = Padding.Empty,
            BackColor = highContrast ? SystemColors.Window : Color.FromArgb(19, 26, 36),
            ForeColor = highContrast ? SystemColors.WindowText : Color.White
        };
        PictureBox warningIcon = new()
        {
            Image = icon, SizeMode = PictureBoxSizeMode.CenterImage, Size = new(34, 34),
            Margin = new(0, 0, 12, 0), TabStop = false
        };
        Label heading = new()
        {
            Text = title, Font = emphasized, AutoSize = true, Margin = new(0, 0, 0, 6)
        };
        message.Dock = DockStyle.None;
        message.AutoSize = true;
        // A height of 0 leaves the height free, so long text wraps at 425 pixels wide.
        message.MaximumSize = new(425, 0);
        message.Margin = Padding.Empty;
        message.Padding = Padding.Empty;
        layout.Controls.Add(warningIcon, 0, 0);
        // The icon spans the heading and message rows.
        layout.SetRowSpan(warningIcon, 2);
        layout.Controls.Add(heading, 1, 0);
        layout.Controls.Add(message, 1, 1);
        TableLayoutPanel outer = new()
        {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1
        };
        ok.MinimumSize = new(88, 29);
        actions.Dock = DockStyle.None;
        actions.Anchor = AnchorStyles.Right;
        actions.WrapContents = false;
        actions.Margin = new(0, 8, 0, 0);
        outer.Controls.Add(layout, 0, 0);
        outer.Controls.Add(actions, 0, 1);
        dialog.Controls.Add(outer);
        dialog.AcceptButton = ok;
        dialog.CancelButton = ok;
        ButtonAppearance.Apply(dialog);
        dialog.ShowDialog(this);
    }

    private void ReceivePrivateMessage(WpnPrivateMessage incoming)
    {
        // Ignored senders are dropped before they are remembered as contacts.
        if (ignoredUsers.Contains(incoming.Sender.Name)) return;
        RememberContact(incoming.Sender, true);
        privateMessages.Receive(incoming);
        MarkSelectedMessageRead();
    }

    private void AddressMessage(WpnRecipient user) => OpenMessage(user, false);

    private void ReadMessage(WpnRecipient user) => OpenMessage(user, true);

    /// <summary>
    /// Opens the private message window in one of three modes: compose, read, or direct chat.
    /// </summary>
    private void OpenMessage(WpnRecipient user, bool readOnly, bool chat = false)
    {
        // The window is resized only when hidden or when the mode changes, so a size set by the
        // user is kept otherwise.
        if (!privateWindow.Visible || readingMessage != readOnly || chattingDirectly != chat)
        {
            privateWindow.MinimumSize = readOnly || chat ? new(440, 230) : new(350, 145);
            privateWindow.ClientSize = readOnly || chat ? new(540, 280) : new(460, 125);
        }
        readingMessage = readOnly;
        chattingDirectly = chat;
        SetPrivateWindowCaption(user);
        privateWindow.UseAlternateIcon(chat);
        privateMessages.AddressTo(user, readOnly, chat);
        if (!privateWindow.Visible) privateWindow.Show(this);
        privateWindow.Activate();
        // The composer gets focus only in compose and chat modes.
        if (!readOnly) privateMessages.FocusComposer();
        MarkSelectedMessageRead();
    }

    private void SetPrivateWindowCaption(WpnRecipient user)
    {
        // Chat takes precedence over reading, and only the compose caption shows the handle.
        privateWindow.Text = chattingDirectly ? "Chat with " + user.Name
            : readingMessage ? "Message from " + user.Name
            : "Send Message to " + user.Name + " · " + user.Handle;
        messageWindowButton.Text = privateWindow.Text;
    }

    private void MarkSelectedMessageRead()
    {
        // Unread is cleared only in read or chat mode while the private window is visible and is
        // the active form.
        if (!readingMessage && !chattingDirectly || !privateWindow.Visible ||
            !ReferenceEquals(Form.ActiveForm, privateWindow)) return;
        var user = privateMessages.SelectedRecipient;
        if (user is null || !recentContacts.TryGetValue(user, out var entry) || !entry.HasMessage) return;
        // The contact keeps its order; only the unread flag is cleared.
        recentContacts[user] = (entry.Order, false);
        RefreshHotlists();
    }

    /// <summary>
    /// Turns a login into the screen name form used for hotlist entries.
    /// </summary>
    private static string ContactName(string login) => ChatUsername.ScreenName(WpnIgnoredUsers.Normalize(login));

    private void AddToHotlist(string login, WpnRecipient? recipient = null)
    {
        var contacts = HotlistContacts.Normalize(preferences.Hotlist);
        var contact = ContactName(login);
        // A name that normalizes to nothing is ignored.
        if (HotlistContacts.Normalize([contact]).Length == 0) return;
        if (recipient is not null) RememberContact(recipient);
        // An existing contact is saved again only when a recipient is given, so the recipient's
        // details are stored.
        if (contacts.Contains(contact, StringComparer.OrdinalIgnoreCase))
        {
            if (recipient is not null) SaveHotlist(contacts, recipient);
            return;
        }
        // The list is full at HotlistContacts.Limit; nothing is replaced.
        if (contacts.Length == HotlistContacts.Limit)
        {
            MessageBox.Show(this, "The Hotlist is full. Remove a contact before adding another.", "Hotlist");
            return;
        }
        SaveHotlist(HotlistContacts.Normalize(contacts.Append(contact)), recipient);
    }

    /// <summary>
    /// Returns false and leaves preferences as they were if the save fails; on success the ignored
    /// set, hotlists and listeners are refreshed in that order.
    /// </summary>
    private bool SaveContactPreferences(ClientPreferences updated, string title)
    {
        try
        {
            updated.Save();
            preferences = updated;
            ignoredUsers.Set(preferences.IgnoredUsers ?? []);
            RefreshHotlists();
            ignoredUsersChanged?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The " + title + " list could not be saved.", title,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
