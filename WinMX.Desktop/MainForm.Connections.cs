/*
 * Maintains the form's links to the peer network: a secondary session obtained through
 * GetNetworkAsync and EstablishNetworkAsync, a primary connection, and a sharing session opened
 * through that primary, plus hosted-room listing, UPnP port mappings, status display and the
 * rename dialog. The current objects live in the fields network, primary and
 * primarySharingSession. Each field is set before its monitor or event handlers start. Every
 * handler and monitor checks that the object it holds is still the one in the field before acting,
 * so a replaced or disconnected session only gets disposed. When a monitor finds its session still
 * current, it clears the field and then schedules a retry with exponential backoff that stops at
 * 60 seconds.
 */
using System.Drawing;
using WinMX.Core;
using ElleTix.MediaDetails;
using Forms = System.Windows.Forms;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Forms.Form
{
    /// <summary>
    /// Opens a sharing session through the given primary and returns it, or null if the attempt was
    /// cancelled, the form is closing, the primary changed, or a connection error occurred. The
    /// attempt's token source is kept in primarySharingAttempt while the attempt runs.
    /// </summary>
    private async Task<WpnSession?> StartPrimarySharingAsync(WpnPrimaryConnection active)
    {
        using var attempt = new CancellationTokenSource();
        primarySharingAttempt = attempt;
        var token = attempt.Token;
        try
        {
            var cache = PeerCacheSettings.Load();
            var sharing = await active.OpenSharingSecondaryAsync(
                cache.Host,
                cache.SecondaryTcpPort,
                LegacyRoomText.Encode(nickname.Text.Trim()),
                SelectedSpeed,
                token);

            // The await can finish after the primary was replaced or the form began closing, so a
            // session that arrives late is disposed rather than installed.
            if (token.IsCancellationRequested || closing || primary != active)
            {
                sharing.Dispose();
                return null;
            }

            primarySharingSession = sharing;
            sharedLibrary.RefreshPublicationIndicators();
            sharing.SetIgnoredUsers(ignoredUsers);
            // Each handler compares primarySharingSession with this session, so events from a
            // session that has since been replaced are ignored.
            sharing.PrivateMessage += message =>
            {
                if (!closing && primarySharingSession == sharing) ReceivePrivateMessage(message);
            };
            sharing.DeliveryNotice += (_, result) =>
            {
                if (!closing
                    && primarySharingSession == sharing)
                {
                    // Only the text "SENT", in any letter case, counts as success. Any other
                    // result string is logged as a delivery failure.
                    diagnostics.Write(result.Equals("SENT", StringComparison.OrdinalIgnoreCase)
                        ? "Private message: sharing session reported SENT."
                        : "Private message: sharing session reported a delivery failure.");
                }
            };
            // The monitor runs without being awaited. It owns the session's lifetime from here and
            // starts recovery if the session drops.
            _ = MonitorPrimarySharingAsync(active, sharing);
            return sharing;
        }
        catch (Exception error) when (
            IsConnectionError(error) || error is ObjectDisposedException)
        {
            // A failure caused by cancelling this attempt is not logged.
            if (!token.IsCancellationRequested)
            {
                diagnostics.Write(
                    "Could not publish the Primary library through its sharing connection: "
                    + error.Message);
            }

            return null;
        }
        finally
        {
            // Clears the field only if it still holds this attempt, so a newer attempt's record is
            // not erased.
            if (primarySharingAttempt == attempt)
            {
                primarySharingAttempt = null;
            }
        }
    }

    /// <summary>
    /// Waits for the sharing session to end. If it was still current, stops sharing, refreshes the
    /// primary's file count, and starts background recovery tied to the generation value read right
    /// after StopPrimarySharing. A session that was already replaced is only disposed.
    /// </summary>
    private async Task MonitorPrimarySharingAsync(
        WpnPrimaryConnection active,
        WpnSession sharing)
    {
        try
        {
            await sharing.ListenAsync();
        }
        catch (Exception error) when (
            IsConnectionError(error) || error is ObjectDisposedException)
        {
            if (primarySharingSession == sharing)
            {
                diagnostics.Write("The Primary sharing connection ended: " + error.Message);
            }
        }
        finally
        {
            if (primarySharingSession == sharing)
            {
                StopPrimarySharing();
                var generation = primarySharingGeneration;
                if (!closing && primary == active && primaryIdentity is not null)
                {
                    await RefreshPrimaryFileCountAsync(active, primaryIdentity);
                }

                _ = RecoverPrimarySharingAsync(active, generation);
            }
            else
            {
                sharing.Dispose();
            }
        }
    }

    /// <summary>
    /// Retries the sharing session with doubling delays, 5, 10, 20, 40, then 60 seconds for every
    /// later try, for as long as the guard allows. It stops after the first success, after which it
    /// refreshes the file count.
    /// </summary>
    private async Task RecoverPrimarySharingAsync(WpnPrimaryConnection active, int generation)
    {
        var delay = 5;
        while (ShouldRecoverPrimarySharing())
        {
            await Task.Delay(TimeSpan.FromSeconds(delay));
            // The guard is checked again after the wait, because the form may have closed or the
            // primary changed during the delay.
            if (!ShouldRecoverPrimarySharing())
            {
                return;
            }

            var sharing = await StartPrimarySharingAsync(active);
            if (sharing is not null)
            {
                if (primaryIdentity is not null && primary == active)
                {
                    await RefreshPrimaryFileCountAsync(active, primaryIdentity);
                }

                return;
            }

            delay = Math.Min(60, delay * 2);
        }

        // Recovery continues only while the form is open, the same primary is current, the
        // generation is unchanged, no sharing session exists, and no connection attempt has been
        // cancelled.
        bool ShouldRecoverPrimarySharing()
        {
            return !closing
                && primary == active
                && primarySharingGeneration == generation
                && primarySharingSession is null
                && connectionAttempt?.IsCancellationRequested != true
                && Volatile.Read(ref primarySharingGeneration) == generation;
        }
    }

    /// <summary>
    /// Keeps the configured slot count in 1..16. For example, 0 becomes 1 and 20 becomes 16.
    /// </summary>
    private int UploadSlotLimit => Math.Clamp(preferences.UploadSlots, 1, 16);

    /// <summary>
    /// An out-of-range enum value is sent as ConnectionType.Unknown.
    /// </summary>
    private ConnectionType SelectedSpeed => Enum.IsDefined(preferences.Speed)
        ? preferences.Speed
        : ConnectionType.Unknown;

    /// <summary>
    /// Listens until the primary connection ends. It uses no cancellation token, so only disposal
    /// or a network failure ends the wait. A normal return keeps the default reason text.
    /// </summary>
    private async Task MonitorPrimaryAsync(WpnPrimaryConnection connection, WpnRecipient identity)
    {
        string reason = "The primary connection ended.";
        try
        {
            await connection.ListenAsync(identity, CancellationToken.None);
        }
        catch (Exception error) when (IsConnectionError(error) || error is ObjectDisposedException)
        {
            reason = error.Message;
            if (primary == connection)
            {
                diagnostics.Write("Primary network session ended: " + error.GetType().Name + ": " +
                    reason);
            }
        }
        finally
        {
            // Only the current primary schedules a retry, and RetryPrimary disposes it or keeps it
            // for the hosted room. A connection that is no longer current is disposed.
            if (primary == connection)
            {
                RetryPrimary(connection, reason);
            }
            else
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Order matters here. Clearing primary first makes the UPnP update drop the primary's port
    /// mappings. With a hosted room open, the connection is stopped upstream but kept in
    /// upstreamLostPrimary instead of being disposed. When the form is closing, the retry and the
    /// private-message reset are skipped.
    /// </summary>
    private void RetryPrimary(WpnPrimaryConnection connection, string reason)
    {
        primary = null;
        _ = UpdateUpnpMappings();
        StopPrimarySharing();
        connection.SetListedRoom(null);
        ResetRecentContacts();
        if (hostedRoom is null)
        {
            connection.Dispose();
        }
        else
        {
            connection.StopAfterUpstreamLoss();
            upstreamLostPrimary = connection;
        }
        if (closing)
        {
            return;
        }

        privateMessages.SetSession(null);
        ScheduleNetworkRetry(reason);
    }

    /// <summary>
    /// Reapplies the hosted room to a new primary connection. If the observed public address is
    /// known (not Any) and gives a different share address, the browser listing is cleared before
    /// the new address is stored and listed again.
    /// </summary>
    private void RestoreHostedListing(WpnPrimaryConnection connection)
    {
        if (hostedRoom is null)
        {
            return;
        }
        connection.SetHostedRoom(hostedRoom);
        var hostedListing = this.hostedListing;
        if (hostedListing is null)
        {
            return;
        }
        if (!connection.ObservedAddress.Equals(System.Net.IPAddress.Any))
        {
            var shareAddress = hostedRoom.AddressFor(connection.ObservedAddress);
            if (!shareAddress.Equals(hostedShareAddress, StringComparison.OrdinalIgnoreCase))
            {
                browser.SetHostedListing(null, null, null, null);
                hostedShareAddress = shareAddress;
            }
        }

        hostedLanAddress = GetLanRoomAddress(hostedRoom, connection);
        UpdateHostedListing(hostedRoom, hostedListing.Checked);
    }

    /// <summary>
    /// Sends the browser up to three entries: the public address, with a session factory when it is
    /// listed; a second factory, given when the LAN address differs from the public one, or when
    /// the room is unlisted and a public address exists; and the local join address. Each factory
    /// resolves the session lazily, trying network first, then the sharing session, and otherwise
    /// throwing.
    /// </summary>
    private void UpdateHostedListing(HostedRoom? room, bool listed)
    {
        Volatile.Write(ref advertiseHostedLan, listed);
        primary?.SetListedRoom(listed ? room : null);
        var address = hostedShareAddress;
        var local = hostedLanAddress;
        browser.SetHostedListing(
            address,
            listed && address is not null ? () => network ?? primarySharingSession ?? throw new InvalidOperationException("Primary is not connected.") : null,
            local is not null && !local.Equals(address, StringComparison.OrdinalIgnoreCase)
                ? () => network ?? primarySharingSession ?? throw new InvalidOperationException("Primary is not connected.")
                : !listed && address is not null ? () => network ?? primarySharingSession ?? throw new InvalidOperationException("Primary is not connected.") : null,
            room?.LocalJoinAddress);
        // Listings are published for the public and LAN addresses only when the room is listed and
        // the address exists. Otherwise null is passed.
        localRooms.Publish(room is not null && listed && address is not null ? room.Listing(RoomAddress.Endpoint(address).Address) : null,
            room is not null && listed && local is not null ? room.Listing(RoomAddress.Endpoint(local).Address) : null, room?.LocalJoinAddress);
    }

    private static string? GetLanRoomAddress(HostedRoom room, WpnPrimaryConnection connection)
    {
        var local = connection.LocalAddress;
        return local is not null
            && local.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && !local.Equals(System.Net.IPAddress.Any)
            && !local.Equals(connection.ObservedAddress)
                ? room.AddressFor(local)
                : null;
    }

    /// <summary>
    /// The room name is taken from the page's Tag. A page whose Tag is not a string is left open.
    /// </summary>
    private void CloseHostedRoom()
    {
        if (hostedPage is not null
            && hostedPage.Tag is string roomName)
        {
            CloseRoom(roomName, hostedPage);
        }
    }

    /// <summary>
    /// Returns the current secondary session, or starts one. Concurrent callers share a single
    /// EstablishNetworkAsync task, and a completed or failed task is replaced by a new attempt. The
    /// token cancels only this caller's wait, not the shared attempt.
    /// </summary>
    private async Task<WpnSession> GetNetworkAsync(CancellationToken token = default)
    {
        var session = network;
        if (session is not null)
        {
            return session;
        }

        if (primaryMode.Checked)
        {
            throw new InvalidOperationException("Connect as Primary from Network to refresh the channel list.");
        }

        if (connectionTask is null || connectionTask.IsCompleted)
        {
            connectionTask = EstablishNetworkAsync();
        }

        return await connectionTask.WaitAsync(token);
    }
    private async Task<WpnSession> EstablishNetworkAsync()
    {
        // connectionAttempt exposes this token source so that DisconnectNetwork can cancel it. The
        // finally block clears the field before the using statement disposes the source.
        using var attempt = new CancellationTokenSource();
        connectionAttempt = attempt;
        ShowNetworkState(
            "Finding network connections",
            "Please wait before searching or downloading.",
            ConnectionLampState.Connecting);

        PeerCacheSettings? cache = null;
        try
        {
            cache = PeerCacheSettings.Load();
            var connectStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // The incoming upload port is 0 unless both TCP and secondary uploads are enabled.
            var session = await WpnSession.ConnectAsync(
                cache.Host,
                cache.SecondaryTcpPort,
                LegacyRoomText.Encode(nickname.Text.Trim()),
                SelectedSpeed,
                diagnostics.Write,
                attempt.Token,
                diagnostics.Write,
                preferences.TcpEnabled && preferences.AllowSecondaryUploads ? (ushort)IncomingPortSettings.Load().Tcp : (ushort)0,
                ShowUploadStatus,
                UploadSlotLimit,
                preferences.AllowSecondaryUploads);
            diagnostics.Write($"Secondary peer ready in {System.Diagnostics.Stopwatch.GetElapsedTime(connectStarted).TotalMilliseconds:F0} ms.");

            // A connection that completes after a cancel or during closing is disposed. The
            // OperationCanceledException is then caught below and rethrown without a retry,
            // because the attempt is marked cancelled.
            if (closing || attempt.IsCancellationRequested)
            {
                session.Dispose();
                throw new OperationCanceledException(attempt.Token);
            }

            // network is assigned before the handlers and the monitor start, so their network ==
            // session checks hold from the first event.
            network = session;
            _ = UpdateUpnpMappings();
            session.SetIgnoredUsers(ignoredUsers);
            ApplyTransferLimits(session);

            privateMessages.SetSession(session);
            session.PrivateMessage += message =>
            {
                if (closing || network != session)
                {
                    return;
                }

                ReceivePrivateMessage(message);
            };
            session.DeliveryNotice += (target, result) =>
            {
                if (!closing && network == session)
                {
                    privateMessages.Delivery(target, result);
                }
            };
            // Runs when the session reports a changed name or identity. Updates the displayed
            // nickname, saves it, and reapplies the identity to rooms.
            session.IdentityChanged += async (screenName, identity) =>
            {
                if (closing || network != session)
                {
                    return;
                }

                privateMessages.SetSession(session);
                nickname.Text = LegacyRoomText.Display(screenName);
                ShowReady();
                RememberScreenName(nickname.Text);
                await ApplyRoomIdentityAsync(screenName, identity);
            };

            // A successful connection resets the backoff, so the next failure waits 5 seconds
            // again.
            networkRetry.Stop();
            retryDelaySeconds = 0;
            ShowReady();
            RefreshHotlists();
            _ = MonitorNetworkAsync(session);
            JoinStartupRoomsAsync();
            PumpDownloadsAsync();
            sharedLibrary.QueuePublication();
            if (network == session)
            {
                _ = ApplyRoomIdentityAsync(LegacyRoomText.Encode(nickname.Text.Trim()), session.Identity);
            }
            return session;
        }
        catch (Exception error) when (IsConnectionError(error))
        {
            // Only transport-type failures (I/O, socket, timeout, cancellation from outside this
            // attempt) schedule a retry. Errors such as ArgumentException or InvalidDataException
            // show Offline instead. A cancelled attempt changes neither state.
            var retryable = !attempt.IsCancellationRequested
                && !closing
                && error is IOException or System.Net.Sockets.SocketException or TimeoutException or OperationCanceledException;
            if (retryable)
            {
                diagnostics.Write("Secondary connection failed: " + error.Message);
                ScheduleNetworkRetry(CacheErrorMessage(error, cache));
            }
            else if (!attempt.IsCancellationRequested)
            {
                ShowNetworkState(
                    "Offline",
                    error is OperationCanceledException ? "The connection attempt ended." : error.Message,
                    ConnectionLampState.Offline);
            }

            // The error is rethrown so every caller awaiting the shared task sees the failure.
            throw;
        }
        finally
        {
            // UpdateNetworkControls reads connectionAttempt, so the field must be cleared first.
            connectionAttempt = null;
            UpdateNetworkControls();
        }
    }

    /// <summary>
    /// Waits for the secondary session to end. Only a session that is still current clears network,
    /// resets contacts and mappings, and schedules a retry. The session is disposed in every case.
    /// </summary>
    private async Task MonitorNetworkAsync(WpnSession session)
    {
        string reason = "The primary connection ended.";
        try
        {
            await session.ListenAsync();
        }
        catch (Exception error) when (IsConnectionError(error))
        {
            reason = error.Message;
        }
        finally
        {
            if (network == session)
            {
                network = null;
                if (!closing)
                {
                    sharedLibrary.RefreshPublicationIndicators();
                }
                _ = UpdateUpnpMappings();
                ResetRecentContacts();
                if (!closing)
                {
                    privateMessages.SetSession(null);
                }

                if (!closing)
                {
                    ScheduleNetworkRetry(reason);
                }
            }

            session.Dispose();
        }
    }

    /// <summary>
    /// Backoff goes 5, 10, 20, 40, 60, 60 seconds. The timer interval is set in milliseconds, so 5
    /// seconds becomes 5000.
    /// </summary>
    private void ScheduleNetworkRetry(string reason)
    {
        retryDelaySeconds = retryDelaySeconds == 0 ? 5 : Math.Min(retryDelaySeconds * 2, 60);
        networkRetry.Interval = retryDelaySeconds * 1000;
        networkRetry.Start();
        diagnostics.Write($"Retry scheduled in {retryDelaySeconds} seconds.");
        var noticeDetail = hostedRoom is null ? string.Empty : " Your hosted room is still open.";
        ShowNetworkState(
            "Reconnecting",
            $"{reason} Retrying in {retryDelaySeconds} seconds.{noticeDetail}",
            ConnectionLampState.Connecting);
    }

    /// <summary>
    /// Stops the retry timer and any running attempt. It copies each connection to a local and
    /// nulls the field before disposing it, so the monitors see the connection as no longer current
    /// and do not schedule retries.
    /// </summary>
    private void DisconnectNetwork()
    {
        networkRetry.Stop();
        retryDelaySeconds = 0;
        connectionAttempt?.Cancel();
        var primaryToClose = primary;
        primary = null;
        primaryIdentity = null;
        StopPrimarySharing();
        CloseHostedRoom();
        primaryToClose?.Dispose();
        upstreamLostPrimary?.Dispose();
        upstreamLostPrimary = null;
        var sessionToClose = network;
        network = null;
        ResetRecentContacts();
        // connectionTask is kept while an attempt is still running. Otherwise it is cleared, so
        // the next GetNetworkAsync starts fresh.
        if (connectionAttempt is null)
        {
            connectionTask = null;
        }
        sessionToClose?.Dispose();
        _ = UpdateUpnpMappings();
        if (!closing)
        {
            sharedLibrary.QueuePublication();
            privateMessages.SetSession(null);
            UpdateQueuedRows();
        }
        ShowNetworkState(
            "Offline",
            "Click Connect to use the WinMX Peer Network.",
            ConnectionLampState.Offline);
    }

    /// <summary>
    /// Builds the desired port mappings. With a primary that has a local address, these are its TCP
    /// and UDP ports plus the relay port when it is nonzero. Otherwise, the secondary session's
    /// upload port is used if it is positive. When UPnP is disabled or the form is closing, an
    /// empty array is still passed to Apply.
    /// </summary>
    private Task UpdateUpnpMappings()
    {
        var mappings = new List<UpnpPortMappings.Mapping>();
        if (preferences.UpnpEnabled && !closing)
        {
            var primary = this.primary;
            if (primary?.LocalAddress is { } primaryAddress)
            {
                mappings.Add(new UpnpPortMappings.Mapping(primaryAddress, primary.IncomingTcpPort, "TCP"));
                mappings.Add(new UpnpPortMappings.Mapping(primaryAddress, primary.IncomingUdpPort, "UDP"));
                if (primary.PublicRelayPort is not 0)
                {
                    mappings.Add(new UpnpPortMappings.Mapping(primaryAddress, primary.PublicRelayPort, "TCP"));
                }
            }
            else
            {
                var session = network;
                if (session?.LocalAddress is { } uploadAddress && session.IncomingUploadPort > 0)
                {
                    mappings.Add(new UpnpPortMappings.Mapping(uploadAddress, session.IncomingUploadPort, "TCP"));
                }
            }
        }

        return upnp.Apply(mappings.ToArray(), diagnostics.Write);
    }

    /// <summary>
    /// Does nothing while closing. Otherwise it updates the title, lamp, detail text, tooltip,
    /// footer and controls together.
    /// </summary>
    private void ShowNetworkState(string title, string detail, ConnectionLampState state)
    {
        if (closing)
        {
            return;
        }

        networkState.Text = title;
        diagnostics.Write($"Network ({(primaryMode.Checked ? "primary" : "secondary")}): {title}.");
        lamp.SetState(state);
        // The flashing indicator runs only in the Connecting state.
        var connectionActive = state == ConnectionLampState.Connecting;
        networkFlash.Enabled = connectionActive;
        networkStatus.Text = detail;
        UpdateIdentityTooltip();
        // The footer is chosen in order: primary, then secondary session, then connecting, then
        // offline.
        networkFooter.Text = primary is not null
            ? "Online as primary · 1 peer · room hosting"
            : network is not null
                ? "Online  ·  1 upstream primary  ·  0 incoming secondaries"
                : connectionActive ? "Connecting to the WinMX Peer Network…" : "Offline";
        UpdateTransferTitle();
        UpdateNetworkControls();
    }

    private void ShowReady()
    {
        ShowNetworkState(
            "Ready",
            "It is now OK to search and download.",
            ConnectionLampState.Ready);
    }

    /// <summary>
    /// Enables or disables the connection controls from the current state. Connect needs no
    /// session, primary, attempt, pending retry or hosted room. Disconnect stays enabled while
    /// anything is active or a retry is pending. Primary mode needs both TCP and UDP.
    /// </summary>
    private void UpdateNetworkControls()
    {
        if (closing)
        {
            return;
        }

        bool disconnected = network is null && primary is null && connectionAttempt is null;
        bool canConnect = disconnected && !networkRetry.Enabled && hostedRoom is null;
        secondaryMode.Enabled = !changingConnectionMode;
        bool primaryBothTransports = preferences.TcpEnabled && preferences.UdpEnabled;
        primaryMode.Enabled = !changingConnectionMode && primaryBothTransports;
        primaryMode.Text = primaryBothTransports
            ? "Primary connection"
            : "Primary connection (enable TCP and UDP in Settings)";
        connectNetwork.Enabled = canConnect && !changingConnectionMode;
        renameIdentity.Enabled = !renameInProgress
            && connectionAttempt is null
            && !networkRetry.Enabled;
        browser.SetHostingAvailable(
            primary is not null
            && hostedPage is null);
        bool browserConnected = primary is not null || network is not null;
        browser.SetConnected(browserConnected);
        webChatHost.Update(browserConnected);
        disconnectNetwork.Enabled = !disconnected || networkRetry.Enabled;
    }

    /// <summary>
    /// Lists the exception types that the catch filters in this file treat as connection failures.
    /// Any other exception escapes those handlers.
    /// </summary>
    private static bool IsConnectionError(Exception error)
    {
        return error is UnauthorizedAccessException
            or IOException
            or InvalidDataException
            or System.Net.Sockets.SocketException
            or ArgumentException
            or InvalidOperationException
            or OperationCanceledException
            or TimeoutException;
    }

    private void UpdateIdentityTooltip()
    {
        // The secondary session's identity takes precedence. primaryIdentity is used only while a
        // primary exists, and the plain nickname text is the fallback.
        var identity = network?.Identity ?? (primary is null ? null : primaryIdentity);
        var text = identity is null
            ? nickname.Text
            : identity.Name + " · " + identity.Handle;
        networkIdentityTip.SetToolTip(nickname, text);
        nickname.AccessibleDescription = text;
    }

    /// <summary>
    /// Shows a modal dialog for a new screen name. With a secondary session, the rename goes to the
    /// session, and the nickname box is not set here. Otherwise the name is applied locally and to
    /// the primary, and the sharing session is restarted under the new name.
    /// </summary>
    private async Task RenameAsync()
    {
        using var dialog = new InsetDialog
        {
            Text = "Change screen name",
            StartPosition = Forms.FormStartPosition.CenterParent,
            FormBorderStyle = Forms.FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink
        };
        var layout = new Forms.TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = Forms.DockStyle.Fill,
            MinimumSize = new Size(370, 0),
            Padding = new Forms.Padding(12),
            Margin = Forms.Padding.Empty
        };
        var prompt = new Forms.Label
        {
            Text = "Screen name",
            AutoSize = true,
            Margin = new Forms.Padding(0, 0, 0, 6)
        };
        var input = new Forms.TextBox
        {
            Dock = Forms.DockStyle.Top,
            Text = nickname.Text,
            MaxLength = 80,
            AccessibleName = "New screen name",
            Margin = Forms.Padding.Empty
        };
        var validation = new Forms.Label
        {
            AutoSize = true,
            MaximumSize = new Size(350, 0),
            ForeColor = SystemColors.ControlText,
            Margin = new Forms.Padding(0, 6, 0, 0),
            Visible = false,
            AccessibleName = "Screen name validation"
        };
        var buttons = new Forms.FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = Forms.AnchorStyles.Right,
            WrapContents = false,
            FlowDirection = Forms.FlowDirection.RightToLeft,
            Margin = new Forms.Padding(0, 14, 0, 0)
        };
        var cancel = new Forms.Button
        {
            Text = "Cancel",
            DialogResult = Forms.DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(84, 30),
            Margin = Forms.Padding.Empty
        };
        var save = new Forms.Button
        {
            Text = "Save",
            AutoSize = true,
            MinimumSize = new Size(84, 30),
            Margin = new Forms.Padding(0, 0, 8, 0)
        };
        buttons.Controls.AddRange([cancel, save]);
        layout.Controls.Add(prompt, 0, 0);
        layout.Controls.Add(input, 0, 1);
        layout.Controls.Add(validation, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        dialog.Controls.Add(layout);
        // Save has no DialogResult of its own, so invalid input keeps the dialog open with a
        // message. Only valid input closes it with OK.
        save.Click += (_, _) =>
        {
            if (!ScreenNameSettings.IsValid(input.Text.Trim()))
            {
                validation.Text = "Enter a screen name using WinMX-compatible characters.";
                validation.Show();
                input.Focus();
                return;
            }
            dialog.DialogResult = Forms.DialogResult.OK;
        };
        // Editing the text hides a previous validation message.
        input.TextChanged += (_, _) => validation.Hide();
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.ActiveControl = input;
        input.SelectAll();
        FileListTheme.ApplyControls(dialog);
        dialog.BackColor = SystemColors.Control;
        if (dialog.ShowDialog(this) != Forms.DialogResult.OK)
        {
            return;
        }

        // A trimmed name equal to the current nickname changes nothing.
        var value = input.Text.Trim();
        if (value == nickname.Text)
        {
            return;
        }

        var currentSession = network;
        if (currentSession is not null)
        {
            renameInProgress = true;
            UpdateNetworkControls();
            try
            {
                await currentSession.RenameAsync(LegacyRoomText.Encode(value), SelectedSpeed);
            }
            catch (Exception error) when (IsConnectionError(error))
            {
                if (!closing && network == currentSession)
                {
                    // A timeout means the rename got no confirmation. Other errors show their own
                    // message. Both are shown only while the session is still current.
                    networkStatus.Text = error is TimeoutException
                        ? "The primary has not confirmed the new name."
                        : error.Message;
                }
            }
            finally
            {
                renameInProgress = false;
                UpdateNetworkControls();
            }
            return;
        }

        renameInProgress = true;
        UpdateNetworkControls();
        try
        {
            var wireName = LegacyRoomText.Encode(value);
            var handle = ChatUsername.ForLogin(wireName, null);
            var identity = new WpnRecipient(handle, 0, 0);
            var connection = primary;
            if (connection is not null && primaryIdentity is { } primaryIdentityValue)
            {
                // Keeps the primary identity's other fields and replaces only Name.
                identity = primaryIdentityValue with { Name = ChatUsername.ForLogin(wireName, primaryIdentityValue.Name) };
                connection.UpdateLocalIdentity(identity);
                primaryIdentity = identity;
                ConfigurePrimaryMessaging(connection, identity);
            }
            // The nickname is set before StartPrimarySharingAsync, because that method encodes
            // nickname.Text as the sharing session's name.
            nickname.Text = value;
            RememberScreenName(value);
            var activePrimary = primary;
            if (activePrimary is not null)
            {
                UpdateIdentityTooltip();
                StopPrimarySharing();
                var roomIdentity = ApplyRoomIdentityAsync(LegacyRoomText.Encode(value), identity);
                // With no published files, no sharing session is started and a null result stands
                // in for it.
                var sharingTask = activePrimary.PublishedFileCount == 0
                    ? Task.FromResult<WpnSession?>(null)
                    : StartPrimarySharingAsync(activePrimary);
                await Task.WhenAll(roomIdentity, sharingTask);
                // Follow-up runs only if the form is open and neither the primary nor the identity
                // changed during the awaits.
                if (!closing && primary == activePrimary && primaryIdentity == identity)
                {
                    // A restored sharing session whose identity differs from the new one triggers
                    // a file-count refresh.
                    if (primarySharingSession is { } sharingSession && sharingSession.Identity != identity)
                    {
                        await RefreshPrimaryFileCountAsync(activePrimary, identity);
                    }
                    else if (primarySharingSession is null
                        && activePrimary.PublishedFileCount > 0)
                    {
                        networkStatus.Text =
                            "Name changed. The sharing connection could not be restored.";
                    }
                }
            }
            else
            {
                await ApplyRoomIdentityAsync(LegacyRoomText.Encode(value), identity);
            }
        }
        finally
        {
            renameInProgress = false;
            UpdateNetworkControls();
        }
    }

    /// <summary>
    /// A failed save leaves the name in use for this run only and tells the user so.
    /// </summary>
    private void RememberScreenName(string screenName)
    {
        if (!ScreenNameSettings.Save(screenName))
        {
            networkStatus.Text =
                "The new screen name is in use, but it could not be saved for restart.";
        }
    }
}
