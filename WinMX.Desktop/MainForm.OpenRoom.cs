/*
 * Opens a chat room tab, either joining a remote room by address or showing a room this program
 * hosts. A request for the room already being hosted is sent to its existing tab. Otherwise the
 * address and nickname are checked, an open tab for the same name is reused, and a RoomView is
 * built with its events wired to form handlers. Hosted rooms also get a toolbar for copying
 * addresses, the user limit and listing. The page goes into roomTabs at once but joins the visible
 * tabs only after ConnectAsync reports acceptance; on failure it is closed, may be retried once
 * through LAN discovery, and the status is reported.
 */
using System.Net;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
    private async Task OpenRoomAsync(string name, HostedRoom? host = null,
        WpnPrimaryConnection? listingConnection = null, string? owner = null, string? shareAddress = null,
        Action<RoomView>? onAccepted = null, string? startupPassword = null,
        HostedRoomPreset? hostedPreset = null, bool followRedirect = false)
    {
        name = name.Trim();
        // Only for joins: the name is matched case-insensitively against the hosted room's share
        // address, LAN address, loopback address and the hosted page's Tag, which holds the name
        // it was opened under.
        if ((host is null) && hostedPage is { IsDisposed: false } existing && (
            name.Equals(hostedShareAddress, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(hostedLanAddress, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(hostedRoom?.AddressFor(System.Net.IPAddress.Loopback), StringComparison.OrdinalIgnoreCase) ||
            name.Equals(existing.Tag as string, StringComparison.OrdinalIgnoreCase)))
        {
            // If the hosted page is not yet in the tab host, its join is still pending, so the
            // flag makes AcceptWindow select it once accepted.
            if (tabs.Controls.Contains(existing))
            {
                tabs.SelectedPage = existing;
                if (existing.Controls.OfType<RoomView>().FirstOrDefault() is { } hostedView)
                    await hostedView.RejoinAsync();
            }
            else
            {
                hostedJoinRequested = true;
                browser.ShowJoinStatus("Waiting for the local hosted room to finish opening…");
            }
            return;
        }

        // Only join addresses are rewritten through LocalJoinAddress; hosted room names are used
        // unchanged.
        if (host is null)
            name = browser.LocalJoinAddress(name);
        // The parsed endpoint is discarded; the call only validates. The failure goes to a message
        // box when hosting, to the browser status for plain joins, and is silent when a caller
        // passed onAccepted.
        try { RoomAddress.Endpoint(name); }
        catch (FormatException error)
        {
            if (host is not null)
                MessageBox.Show(this, error.Message, "Room address",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (onAccepted is null)
                browser.ShowJoinStatus(error.Message);
            return;
        }
        // The nickname is checked after encoding, so the 80-character limit applies to the encoded
        // text.
        string participant = LegacyRoomText.Encode(nickname.Text.Trim());
        if (participant.Length > 80 || !ChatUsername.IsWireName(participant))
        {
            MessageBox.Show(this, "Enter a nickname using WinMX-compatible characters.",
                "Nickname", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            renameIdentity.Focus();
            return;
        }
        // Focus an already-open tab.
        if (roomTabs.TryGetValue(name, out MainPage? openTab))
        {
            if (tabs.Controls.Contains(openTab))
            {
                tabs.SelectedPage = openTab;
                if (openTab.Controls.OfType<RoomView>().FirstOrDefault() is { } view)
                    await view.RejoinAsync();
            }
            return;
        }
        // The room owner defaults to the local nickname; the connectivity callback reports true
        // while either the network or the primary connection is open.
        RoomView roomView = new(name, owner ?? participant, SelectedSpeed,
            RoomIdentity,
            () => network is { IsClosed: false } || primary is { IsClosed: false },
            sharedLibrary.GetFileCountAsync, diagnostics.Write, host is not null);
        roomView.ShareableRoomAddress = shareAddress;
        roomView.LookupRequested += async (recipient, browse) => await ShowLookupAsync(recipient, browse);
        roomView.PrivateRecipientSelected += AddressMessage;
        roomView.DirectChatRequested += recipient => OpenMessage(recipient, false, chat: true);
        roomView.HotlistRequested += user => AddToHotlist(user.Name, new WpnRecipient(user.Name, user.PrimaryAddress, user.PrimaryPort));
        roomView.IgnoreRequested += ToggleIgnore;
        roomView.IsIgnored = ignoredUsers.Contains;
        roomView.HotlistRefreshRequested += RefreshHotlists;
        roomView.FavouriteRequested += browser.AddFavourite;
        roomView.StartupRoomRequested += AddStartupRoom;
        // The tab title is the text before the last underscore with colour markup removed, falling
        // back to the full name when that leaves nothing visible.
        string stripped = string.Concat(ChatColours.Parse(name[..name.LastIndexOf('_')]).Select(run => run.Text));
        if (string.IsNullOrWhiteSpace(stripped))
            stripped = name;
        MainPage page = new(stripped) { Tag = name, ToolTipText = name };
        page.Controls.Add(roomView);
        if (host is not null)
        {
            // These fields drive the hosted-room match at the top of the method; the Disposed
            // handler clears them so a closed hosted tab stops matching.
            hostedPage = page; hostedRoom = host;
            hostedShareAddress = shareAddress;
            hostedLanAddress = listingConnection is null ? null : GetLanRoomAddress(host, listingConnection);
            page.Disposed += (_, _) => { hostedPage = null; hostedRoom = null; hostedShareAddress = null; hostedLanAddress = null; hostedListing = null; };
            FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, Height = 36 };
            Button copy = new() { Text = "Copy room address", AutoSize = true };
            copy.Click += (_, _) =>
            {
                try
                {
                    if (shareAddress is not null && host.Certificate is not null &&
                        string.Equals(host.RoomName, roomView.NameAndAddress.Room, StringComparison.OrdinalIgnoreCase))
                    {
                        Clipboard.SetText(shareAddress);
                        return;
                    }
                    Clipboard.SetText($"wpn://[{host.BindAddress}]:{host.Port}/{host.RoomName}");
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    MessageBox.Show(this, error.Message, "Copy address",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            toolbar.Controls.Add(copy);
            // A missing preset counts as listed; only a preset with Listed set to false, or having
            // no listing connection, starts the room unlisted.
            bool isListed = listingConnection is not null && hostedPreset?.Listed != false;
            // This reads the captured isListed, so later profile changes publish the checkbox's
            // current state.
            // Each change is saved, so hosting the room again restores it.
            void saveProfile() => HostedRoomPreset.Save(host.RoomName, host, listingConnection is not null, isListed, diagnostics.Write);
            void publishProfile() { UpdateHostedListing(host, isListed); saveProfile(); }
            host.ProfileChanged += publishProfile;
            NumericUpDown capacity = new() { Minimum = 1, Maximum = 600, Value = host.ParticipantLimit,
                Width = 65, AccessibleName = "Room user limit" };
            // Every change of the limit is written to the host and saved to the preset.
            capacity.ValueChanged += (_, _) => { host.ParticipantLimit = (ushort)capacity.Value; saveProfile(); };
            toolbar.Controls.Add(FieldLabel("User limit"));
            toolbar.Controls.Add(capacity);
            if (listingConnection is not null)
            {
                // The button's enabled state reflects the LAN address when the room opened, but
                // each click looks the address up again and copies nothing if none is found.
                Button copyLan = new() { Text = "Copy LAN address", AutoSize = true, Enabled = hostedLanAddress is not null };
                copyLan.Click += (_, _) =>
                {
                    if (GetLanRoomAddress(host, listingConnection) is { } lanAddress)
                        Clipboard.SetText(lanAddress);
                };
                toolbar.Controls.Add(copyLan);
                CheckBox listed = new() { Text = "Listed", Checked = isListed, AutoSize = true, Margin = new Padding(8, 7, 3, 3) };
                hostedListing = listed;
                listed.CheckedChanged += (_, _) =>
                {
                    // isListed is updated before publishProfile, so the listing and the saved
                    // preset both use the new state.
                    isListed = listed.Checked;
                    publishProfile();
                };
                toolbar.Controls.Add(listed);
                UpdateHostedListing(host, listed.Checked);
            }
            else
                UpdateHostedListing(host, false);
            // Publishing once here sends and saves the starting listing state before any profile
            // change happens.
            publishProfile();
            page.Controls.Add(toolbar);
            UpdateNetworkControls();
        }
        roomView.ExitRequested += () => CloseRoom(roomView.RoomName, page);
        // Redirects are followed only for joins that asked for them; the new open also sets
        // followRedirect, so a chain of redirects keeps being followed, and an empty password is
        // passed on as null.
        if (host is null && followRedirect)
            roomView.RedirectRequested += redirectedName => _ = OpenRoomAsync(redirectedName, startupPassword: string.IsNullOrEmpty(startupPassword) ? null : startupPassword, followRedirect: true);
        // Registering before connecting means a second request for this name during the join hits
        // the open-tab branch and does nothing, as the page is not yet in the tab host.
        roomTabs.Add(name, page);
        MainPage? previousPage = tabs.SelectedPage;
        bool accepted = false;
        // The tab joins the page host only once the room accepts the join. It is selected when
        // the user is still on the page the join started from, or asked for the hosted room while
        // it was opening.
        void AcceptWindow()
        {
            // The join can finish after the form started closing or the page was closed, so both
            // are checked before the page is shown.
            if (closing || page.IsDisposed) return;
            tabs.Controls.Add(page);
            if (tabs.SelectedPage == previousPage || (page == hostedPage && hostedJoinRequested))
                tabs.SelectedPage = page;
            if (page == hostedPage) hostedJoinRequested = false;
            UpdateNetworkControls();
        }
        // The callback runs on acceptance: it records that, shows the tab, starts the maintenance
        // loop and then hands the view to the caller.
        await roomView.ConnectAsync(() =>
        {
            accepted = true;
            AcceptWindow();
            roomView.StartMaintenanceLoop(roomView);
            onAccepted?.Invoke(roomView);
        }, false, startupPassword);
        // A taken nickname is reported only for plain user joins; hosted opens and calls with
        // onAccepted fall through to the general failure path.
        if (!accepted && !closing && !page.IsDisposed && host is null && onAccepted is null && roomView.JoinNameInUse)
        {
            CloseRoom(name, page);
            browser.ShowJoinStatus("Username already in use.");
            ShowConnectionWarning("Could not join channel", "Username already in use.", true);
            return;
        }
        if (accepted || closing || page.IsDisposed)
            return;
        // Both values are read before CloseRoom runs.
        string status = roomView.ConnectionStatus;
        bool endpointUnreachable = roomView.JoinEndpointUnreachable;
        CloseRoom(name, page);
        // The LAN fallback is tried only for joins whose public endpoint could not be reached. It
        // needs exactly one discovered LAN room with the same display name; zero or several
        // matches fall through to the error report.
        if (host is null && endpointUnreachable &&
            LanRooms.IsPublicAddress(RoomAddress.Endpoint(name).Address))
        {
            WinMX.Core.LanRooms.Entry[] endpoints = (await LanRooms.DiscoverAsync(CancellationToken.None))
                .Where(entry => entry.ExactName.Equals(
                    WinMX.Core.RoomAddress.Endpoint(name).DisplayName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (!closing && endpoints.Length is 1)
            {
                browser.ShowJoinStatus("Trying the room's LAN address…");
                await OpenRoomAsync(endpoints[0].Room.Name, onAccepted: onAccepted, startupPassword: startupPassword, followRedirect: followRedirect);
                return;
            }
        }
        // A hosted room's failure always shows a message box; a plain join updates the browser
        // status and also shows a box when the channels page is selected; with onAccepted nothing
        // is shown.
        if (host is not null)
            MessageBox.Show(this, status, "Could not open hosted room",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if (onAccepted is null)
        {
            browser.ShowJoinStatus(status);
            if (tabs.SelectedPage == channels)
                MessageBox.Show(this, status, "Could not join channel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
