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
using MediaAnalysis = MediaDetails.Analysis;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form
{
    void showSettings()
    {
        StopIncomingProbe();
        // Captured before the dialog opens so a cancelled dialog can still apply share-folder
        // edits against the folders that were selected beforehand.
        var previousFolders = SelectedFolders;
        var dialog = new SettingsForm(
            preferences,
            diagnostics.Enabled,
            diagnostics.Path,
            PeerCacheSettings.Load,
            LibraryScanProgress(sharedLibrary));
        dialog.UploadsPaused = preferences.UploadsPaused;
        void applyPreferences()
        {
            // Must be computed before preferences is replaced below, since it compares the old
            // values with the dialog's. Primary mode reconnects on any TCP or UDP port or enable
            // change. Secondary mode reconnects only when the upload allowance flips, or when
            // uploads stay allowed and TCP is toggled or, with TCP on, its port changes.
            bool reconnectNeeded = primaryMode.Checked
                ? dialog.TcpChanged || dialog.UdpChanged ||
                  preferences.TcpEnabled != dialog.Preferences.TcpEnabled ||
                  preferences.UdpEnabled != dialog.Preferences.UdpEnabled
                : preferences.AllowSecondaryUploads != dialog.SecondaryUploads ||
                  (dialog.SecondaryUploads &&
                   (preferences.TcpEnabled != dialog.Preferences.TcpEnabled ||
                    (dialog.Preferences.TcpEnabled && dialog.TcpChanged)));
            preferences = dialog.Preferences;
            enableDiagnostics.Checked = dialog.DiagnosticsEnabled;
            ApplyPreferences();
            UpdateUpnpMappings();
            UpdateNetworkControls();
            // Reconnects only if something is connected, connecting, waiting to retry or still
            // reconnecting. The previous reconnect task is passed in so runs chain instead of
            // overlapping.
            if (reconnectNeeded && (network != null || primary != null || connectionAttempt != null || networkRetry.Enabled || !settingsReconnect.IsCompleted))
                settingsReconnect = ReconnectForSettingsAsync(settingsReconnect, manualDisconnects);
        }
        // Preview applies settings live, and OK applies them once more, so applyPreferences has to
        // tolerate running repeatedly.
        dialog.PreferencesPreview += (_, _) => applyPreferences();
        if (dialog.ShowDialog(this) == DialogResult.OK)
            applyPreferences();
        else
        {
            // On cancel only the upload-pause state is kept from the dialog.
            preferences = preferences.WithUploadsPaused(dialog.UploadsPaused);
            ApplyPreferences();
            ApplyShareChangesAfterDialog(dialog.Updater, previousFolders);
        }
        foreach (string address in dialog.BlockedAddresses)
            BlockedAddresses.Add(address);
        BlockedAddresses.Clear();
        foreach (string address in preferences.BlockedAddresses)
            BlockedAddresses.Add(address);
        ApplyBlockedAddresses();
    }

    async Task ConnectPrimaryAsync()
    {
        // Only one primary connection or attempt may exist at a time.
        if (primary != null || network != null || connectionAttempt != null)
            return;
        // Primary mode needs both transports, so it does not try with only one of them.
        if (!preferences.TcpEnabled || !preferences.UdpEnabled)
        {
            ShowNetworkState("Offline", "Primary mode needs TCP and UDP. Enable both in Settings or choose Secondary.", ConnectionLampState.Offline);
            return;
        }
        using var attempt = new CancellationTokenSource();
        // Cleared in finally, so a cancelled or failed attempt never leaves a stale token behind.
        connectionAttempt = attempt;
        var ports = IncomingPortSettings.Load();
        ShowNetworkState("Finding network connections", "Please wait before searching or downloading.", ConnectionLampState.Connecting);
        PeerCacheSettings? cacheSettings = null;
        try
        {
            try
            {
                cacheSettings = PeerCacheSettings.Load();
                long started = Stopwatch.GetTimestamp();
                WpnPrimaryConnection connection = await WpnPrimaryConnection.ConnectAsync(
                    cacheSettings.Host,
                    (ushort)ports.Item1,
                    (ushort)ports.Item2,
                    diagnostics.Write,
                    attempt.Token,
                    cacheSettings.PrimaryUdpPort,
                    diagnostics.Write,
                    cacheSettings.SecondaryTcpPort,
                    preferences.IncomingSecondarySlots);
                diagnostics.Write($"Primary peer ready in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms.");
                // Closing or cancellation may have happened during the await. The new connection
                // is then disposed without being published to primary.
                if (closing || attempt.IsCancellationRequested)
                {
                    connection.Dispose();
                    return;
                }
                string relayStatus = "";
                // A port outside 1..65535 leaves the relay off. A relay that fails to start only
                // adds to the status text and does not fail the connection.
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
                primary = connection;
                UpdateUpnpMappings();
                ApplyBlockedAddresses();
                // MinValue puts any timestamp past this point, so the next admission limit is
                // reported straight away.
                admissionWarningUntil = long.MinValue;
                connection.IncomingConnectionsLimited += () => PrimaryIncomingConnectionsLimited(connection);
                connection.SetIgnoredUsers(ignoredUsers);
                connection.ListingReplySent += () => PrimaryListingReplySent(connection);
                WpnRecipient? previousIdentity = primaryIdentity;
                // A reconnect keeps the previous identity name. The nickname box is used only for
                // the first connection.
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
                MonitorPrimaryAsync(connection, primaryIdentity);
                JoinStartupRoomsAsync();
                PumpDownloadsAsync();
                sharedLibrary.QueuePublication();
                // The hosted room view is re-identified only when the identity actually changed.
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
                // A port conflict would fail the same way again, so it is reported instead of
                // retried. Nothing is retried while closing.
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
            connectionAttempt = null;
            UpdateNetworkControls();
        }
    }
}
