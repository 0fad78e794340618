/*
 * Applies saved settings to the running session and brings up the local Primary peer.
 * ApplyReviewedSettingsAsync compares the reloaded preferences with the ones in use before
 * replacing them. It starts a reconnect only when a setting the current mode depends on has
 * changed and a connection, attempt, retry or earlier reconnect exists. ConnectPrimaryAsync uses
 * the connectionAttempt field to keep attempts from overlapping, opens the Primary connection,
 * wires its events and starts the follow-on work. The connection's event handlers move themselves
 * onto the UI thread and ignore any connection that is no longer the current primary, and
 * Diagnostics reports Primary values first, then the Secondary session's, then the configured
 * ports.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using WinMX.Core;
using Formatting = WinMX.Core.Formatting;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Applies the preferences the Settings dialog saved: live on Apply, and once more after OK.
    /// Returns the reconnect it started, or the one still running.
    /// </summary>
    internal Task ApplyReviewedSettingsAsync()
    {
        var reviewed = ClientPreferences.Load();
        // An unset port means the legacy file's, so both sides fall back to the same value.
        var legacy = IncomingPortSettings.LoadLegacy();
        bool tcpChanged = (reviewed.IncomingTcpPort ?? legacy.Tcp) != (preferences.IncomingTcpPort ?? legacy.Tcp);
        bool udpChanged = (reviewed.IncomingUdpPort ?? legacy.Udp) != (preferences.IncomingUdpPort ?? legacy.Udp);
        // In Primary mode, a change to either port or to either protocol switch needs a reconnect.
        // In Secondary mode only uploads matter: toggling AllowSecondaryUploads, or, while uploads
        // stay allowed, toggling TCP or changing the TCP port while TCP is on. UDP is never
        // checked there. For example, in Secondary mode with uploads off before and after, moving
        // the TCP port from 6699 to 6700 gives no reconnect.
        bool reconnectNeeded = primaryMode.Checked
            ? tcpChanged || udpChanged ||
              preferences.TcpEnabled != reviewed.TcpEnabled ||
              preferences.UdpEnabled != reviewed.UdpEnabled
            : preferences.AllowSecondaryUploads != reviewed.AllowSecondaryUploads ||
              (reviewed.AllowSecondaryUploads &&
               (preferences.TcpEnabled != reviewed.TcpEnabled ||
                (reviewed.TcpEnabled && tcpChanged)));
        // The comparisons above read the old preferences, so they must run before this assignment.
        preferences = reviewed;
        enableDiagnostics.Checked = reviewed.DiagnosticLogging;
        ApplyPreferences();
        UpdateUpnpMappings();
        UpdateNetworkControls();
        // With nothing connected, connecting, waiting to retry or still reconnecting, the new
        // preferences only take effect on the next connect. The method then returns the previous
        // task, which is already completed.
        if (reconnectNeeded && (network != null || primary != null || connectionAttempt != null || networkRetry.Enabled || !settingsReconnect.IsCompleted))
            settingsReconnect = ReconnectForSettingsAsync(settingsReconnect, manualDisconnects);
        return settingsReconnect;
    }

    async Task ConnectPrimaryAsync()
    {
        // An open Primary, an open Secondary session or a running attempt turns this call into a
        // no-op, so repeated clicks cannot start a second attempt.
        if (primary != null || network != null || connectionAttempt != null)
            return;
        if (!preferences.TcpEnabled || !preferences.UdpEnabled)
        {
            ShowNetworkState("Offline", "Primary mode needs TCP and UDP. Enable both in Settings or choose Secondary.", ConnectionLampState.Offline);
            return;
        }
        // The source is disposed when the method returns, and the finally block clears
        // connectionAttempt. Code that reaches the source through that field can only see it while
        // this attempt is running.
        using var attempt = new CancellationTokenSource();
        connectionAttempt = attempt;
        var ports = IncomingPortSettings.Load();
        ShowNetworkState("Finding network connections", "Please wait before searching or downloading.", ConnectionLampState.Connecting);
        PeerCacheSettings? cacheSettings = null;
        try
        {
            try
            {
                cacheSettings = PeerCacheSettings.Load();
                // The connection kept for the hosted room gives its ports up to the new one.
                upstreamLostPrimary?.Dispose();
                upstreamLostPrimary = null;
                long started = Stopwatch.GetTimestamp();
                WpnPrimaryConnection connection = await WpnPrimaryConnection.ConnectAsync(
                    cacheSettings.Host,
                    (ushort)ports.Tcp,
                    (ushort)ports.Udp,
                    diagnostics.Write,
                    attempt.Token,
                    cacheSettings.PrimaryUdpPort,
                    diagnostics.Write,
                    cacheSettings.SecondaryTcpPort,
                    preferences.IncomingSecondarySlots);
                diagnostics.Write($"Primary peer ready in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms.");
                // Closing or cancellation during the await means the result is no longer wanted,
                // so the connection is disposed instead of installed. The finally block still
                // runs.
                if (closing || attempt.IsCancellationRequested)
                {
                    connection.Dispose();
                    return;
                }
                string relayStatus = "";
                // The relay is tried only for a port from 1 to 65535. If binding fails, the
                // Primary stays up and the failure only changes the status text.
                if (preferences.PublicRelayPort is > 0 and <= 65535)
                {
                    try
                    {
                        connection.EnablePublicTransferRelay((ushort)preferences.PublicRelayPort);
                        relayStatus = $" Transfer relay listening on TCP {preferences.PublicRelayPort}.";
                    }
                    catch (Exception ex) when (ex is SocketException or InvalidOperationException)
                    {
                        relayStatus = $" Transfer relay unavailable on TCP {preferences.PublicRelayPort}.";
                        diagnostics.Write(relayStatus.Trim() + " " + ex.Message);
                    }
                }
                // The connection becomes the current primary before its handlers are attached,
                // because each handler drops events whose connection differs from primary.
                primary = connection;
                UpdateUpnpMappings();
                ApplyBlockedAddresses();
                // Resetting to long.MinValue clears the warning window, so the first limit
                // reported by the new connection is shown.
                admissionWarningUntil = long.MinValue;
                connection.IncomingConnectionsLimited += () => PrimaryIncomingConnectionsLimited(connection);
                connection.SetIgnoredUsers(ignoredUsers);
                connection.ListingReplySent += () => PrimaryListingReplySent(connection);
                WpnRecipient? previousIdentity = primaryIdentity;
                // A reconnect keeps the name of the previous identity. Only the first connect
                // builds a name from the nickname box.
                primaryIdentity = connection.CreateIdentity(previousIdentity?.Name ?? ChatUsername.ForLogin(LegacyRoomText.Encode(nickname.Text.Trim()), null));
                connection.UpdateLocalIdentity(primaryIdentity, SelectedSpeed);
                ConfigurePrimaryMessaging(connection, primaryIdentity);
                connection.PrivateMessage += message => PrimaryPrivateMessage(connection, message);
                requestedChannels = false;
                retryDelaySeconds = 0;
                networkRetry.Stop();
                RestoreHostedListing(connection);
                string readyText = hostedRoom == null ? "It is now OK to search for and join channels." : "Your hosted room is still open.";
                ShowNetworkState("Ready", readyText + relayStatus, ConnectionLampState.Ready);
                // These tasks are started without being awaited, so the connect finishes while
                // monitoring, room joins and downloads carry on.
                MonitorPrimaryAsync(connection, primaryIdentity);
                JoinStartupRoomsAsync();
                PumpDownloadsAsync();
                sharedLibrary.QueuePublication();
                // A new identity is passed to the hosted room's view so that it stops using the
                // old one.
                if (previousIdentity != null && previousIdentity != primaryIdentity)
                {
                    RoomView? hostedView = hostedPage?.Controls.OfType<RoomView>().FirstOrDefault();
                    hostedView?.ApplyIdentityAsync(LegacyRoomText.Encode(nickname.Text.Trim()), primaryIdentity, null);
                }
            }
            catch (Exception ex) when (IsConnectionError(ex) && !attempt.IsCancellationRequested)
            {
                diagnostics.Write("Primary connection failed: " + ex.Message);
                string message = CacheErrorMessage(ex, cacheSettings);
                // A port conflict is not retried. It shows Offline and, unless the form is
                // closing, a warning asking for another port. Other connection errors schedule a
                // retry unless the form is closing.
                if (!closing && !IsPrimaryPortConflict(ex))
                    ScheduleNetworkRetry(message);
                else
                {
                    ShowNetworkState("Offline", message, ConnectionLampState.Offline);
                    if (!closing && IsPrimaryPortConflict(ex))
                        ShowConnectionWarning("Incoming port unavailable", message + "\n\nClose the program using that port or choose another port in Settings.", false);
                }
            }
            catch (Exception ex) when (IsConnectionError(ex) && attempt.IsCancellationRequested)
            {
            }
        }
        finally
        {
            // Clearing the field in finally lets a later ConnectPrimaryAsync proceed, whether this
            // attempt succeeded, failed or was cancelled.
            connectionAttempt = null;
            UpdateNetworkControls();
        }
    }

    /// <summary>
    /// The Primary refused or limited incoming Primary or Secondary connections. The footer warns
    /// for a minute, and further limits inside that minute are not reported again.
    /// </summary>
    void PrimaryIncomingConnectionsLimited(WpnPrimaryConnection connection)
    {
        // Events may be raised off the UI thread, so the call is posted back to it before any
        // control is touched.
        if (InvokeRequired) { BeginInvoke(new Action(() => PrimaryIncomingConnectionsLimited(connection))); return; }
        // Example: a limit at tick 1,000 shows the warning and sets the window to 61,000. A limit
        // at tick 30,000 is ignored, and one at 61,000 is reported again.
        if (closing || primary != connection || Environment.TickCount64 < admissionWarningUntil) return;
        admissionWarningUntil = Environment.TickCount64 + 60_000;
        admissionWarning.Text = "Incoming connections limited: all Primary and Secondary slots are in use.";
        admissionWarning.Visible = true;
        diagnostics.Write("Primary limited incoming connections.");
    }

    /// <summary>
    /// The Primary answered a room directory request with the hosted room's listing.
    /// </summary>
    void PrimaryListingReplySent(WpnPrimaryConnection connection)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => PrimaryListingReplySent(connection))); return; }
        if (!closing && primary == connection && hostedRoom is not null)
            diagnostics.Write("Hosted room listing sent in a room directory reply.");
    }

    /// <summary>
    /// A private message that reached our own Primary. Messages of a replaced Primary are dropped.
    /// </summary>
    void PrimaryPrivateMessage(WpnPrimaryConnection connection, WpnPrivateMessage message)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => PrimaryPrivateMessage(connection, message))); return; }
        if (!closing && primary == connection) ReceivePrivateMessage(message);
    }

    /// <summary>
    /// The live values ConnectionDiagnosticsView reports: the Primary's when one is open, else the
    /// Secondary session's, else the configured ports.
    /// </summary>
    ConnectionDiagnosticsView.Snapshot Diagnostics()
    {
        var ports = IncomingPortSettings.Load();
        // primaryIdentity is used only while a Primary exists, so a stale identity from a closed
        // Primary is not shown.
        var identity = network?.Identity ?? (primary is null ? null : primaryIdentity);
        // The upload count prefers the Secondary session, then the Primary, then local transfer
        // activity. The TCP port prefers the Primary's, then a positive session upload port, then
        // the configured port.
        return new(
            primary is { IsClosed: false } ? "Primary" : network is { IsClosed: false } ? "Secondary" : "Offline",
            identity?.Name ?? nickname.Text,
            ConnectionTypes.DisplayName(SelectedSpeed),
            primary?.PublishedFileCount ?? 0,
            network?.ActiveUploadCount ?? primary?.ActiveUploadCount ?? transfers.Activity(true).Count,
            primary?.IncomingTcpPort ?? (network is { IncomingUploadPort: > 0 } session ? session.IncomingUploadPort : (ushort)ports.Tcp),
            primary?.IncomingUdpPort ?? (ushort)ports.Udp,
            primary?.LastPublicTcpTraffic,
            primary?.LastPublicUdpTraffic,
            primary is { IsClosed: false } ? primary.ConnectedFor : network is { IsClosed: false } ? network.ConnectedFor : null);
    }
}
