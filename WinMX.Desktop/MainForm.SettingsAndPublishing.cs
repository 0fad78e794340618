/*
 * Serves the main form's settings, status and publishing work. Music plugin requests are moved
 * onto the UI thread and answered from the open room views. The window title is rebuilt from the
 * connection and transfer state. Settings and connection-mode changes are saved and then queued as
 * reconnects, which are chained through settingsReconnect and dropped when manualDisconnects
 * changes. Preferences are pushed into the sessions and views. Publishing the Primary library
 * restarts network-wide sharing and refreshes room identities, with primarySharingGeneration
 * marking which sharing recovery is current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The bridge is created only once the form is shown and is disposed when it closes; the
    /// null-conditional dispose covers a form that closes before it was shown. Each request is
    /// routed through InvokeAsync, so HandleMusicPluginAsync reads roomTabs and the room views on
    /// the UI thread.
    /// </summary>
    internal void EnableMusicPluginBridge()
    {
        FormClosed += delegate { musicPluginBridge?.Dispose(); };
        Shown += delegate
        {
            musicPluginBridge = new MusicPluginBridge((request, token) =>
                InvokeAsync(uiToken => new ValueTask<MusicPluginResponse>(HandleMusicPluginAsync(request, uiToken)), token));
        };
    }

    /// <summary>
    /// Two request shapes: with a null Room it lists every open room view that has a
    /// MusicRoomConnection and reports false; otherwise it sends to the room whose MusicRoomId
    /// matches. A cancellation before the room scan throws, while one noticed just before sending
    /// only yields false.
    /// </summary>
    private async Task<MusicPluginResponse> HandleMusicPluginAsync(MusicPluginRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var rooms = roomTabs.Values
            .SelectMany(page => page.Controls.OfType<RoomView>())
            .Where(room => room.MusicRoomConnection != null)
            .ToArray();
        if (request.Room is null) return new(rooms.Select(room => new MusicPluginRoom(room.MusicRoomId, room.MusicRoomName, room.MusicRoomAddress)).ToArray(), false);
        var destination = rooms.FirstOrDefault(room => room.MusicRoomId == request.Room);
        // The send is awaited only when a matching room exists and the token is not yet cancelled;
        // an unknown room id gives (null, false) without any network work.
        var sent = destination is not null && !token.IsCancellationRequested && await destination.SendMusicAnnouncementAsync(request);
        return new(null, sent);
    }

    /// <summary>
    /// Builds a toolbar button that is auto-sized in width with a fixed 25-pixel height and an
    /// optional click action and icon glyph.
    /// </summary>
    private static Button NavigationButton(string caption, Action? click = null, bool active = true,
        char? icon = null)
    {
        var button = new Button
        {
            Text = caption,
            AutoSize = true,
            Height = 25,
            FlatStyle = FlatStyle.System,
            Enabled = active,
            Margin = new Padding(1)
        };
        if (icon is { } glyph)
        {
            var image = NavigationIcons.Create(glyph);
            // WinForms does not draw Image on a FlatStyle.System button, so an icon needs the
            // Standard style.
            button.FlatStyle = FlatStyle.Standard;
            button.Image = image;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The generated icon belongs to this button alone and is released with it.
            button.Disposed += delegate { image.Dispose(); };
        }
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The Primary connection takes precedence over a Secondary session. Closed or leftover
    /// connection objects show "Offline". With neither object present, the state reuses the current
    /// footer text, or "Offline" if that text is null.
    /// </summary>
    private void UpdateTransferTitle()
    {
        var state = networkFooter.Text ?? "Offline";
        if (primary is { IsClosed: false } activePrimary)
        {
            var primaryPeers = activePrimary.PrimaryPeerCount;
            var secondaries = activePrimary.IncomingSecondaryCount;
            var searches = activePrimary.SearchesPerMinute;
            networkFooter.Text = $"Online as Primary · {primaryPeers} Primary peers · {secondaries} incoming Secondaries · {searches} local and Secondary searches in the last minute";
            // The admission warning stays up only while the monotonic tick count is below
            // admissionWarningUntil.
            admissionWarning.Visible = Environment.TickCount64 < admissionWarningUntil;
            state = $"Online P={primaryPeers} S={secondaries} spm={searches}";
        }
        else if (network is { IsClosed: false } session)
        {
            // Example: ConnectedFor of 75.5 seconds gives TotalMinutes 1.258, truncated to 1, and
            // Seconds 15, so the state is "Online 1:15".
            state = $"Online {(long)session.ConnectedFor.TotalMinutes}:{session.ConnectedFor.Seconds:00}";
        }
        else if (primary is not null || network is not null)
        {
            state = "Offline";
        }
        // Covers every case where no open Primary exists, so a stale warning never outlives its
        // connection.
        if (primary is not { IsClosed: false }) admissionWarning.Visible = false;
        // Activity returns a count and a combined rate; false selects downloads and true uploads,
        // as the tuple names show.
        var (downloading, downloadBytesPerSecond) = transfers.Activity(false);
        var (uploading, uploadBytesPerSecond) = transfers.Activity(true);
        var transferDetail = downloading > 0
            ? $"  {downloading} DL @ {downloadBytesPerSecond:N0} B/s"
            : "";
        // Example: two downloads at 1500 B/s and no uploads give a title ending "<Online 1:15>  2
        // DL @ 1,500 B/s"; the separator follows the current culture.
        if (uploading > 0) transferDetail += $"  {uploading} UL @ {uploadBytesPerSecond:N0} B/s";
        Text = $"{AppTitle} <{state}>{transferDetail}";
    }

    /// <summary>
    /// Asks at most once per launch: acceptance sets chatWarningAcceptedThisLaunch, while a refusal
    /// returns false and the dialog appears again on the next attempt.
    /// </summary>
    private bool AcceptChatWarning()
    {
        if (chatWarningAcceptedThisLaunch) return true;
        using var dialog = new InsetDialog('\uE8BD') { Text = "ElleTix public chat", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, AutoScaleMode = AutoScaleMode.Dpi, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        using var title = new Font(dialog.Font, FontStyle.Bold);
        panel.Controls.Add(new Label { Text = "Before you enter public chat", AutoSize = true, Font = title, Margin = new Padding(0, 0, 0, 8) }, 0, 0);
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(465, 0),
            Margin = Padding.Empty,
            Padding = new Padding(12),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.WindowText,
            Text = "WinMX channels are run by independent hosts. Each host decides how to moderate their room. Public rooms may contain offensive or graphic content. ElleTix does not monitor these rooms.\r\n\r\nDo not use ElleTix to upload or download copyright-protected material unless you have permission or the law allows it. Do not use ElleTix for illegal or malicious activity.\r\n\r\nContinue to public chat?"
        }, 0, 1);
        var buttons = new FlowLayoutPanel { Anchor = AnchorStyles.Right, AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var acceptButton = new Button { Text = "Continue", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(85, 27) };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(85, 27) };
        buttons.Controls.AddRange([acceptButton, cancelButton]);
        panel.Controls.Add(buttons, 0, 2);
        dialog.Controls.Add(panel);
        dialog.AcceptButton = acceptButton;
        dialog.CancelButton = cancelButton;
        ButtonAppearance.Apply(dialog);
        // Any result other than OK, including closing the window, counts as a refusal.
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        chatWarningAcceptedThisLaunch = true;
        return true;
    }

    private void ShowSettings() => ShowSettings(false);

    /// <summary>
    /// When the configured folder does not exist, the settings dialog opens instead so a folder can
    /// be chosen. A shell failure to open the folder is shown as a warning rather than thrown.
    /// </summary>
    private void OpenIncomingFolder()
    {
        if (!Directory.Exists(preferences.IncomingFolder))
        {
            ShowSettings();
            return;
        }
        try { Process.Start(new ProcessStartInfo(preferences.IncomingFolder) { UseShellExecute = true }); }
        catch (Win32Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not open incoming files folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Passes the flags straight to SettingsForm. Both the dialog's Applied event and an OK result
    /// run ApplyReviewedSettingsAsync; after OK the task is not awaited.
    /// </summary>
    private void ShowSettings(bool bandwidth, bool library = false)
    {
        using var dialog = new SettingsForm(preferences, preferences.AllowSecondaryUploads, enableDiagnostics.Checked, sharedLibrary.CreateLibrarySettingsPage(), bandwidth, library);
        dialog.Applied += async (_, _) => await ApplyReviewedSettingsAsync();
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _ = ApplyReviewedSettingsAsync();
    }

    /// <summary>
    /// CheckedChanged fires for both radio buttons, so only the one becoming checked proceeds.
    /// updatingConnectionModeFromSettings mutes the events this code raises itself, and
    /// changingConnectionMode stops a second change while a reconnect is running.
    /// </summary>
    private async void ChangeConnectionModeAsync(object? sender, EventArgs args)
    {
        if (sender is not RadioButton { Checked: true } || closing ||
            updatingConnectionModeFromSettings || changingConnectionMode)
            return;

        // Keep the Connection property page and the footer option synchronized.
        var updated = preferences with { PreferPrimaryConnection = primaryMode.Checked };
        // The choice is saved before anything else changes. If saving fails, the radio buttons are
        // set back to the saved preference under the mute flag, so the rollback does not re-enter
        // this handler.
        try { updated.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                                      InvalidDataException)
        {
            diagnostics.Write("Could not save connection type: " + error.Message);
            updatingConnectionModeFromSettings = true;
            try
            {
                if (preferences.PreferPrimaryConnection) primaryMode.Checked = true;
                else secondaryMode.Checked = true;
            }
            finally { updatingConnectionModeFromSettings = false; }
            networkStatus.Text = "Could not save connection type. " + error.Message;
            return;
        }
        // The in-memory preferences are replaced only after the save succeeded.
        preferences = updated;

        changingConnectionMode = true;
        UpdateNetworkControls();
        try
        {
            // Chaining onto the previous settingsReconnect makes reconnects run one after another.
            // manualDisconnects is captured now, so a manual disconnect made before this reconnect
            // runs cancels it.
            settingsReconnect = ReconnectForSettingsAsync(settingsReconnect, manualDisconnects);
            await settingsReconnect;
        }
        finally
        {
            // Cleared in finally so that a reconnect which throws still allows later mode changes.
            changingConnectionMode = false;
            UpdateNetworkControls();
        }
    }

    private Task RefreshSecondarySharesAsync(WpnSession session)
    {
        // Does nothing for a session that is no longer the current Secondary connection or while
        // closing. Otherwise it queues a reconnect like a mode change does.
        if (closing || network != session) return Task.CompletedTask;
        return settingsReconnect = ReconnectForSettingsAsync(settingsReconnect, manualDisconnects);
    }

    /// <summary>
    /// Waits for the earlier reconnect, then disconnects and polls every 50 ms until
    /// connectionAttempt clears. Closing and the disconnect generation are checked again after each
    /// poll, so a manual disconnect in the meantime abandons the reconnect.
    /// </summary>
    private async Task ReconnectForSettingsAsync(Task previous, int disconnectGeneration)
    {
        await previous;
        if (closing || disconnectGeneration != manualDisconnects) return;
        DisconnectNetwork();
        while (connectionAttempt is not null)
        {
            await Task.Delay(50);
            if (closing || disconnectGeneration != manualDisconnects) return;
        }
        // Stops the retry timer so an automatic retry does not race this manual connection. The
        // mode is read from the radio button when the reconnect runs, not when it was queued.
        networkRetry.Stop();
        try
        {
            // Settings changes are effective only after disconnection. Treat a
            // manual reconnection as a fresh attempt rather than automatic recovery.
            if (primaryMode.Checked) await ConnectPrimaryAsync();
            else await GetNetworkAsync();
        }
        catch (Exception error) when (IsConnectionError(error))
        {
            // The error is shown only while the form stays open, no automatic retry is pending and
            // the failure was not a cancellation.
            if (!closing && !networkRetry.Enabled && error is not OperationCanceledException)
                networkStatus.Text = error.Message;
        }
    }

    private void ApplyBlockedAddresses()
    {
        primary?.SetBlockedAddresses(preferences.BlockedAddresses
            .Select(value => IPAddress.TryParse(value, out var address) ? address : null)
            .OfType<IPAddress>());
    }

    /// <summary>
    /// Pushes the current preferences into the open sessions first, then the download pump, then
    /// list behaviour and colours. Each view is updated only if it exists.
    /// </summary>
    private void ApplyPreferences()
    {
        privateMessages.PlayIncomingSound = preferences.PrivateMessageSound;
        if (network is { } session)
        {
            session.SetUploadSlots(UploadSlotLimit);
            ApplyTransferLimits(session);
        }
        primary?.SetUploadSlots(UploadSlotLimit);
        // The Primary's library otherwise keeps the limit it was published with.
        primary?.SetUploadByteLimit(preferences.UploadByteLimit);
        ApplyBlockedAddresses();
        // Downloads are pumped only when some connection exists to carry them.
        if (primary is not null || network is not null) PumpDownloadsAsync();
        browser.FilterTopics = preferences.FilterChannelTopics;
        search.ExpandResults = preferences.ExpandSearchResults;
        transfers.ExpandNewDownloads = preferences.ExpandDownloads;
        if (primaryToolbar is not null) FileListTheme.StyleButtons(primaryToolbar);
        if (utilityToolbar is not null) FileListTheme.StyleButtons(utilityToolbar);
        search.ApplyListColours(preferences);
        transfers.ApplyListColours(preferences);
        hotlist.ApplyListColours(preferences);
        if (networkSectionButtons is not null)
        {
            FileListTheme.StyleButtons(networkSectionButtons);
            // With the themed controls, the section buttons get a fixed grey border instead of the
            // system one.
            if (!FileListTheme.NativeControls)
            {
                foreach (var button in networkSectionButtons.Controls.OfType<Button>())
                    button.FlatAppearance.BorderColor = Color.FromArgb(108, 108, 108);
            }
        }
        connectionDiagnostics?.ApplyTheme();
        browser.ApplyListColours(preferences);
        sharedLibrary.ApplyListColours(preferences);
    }

    private void ShowHelp()
    {
        using var help = new InsetDialog { Text = "About ElleTix", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(424, 0), Padding = new Padding(12), Margin = Padding.Empty };
        // Disposed with the dialog, not before it: disposing the dialog lays it out again, and that
        // measures the title label with this font.
        var title = new Font(help.Font.FontFamily, help.Font.Size + 4, FontStyle.Bold);
        help.Disposed += (_, _) => title.Dispose();
        panel.Controls.Add(new Label { Text = AppTitle, Font = title, AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
        panel.Controls.Add(new Label { Text = "Developed by Lumen Works, part of the WinMX community.", AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 14) });
        panel.Controls.Add(new Label { Text = "Visit a community help channel on the WinMX Peer Network for help with ElleTix.", AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 6) });
        panel.Controls.Add(LinkButton("Help and downloads at www.lumenworks.example", "https://www.lumenworks.example/"));
        // The second link appears only when AppVersion equals "v1.0", ignoring case.
        if (AppVersion.Equals("v1.0", StringComparison.OrdinalIgnoreCase))
            panel.Controls.Add(LinkButton("ElleTix website", "https://elletix.example/"));
        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(88, 30), Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0) };
        panel.Controls.Add(close);
        help.Controls.Add(panel);
        help.CancelButton = help.AcceptButton = close;
        FileListTheme.ApplyControls(help);
        help.BackColor = SystemColors.Control;
        help.ShowDialog(this);

        // A local function, so its error box can be parented to the help dialog it captures.
        Button LinkButton(string text, string url)
        {
            var button = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.System,
                AutoSize = true,
                UseCompatibleTextRendering = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 6)
            };
            button.Click += delegate
            {
                // Without a browser for the link, the error is shown instead of ending the message loop.
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch (Win32Exception error)
                {
                    MessageBox.Show(help, error.Message + Environment.NewLine + url, "Could not open link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            return button;
        }
    }

    /// <summary>
    /// A port conflict is an IOException wrapping a SocketException whose code shows the listening
    /// port is taken or not permitted.
    /// </summary>
    private static bool IsPrimaryPortConflict(Exception error) => error is IOException
    {
        InnerException: SocketException
        {
            SocketErrorCode: SocketError.AccessDenied or SocketError.AddressAlreadyInUse
        }
    };

    /// <summary>
    /// Picks the user-facing text. A DNS failure while a peer cache is configured names that host,
    /// and a port conflict keeps its own message. Other I/O, socket and timeout errors become a
    /// generic network message, and anything else keeps its message. Example: HostNotFound with a
    /// null cache falls through to "Could not reach the WinMX Peer Network."
    /// </summary>
    private static string CacheErrorMessage(Exception error, PeerCacheSettings? cache) =>
        cache is not null && error is SocketException
        {
            SocketErrorCode: SocketError.HostNotFound or SocketError.NoData
        }
            ? $"DNS could not resolve the peer cache {cache.Host}. Check App/peer-cache.txt."
            : IsPrimaryPortConflict(error) ? error.Message
            : error is IOException or SocketException or TimeoutException
                ? "Could not reach the WinMX Peer Network."
                : error.Message;

    private void ApplyTransferLimits(WpnSession session)
    {
        session.SetTransferLimits(preferences.DownloadByteLimit, preferences.UploadByteLimit);
    }

    /// <summary>
    /// Needs an open Primary and its identity, otherwise it returns a prompt. The Primary is
    /// compared by reference after the publication await. If it was replaced or cleared, the method
    /// stops before touching sharing.
    /// </summary>
    private async Task<string> PublishPrimaryLibraryAsync(IReadOnlyList<SharedFile> files)
    {
        if (primary is not { } active || primaryIdentity is not { } identity)
            return "Connect to the WinMX Peer Network before publishing.";

        var (published, skipped) = await active.PublishHostLibraryAsync(files, identity, SelectedSpeed,
            UploadSlotLimit, preferences.UploadByteLimit, ShowUploadStatus, diagnostics.Write);
        if (!ReferenceEquals(primary, active)) return "Primary disconnected during publication.";

        // Establish the public sharing identity before this summary. Otherwise a
        // successful Primary publication can briefly show no sharing information.
        StopPrimarySharing();
        // Example: 1200 published and 3 skipped give "Primary library: 1,200 files · 3 skipped."
        var summary = $"Primary library: {published:N0} files · {skipped:N0} skipped.";
        if (published > 0)
        {
            var sharingSession = await StartPrimarySharingAsync(active);
            summary += sharingSession is null
                ? " Network-wide sharing connection unavailable. Retrying automatically."
                : " Sharing identity: " + sharingSession.Identity.Name + ".";
            // Rechecked because the sharing start was awaited. Recovery starts only when the
            // Primary that published is still current.
            if (sharingSession is null && ReferenceEquals(primary, active))
                RecoverPrimarySharingAsync(active, primarySharingGeneration);
        }

        // Retry the primary-listener announcement only if the Primary is also
        // still connected; the sharing recovery loop above continues independently of that.
        if (ReferenceEquals(primary, active)) await RefreshPrimaryFileCountAsync(active, identity);

        return summary;
    }

    /// <summary>
    /// Returns quietly without an open Primary and identity. The published count is read before and
    /// after the restriction to tell whether anything changed.
    /// </summary>
    private void RestrictPrimaryLibrary(IReadOnlyList<SharedFile> files)
    {
        if (primary is not { } activePrimary || primaryIdentity is not { } identity) return;

        var before = activePrimary.PublishedFileCount;
        activePrimary.RestrictHostLibrary(files);
        // Sharing is stopped and the count is refreshed only when the restriction changed the
        // published count.
        if (activePrimary.PublishedFileCount != before)
        {
            // Network-wide shares must describe the selected subset too. The publication that the
            // library queues after each restriction starts sharing again with that subset.
            StopPrimarySharing();
            // The room refresh is not awaited, so the caller does not wait on the room views.
            _ = RefreshPrimaryFileCountAsync(activePrimary, identity);
        }
    }

    /// <summary>
    /// The identity shown in rooms comes from the Secondary session first, then from an open public
    /// sharing session, then from the Primary identity. It is null when none of them exists.
    /// </summary>
    private WpnRecipient? RoomIdentity()
    {
        var advertised = network?.Identity;
        if (advertised is null)
        {
            if (primarySharingSession is not { IsClosed: false } sharingSession) return primaryIdentity;
            advertised = sharingSession.Identity;
        }
        return advertised;
    }

    private Task RefreshPrimaryFileCountAsync(WpnPrimaryConnection active, WpnRecipient identity)
    {
        // Falls back to the caller's identity when no room identity is available. Every room view
        // is updated at once with the encoded trimmed nickname and the published count.
        var advertised = RoomIdentity() ?? identity;
        hostedRoom?.UpdateOwnerName(advertised.Name);
        return Task.WhenAll(roomTabs.Values.SelectMany(page => page.Controls.OfType<RoomView>())
            .Select(view => view.ApplyIdentityAsync(LegacyRoomText.Encode(nickname.Text.Trim()),
                advertised, active.PublishedFileCount)));
    }

    /// <summary>
    /// A recipient at this Primary's own address and port gets the message directly. Others go
    /// through the open public sharing session when one exists, with the direct Primary send passed
    /// as the fallback.
    /// </summary>
    private void ConfigurePrimaryMessaging(WpnPrimaryConnection active, WpnRecipient identity)
    {
        privateMessages.SetPrimarySession(identity, async (recipient, text) =>
        {
            if (!(recipient.PrimaryAddress == identity.PrimaryAddress &&
                  recipient.PrimaryPort == identity.PrimaryPort)
                && primarySharingSession is { IsClosed: false } session)
            {
                diagnostics.Write("Private message: submitting through the public sharing session.");
                return await PrimaryMessageDelivery.SendAsync(session, recipient, text,
                    () => active.SendPrivateAsync(identity, recipient, text),
                    diagnostics.Write);
            }
            return await active.SendPrivateAsync(identity, recipient, text);
        });
    }

    /// <summary>
    /// The generation is incremented first so that earlier recovery loops can see they are stale.
    /// Both fields are cleared before the attempt is cancelled and disposed and the session is
    /// disposed, so no later read finds a disposed object still stored there.
    /// </summary>
    private void StopPrimarySharing()
    {
        primarySharingGeneration++;
        var session = primarySharingSession;
        primarySharingSession = null;
        var attempt = primarySharingAttempt;
        primarySharingAttempt = null;
        attempt?.Cancel();
        attempt?.Dispose();
        session?.Dispose();
    }
}
