/*
 * Runs one queued download across its sources, keeps the tray icon and the close-to-tray
 * behaviour, and connects the form's smaller UI events to the main form's helpers.
 * RunDownloadAsync may first open a transfer connection through Primary and look for fresh
 * sources. It may then try a paired direct download for larger files, and otherwise tries each
 * source in turn. Depending on why it stopped, it requeues the download or shows a final row
 * status. OnFormClosing, ExitFromTray and CloseRoom share the closing flag and the hosted-room
 * fields, and closing is set before teardown so later handlers skip UI work.
 */
using System.Diagnostics;
using System.Drawing;
using System.Media;
using System.Windows.Forms;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns nothing; the outcome shows up only as row and source statuses, stored download
    /// records, or a requeued entry. Every failure is caught here or rethrown to the outer
    /// handlers, which decide between requeueing and a final status.
    /// </summary>
    private async Task RunDownloadAsync(QueuedDownload next, WpnSession? session, WpnPrimaryConnection? primaryConnection, CancellationTokenSource stop)
    {
        var (id, destination, sources, _, browseStatus) = next;
        var candidates = sources.ToList();
        // The first source supplies the starting file, so the queued entry needs at least one
        // source; an empty list throws here, outside the try.
        var file = candidates[0];
        var bytes = WpnSession.GetPartialDownloadBytes(file, destination);
        var discoveryAttempted = false;
        // Start of this run, used by the queue-position estimate below.
        var downloadStarted = Stopwatch.GetTimestamp();
        // Set only when this run opens its own transfer connection through Primary; the finally
        // block disposes it and awaits its listener.
        WpnSession? localTransfer = null;
        Task? localListener = null;
        // The row and source helpers of DownloadProgress, given this run's current file, bytes and
        // sources. Retry goes back through the queue under the same id.
        var downloadProgress = new DownloadProgress { main = this, stop = stop, candidates = candidates, destination = destination, id = id, browseStatus = browseStatus, downloadStarted = downloadStarted };
        downloadProgress.retry = downloadProgress.Retry;
        // candidates, file and bytes are reassigned during the run, and candidates may even become
        // a new list, so each helper copies the current values into downloadProgress before
        // calling it.
        void showStatus(string status, bool active, bool complete = false)
        {
            (downloadProgress.candidates, downloadProgress.file, downloadProgress.bytes) = (candidates, file, bytes);
            downloadProgress.ShowStatus(status, active, complete);
        }
        void finishDownload()
        {
            (downloadProgress.candidates, downloadProgress.file) = (candidates, file);
            downloadProgress.Complete();
        }
        void markDownload(WpnLookup source, string status, bool active = false, Action? cancel = null)
        {
            downloadProgress.candidates = candidates;
            downloadProgress.ShowSource(source, status, active, cancel);
        }
        // The remaining time or queue estimate of the file being fetched replaces its row status.
        void replaceFileResult(string remotePath, string text)
        {
            // Only the file currently being fetched may update the row, so late reports from an
            // abandoned source are ignored.
            if (remotePath == file.Text) showStatus(text, true);
        }
        try
        {
            // Records the download with its queued time, retry time and unanswered-attempt count
            // cleared, before any network work starts.
            RememberDownload(id, destination, candidates, null, null, 0);
            // Without a session, a live Primary connection can still carry the transfer if the
            // file can't be finished from disk. A local secondary is opened, given the ignored
            // users and transfer limits, starts listening, and serves as the session for this run.
            if (session is null && primaryConnection is not null && !CanFinishOffline(next))
            {
                showStatus("Opening a transfer connection through Primary…", true, false);
                localTransfer = await primaryConnection.OpenLocalSecondaryAsync(SelectedSpeed, stop.Token);
                localTransfer.SetIgnoredUsers(ignoredUsers);
                ApplyTransferLimits(localTransfer);
                localListener = localTransfer.ListenAsync();
                session = localTransfer;
            }
            // With no session at all, the only possible outcome is finishing from the saved data;
            // otherwise the row stays inactive and waits for Retry.
            if (session is null)
            {
                showStatus("Checking saved file…", true, false);
                if (await WpnSession.TryFinishSavedDownloadAsync(file, destination, stop.Token)) { finishDownload(); return; }
                showStatus("Incomplete · select Retry", false, false);
                return;
            }
            // Set by the retry-limit requeue below. DistinctBy keeps the first entry for each
            // (Recipient, Text), and the fresh sources are placed first, so they replace matching
            // older entries.
            if (next.FindSourcesFirst)
            {
                showStatus("Finding sources…", true, false);
                var freshSources = await session.FindAlternateDownloadSourcesAsync(file, [], stop.Token);
                if (freshSources.Count != 0)
                {
                    candidates = freshSources.Concat(candidates).DistinctBy(source => (source.Recipient, source.Text)).ToList();
                    RememberDownload(id, destination, candidates, null, null, 0);
                }
            }
            showStatus("Requesting file…", true, false);
            foreach (var source in candidates) markDownload(source, "Available");
            // The paired attempt runs only when the auto-enter queue limit is negative, there is
            // no Primary connection, at least two sources exist, nothing is saved yet, and the
            // file is at least 524288 bytes (512 × 1024).
            if (preferences.AutoEnterQueueLimit < 0 && primaryConnection is null && candidates.Count >= 2 && file.Number >= 524288 && bytes == 0)
            {
                var pairing = new PairedProgress { pairing = true, download = downloadProgress };
                var progress = new Progress<uint>(pairing.OnProgress);
                try
                {
                    // A null result falls through to the one-by-one loop. Bytes are read again
                    // first because the paired attempt may have written partial data.
                    var pairResult = await session.TryDownloadDirectPairAsync(candidates, destination, stop.Token, progress, true);
                    if (pairResult is { } paired)
                    {
                        markDownload(paired.First, "Complete");
                        if (paired.Second is not null) markDownload(paired.Second, "Complete");
                        finishDownload();
                        return;
                    }
                }
                finally { pairing.pairing = false; }
                bytes = WpnSession.GetPartialDownloadBytes(file, destination);
                showStatus("Requesting file…", true, false);
            }
            // Sources whose failure counts as a rejection are passed to later source discovery,
            // which excludes them.
            var refusedSources = new List<WpnLookup>();
            // Count is read on every pass, so sources appended during discovery are tried by this
            // same loop.
            for (var index = 0; index < candidates.Count; index++)
            {
                stop.Token.ThrowIfCancellationRequested();
                file = candidates[index];
                bytes = WpnSession.GetPartialDownloadBytes(file, destination);
                showStatus("Requesting file…", true, false);
                // Linked to the run's token, so the row's cancel action stops only this source,
                // while cancelling the run stops them all.
                using var sourceStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                var candidate = file;
                markDownload(candidate, "Requesting…", true, sourceStop.Cancel);
                var running = new SourceProgress { running = true, sourceStop = sourceStop, candidate = candidate, download = downloadProgress };
                var progress = new Progress<uint>(running.OnProgress);
                // Shown as minutes and seconds with uncapped minutes: 125.2 s rounds up to 126 and
                // gives "2:06 remaining", and 3700 s gives "61:40".
                var timed = new Progress<TimeSpan>(remaining =>
                {
                    // Reports posted after this source has ended are dropped once the finally
                    // block clears running.
                    if (!running.running) return;
                    var remainingSeconds = (int)Math.Ceiling(remaining.TotalSeconds);
                    replaceFileResult(candidate.Text, $"{remainingSeconds / 60}:{remainingSeconds % 60:00} remaining");
                });
                var queue = new Progress<ushort>(queuePosition =>
                {
                    if (!running.running) return;
                    var remainingBytes = Math.Max(0L, (long)candidate.Number - (long)bytes);
                    // Estimate is queue position × seconds elapsed since the run began ÷ MiB left.
                    // For example, position 3, 20 s elapsed and 10 MiB left gives 3 × 20 / 10 = 6
                    // s, shown as "0:00:06". Zero remaining bytes shows "pending…" and avoids a
                    // division by zero.
                    var eta = downloadStarted == 0 || remainingBytes == 0
                        ? "pending…"
                        : TimeSpan.FromSeconds(queuePosition * ((Stopwatch.GetTimestamp() - downloadStarted) / (double)Stopwatch.Frequency) / (remainingBytes / (1024.0 * 1024.0))).ToString(@"h\:mm\:ss");
                    replaceFileResult(candidate.Text, $"{eta} (#{queuePosition})");
                });
                try
                {
                    try
                    {
                        // A negative preference passes no limit at all.
                        int? autoEnterQueueLimit = preferences.AutoEnterQueueLimit >= 0 ? preferences.AutoEnterQueueLimit : null;
                        // The seventh argument is 0 while later sources remain, 1 on the last of
                        // several sources, and 3 when there is only one. Discovery is offered only
                        // before this run's first discovery and only when the preference is
                        // non-zero.
                        await session.DownloadAsync(file, destination, sourceStop.Token, progress, timed, index + 1 < candidates.Count ? 0 : candidates.Count > 1 ? 1 : 3, queue, !discoveryAttempted && preferences.AutoFindSourcesMinutes != 0, autoEnterQueueLimit);
                        markDownload(file, "Complete");
                        break;
                    }
                    catch (OperationCanceledException) when (sourceStop.IsCancellationRequested)
                    {
                        markDownload(file, "Cancelled");
                        if (stop.IsCancellationRequested || index == candidates.Count - 1) throw;
                        showStatus("Trying another source…", true, false);
                    }
                    catch (IOException error) when (WpnSession.IsDownloadRetryLimit(error))
                    {
                        markDownload(file, error.Message);
                        if (WpnSession.IsDownloadSourceRejected(error)) refusedSources.Add(file);
                        if (index == candidates.Count - 1)
                        {
                            if (discoveryAttempted || preferences.AutoFindSourcesMinutes == 0) throw;
                            discoveryAttempted = true;
                            showStatus("Finding other sources…", true, false);
                            var additionalSources = await session.FindAlternateDownloadSourcesAsync(candidates[0], refusedSources, stop.Token);
                            if (additionalSources.Count == 0) throw;
                            candidates.AddRange(additionalSources);
                            // Only the stored record is deduplicated; candidates keeps every
                            // appended entry.
                            RememberDownload(id, destination, candidates.DistinctBy(source => (source.Recipient, source.Text)).ToList(), null, null, 0);
                            foreach (var additionalSource in additionalSources) markDownload(additionalSource, "Available");
                        }
                        showStatus("Trying another source…", true, false);
                    }
                    catch (InvalidDataException) when (index + 1 < candidates.Count)
                    {
                        markDownload(file, "Source failed verification");
                        bytes = WpnSession.GetPartialDownloadBytes(file, destination);
                        showStatus("Trying another source…", true, false);
                    }
                    catch (Exception error) when (IsConnectionError(error))
                    {
                        markDownload(file, "Stopped");
                        throw;
                    }
                }
                finally { running.running = false; }
            }
            // Reached only after a source completes, because every failure on the last candidate
            // either rethrows or appends more sources.
            finishDownload();
        }
        catch (Exception error) when (!stop.IsCancellationRequested && !closing && IsConnectionError(error) && ((primaryConnection is not null && primaryConnection.IsClosed) || (primaryConnection is null && session is not null && session.IsClosed)))
        {
            var requeued = next with { Sources = candidates };
            downloadQueue.Add(requeued, first: false);
            RememberDownload(id, destination, candidates, next.QueuedAt, next.RetryAt, next.UnansweredAttempts);
            UpdateQueuedRows();
        }
        catch (IOException error) when (!stop.IsCancellationRequested && !closing && preferences.AutoFindSourcesMinutes != 0 && WpnSession.IsDownloadRetryLimit(error) && !WpnSession.IsDownloadSourceRejected(error))
        {
            // Back-off for unanswered retry limits. attempt is capped at 4. A positive preference
            // gives a delay of 1 to 120 minutes. Otherwise attempts 1 to 4 wait 5, 10, 20 and then
            // 30 minutes, since 40 is capped at 30. The entry goes to the front and finds sources
            // first.
            var attempt = Math.Min(next.UnansweredAttempts + 1, 4);
            var delay = preferences.AutoFindSourcesMinutes > 0
                ? Math.Clamp(preferences.AutoFindSourcesMinutes, 1, 120)
                : Math.Min(30, 5 * (1 << (attempt - 1)));
            var nextRetry = DateTimeOffset.UtcNow.AddMinutes(delay);
            var requeued = next with { Sources = candidates, RetryAt = nextRetry, UnansweredAttempts = attempt, FindSourcesFirst = true };
            downloadQueue.Add(requeued, first: true);
            RememberDownload(id, destination, candidates, next.QueuedAt, nextRetry, attempt);
            UpdateQueuedRows();
        }
        catch (OperationCanceledException)
        {
            bytes = WpnSession.GetPartialDownloadBytes(file, destination);
            // When the run's own token wasn't cancelled, the cancellation came from below and is
            // shown as a lost connection.
            showStatus(stop.IsCancellationRequested ? "Cancelled" : "Transfer connection lost", false, false);
        }
        catch (Exception error) when (IsConnectionError(error))
        {
            bytes = WpnSession.GetPartialDownloadBytes(file, destination);
            showStatus(error.Message, false, false);
        }
        finally
        {
            // The listener is awaited after disposal so its ending is observed, with connection
            // and disposal errors ignored.
            localTransfer?.Dispose();
            if (localListener is not null)
            {
                try { await localListener; }
                catch (Exception error) when (IsConnectionError(error) || error is ObjectDisposedException) { }
            }
        }
    }
    /// <summary>
    /// When the page is the hosted room, every hosted-room field is reset and the room is unlisted
    /// from Primary and local publishing. The browser listing is cleared only while the app is
    /// still open.
    /// </summary>
    private void CloseRoom(string room, MainPage page)
    {
        if (hostedPage == page)
        {
            hostedPage = null;
            hostedRoom?.Dispose();
            hostedRoom = null;
            hostedListing = null;
            hostedShareAddress = null;
            hostedLanAddress = null;
            hostedJoinRequested = false;
            primary?.SetListedRoom(null);
            primary?.SetHostedRoom(null);
            localRooms.Publish(null, null);
            if (!closing) browser.SetHostedListing(null, null, null, null);
        }
        roomTabs.Remove(room);
        // Channels is selected before removal; if the selection still ends up empty, it is
        // restored and the event is logged.
        if (!closing && tabs.SelectedPage == page) tabs.SelectedPage = channels;
        tabs.Controls.Remove(page);
        if (!closing && tabs.SelectedPage is null)
        {
            diagnostics.Write("Room closed without an active page. Restoring List Channels.");
            tabs.SelectedPage = channels;
        }
        page.Dispose();
        UpdateNetworkControls();
    }
    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(8, 7, 3, 3)
    };

    /// <summary>
    /// Returns true without asking when nothing is hosted or transferring. The prompt's default
    /// button is No. Uploads are counted from the network session first, then Primary, then the
    /// transfer list.
    /// </summary>
    private bool ConfirmStoppingActivity(string title, string action)
    {
        var details = new List<string>();
        if (hostedRoom is not null) details.Add("Your hosted channel will close and everyone in it will be disconnected.");
        var downloads = transfers.Activity(false).Count;
        var uploads = (network?.ActiveUploadCount ?? primary?.ActiveUploadCount ?? transfers.Activity(true).Count);
        if (downloads > 0) details.Add(downloads == 1 ? "An active download will stop." : $"{downloads} active downloads will stop.");
        if (uploads > 0) details.Add(uploads == 1 ? "An active upload will stop." : $"{uploads} active uploads will stop.");
        if (details.Count == 0) return true;
        var message = string.Join(Environment.NewLine, details) + Environment.NewLine + Environment.NewLine + action + " anyway?";
        return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }
    /// <summary>
    /// The menu's Opening handler refreshes the item states on each open. Exit When Transfers Stop
    /// is disabled while a room is hosted. The icon appears only once the form is shown and is
    /// disposed along with the form.
    /// </summary>
    private void ConfigureTrayIcon()
    {
        var menu = new ContextMenuStrip();
        var show = menu.Items.Add("Show", null, (_, _) => RestoreFromTray());
        var hide = menu.Items.Add("Hide", null, (_, _) => HideToTray());
        menu.Items.Add(new ToolStripSeparator());
        var exitAfterTransfers = new ToolStripMenuItem("Exit When Transfers Stop") { CheckOnClick = true };
        exitAfterTransfers.CheckedChanged += (_, _) => exitWhenTransfersStop = exitAfterTransfers.Checked;
        menu.Items.Add(exitAfterTransfers);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitFromTray());
        menu.Opening += (_, _) =>
        {
            show.Enabled = !Visible || WindowState == FormWindowState.Minimized;
            hide.Enabled = Visible;
            exitAfterTransfers.Enabled = hostedRoom is null;
            exitAfterTransfers.Checked = exitWhenTransfersStop;
        };
        var tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "ElleTix",
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => RestoreFromTray();
        Shown += (_, _) => tray.Visible = true;
        Disposed += (_, _) =>
        {
            tray.Dispose();
            menu.Dispose();
        };
    }

    /// <summary>
    /// The private-message window is hidden together with the main window.
    /// </summary>
    private void HideToTray()
    {
        privateWindow.Hide();
        Hide();
    }

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The window is restored first so any confirmation prompt opens over a visible form.
    /// exitFromTray is set only while Close runs, so OnFormClosing treats this close as a real
    /// exit.
    /// </summary>
    private void ExitFromTray()
    {
        RestoreFromTray();
        exitFromTray = true;
        try
        {
            Close();
        }
        finally { exitFromTray = false; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Respects a cancellation already set by base handlers.
        if (e.Cancel) return;
        // A user close that didn't come from the tray menu only hides the window.
        if (e.CloseReason == CloseReason.UserClosing && !exitFromTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        if (e.CloseReason == CloseReason.UserClosing && !ConfirmStoppingActivity("Exit ElleTix?", "Exit"))
        {
            e.Cancel = true;
            return;
        }
        // Set before teardown, so CloseRoom, the private window and the network retry handlers
        // skip UI updates from here on.
        closing = true;
        webChatHost.Dispose();
        // Copied to arrays because cancelling and closing rooms can change these collections
        // during the loops.
        foreach (var active in activeDownloads.Values.ToArray()) active.Stop.Cancel();
        foreach (var (room, page) in roomTabs.Where(entry => !tabs.Controls.Contains(entry.Value)).ToArray()) CloseRoom(room, page);
        networkFlash.Dispose();
        DisconnectNetwork();
        // Blocks shutdown for at most two seconds waiting for the UPnP mapping update, and logs it
        // if it doesn't finish.
        if (!UpdateUpnpMappings().Wait(TimeSpan.FromSeconds(2))) diagnostics.Write("UPnP cleanup did not complete before shutdown.");
        networkRetry.Dispose();
        // Claims owned by a running download are left for that run; only the unowned ones are
        // released here.
        foreach (var id in downloadClaims.Keys.Where(id => !activeDownloads.ContainsKey(id)).ToArray()) ReleaseDownload(id);
    }
    private WpnSession? currentSession() => network;
    private bool hasPrimaryConnection()
    {
        // Read once so the null check and IsClosed refer to the same instance.
        var current = primary;
        return current is not null && !current.IsClosed;
    }
    private string[] primarySharedFiles() => primarySharingSession?.GetPublishedLocalFiles() ?? [];
    private void openTransfers()
    {
        ShowSettings(false, true);
    }

    private async void openRoom(string room)
    {
        browser.ShowJoinStatus("Opening " + room + "…");
        await OpenRoomAsync(room);
    }
    private async void hostRoom(string name)
    {
        await HostRoomAsync(name);
    }
    private void returnToHome()
    {
        tabs.SelectedPage = home;
    }

    private void openMessage(WpnRecipient user)
    {
        OpenMessage(user, false);
    }

    private async void viewMemberFolder(WpnRecipient user, bool browse)
    {
        await ShowLookupAsync(user, browse, privateWindow);
    }

    /// <summary>
    /// Each tick flips the icon state, making unread-message indicators blink.
    /// </summary>
    private void messageReadIndicatorTimer_Tick(object? sender, EventArgs e)
    {
        showMessageIcon = !showMessageIcon;
        UpdateMessageIndicators();
    }

    private void messageWindowActiveChanged(object? sender, EventArgs e)
    {
        messageWindowButton.Visible = privateWindow.Visible;
    }

    private void privateMessages_MouseDown(object? sender, EventArgs e)
    {
        MarkSelectedMessageRead();
    }

    private void privateMessages_SelectedNameChanged()
    {
        if (privateMessages.SelectedRecipient is { } recipient) SetPrivateWindowCaption(recipient);
        MarkSelectedMessageRead();
    }

    private void privateWindowButton_Click(object? sender, EventArgs e)
    {
        privateWindow.Activate();
    }

    /// <summary>
    /// A user close only hides the private window; it really closes only during app shutdown or
    /// other close reasons.
    /// </summary>
    private void privateWindow_FormClosing(object? sender, FormClosingEventArgs args)
    {
        if (args.CloseReason != CloseReason.UserClosing || closing) return;
        args.Cancel = true;
        privateWindow.Hide();
    }

    private void privateWindow_FormClosed(object? sender, EventArgs e)
    {
        privateWindow.Dispose();
        privateMessageFlash.Dispose();
        unreadEnvelope.Dispose();
    }

    private async void tabs_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (tabs.SelectedPage == channels) await StartChannelsAsync();
    }

    private void rememberMember(WpnRecipient recipient)
    {
        RememberContact(recipient);
    }

    private void transfersPage_Exited(object sender, EventArgs e)
    {
        ShowHotlist();
    }

    private void homePage_TransferActivity(object sender, EventArgs e)
    {
        tabs.SelectedPage = transfersPage;
    }
    private Task viewMemberFilesAsync(WpnRecipient peer, bool browse)
    {
        return ShowLookupAsync(peer, browse);
    }
    private void addMemberToContacts(WpnRecipient recipient)
    {
        AddToHotlist(recipient.Name, recipient);
    }

    private void transfersPage_BrowseRequested(Guid id)
    {
        MoveDownloadToFront(id, false);
    }

    private void transfersPage_SettingsRequested()
    {
        ShowSettings(true, false);
    }

    private void transfersPage_BandwidthRequested()
    {
        tabs.SelectedPage = bandwidthPage;
    }

    private async void renameSection_RenameRequested(object? sender, EventArgs e)
    {
        await RenameAsync();
    }

    private void networkIdentity_FormClosed(object? sender, EventArgs e)
    {
        networkIdentityTip.Dispose();
    }

    private void networkWebLink_Click(object? sender, EventArgs e)
    {
        lamp.Flash();
    }

    private void diagnosticsHeartbeat_Tick(object? sender, EventArgs e)
    {
        string coordination;
        // Primary counts are added only while a Primary connection is open.
        if (primary is { IsClosed: false } current) coordination = $" P={current.PrimaryPeerCount}, S={current.IncomingSecondaryCount}, spm={current.SearchesPerMinute} (local and attached Secondary searches).";
        else coordination = "";
        diagnostics.Write($"Heartbeat. Network state: {networkState.Text}. Hosted room open: {hostedRoom is not null}.{coordination}");
    }

    private async void networkRetry_Tick(object? sender, EventArgs e)
    {
        // Stopped first so each scheduled retry runs once. In Primary mode it reconnects through
        // Primary. Otherwise connection errors show their message, unless the app is closing, a
        // new retry has been scheduled, or the error was a cancellation.
        networkRetry.Stop();
        if (primaryMode.Checked)
        {
            await ConnectPrimaryAsync();
            return;
        }
        try
        {
            await GetNetworkAsync();
        }
        catch (Exception error) when (IsConnectionError(error))
        {
            if (!closing && !networkRetry.Enabled && error is not OperationCanceledException) networkStatus.Text = error.Message;
        }
    }

    private async void networkState_Click(object? sender, EventArgs e)
    {
        // A manual click cancels any pending automatic retry before connecting straight away.
        networkRetry.Stop();
        if (closing) return;
        if (primaryMode.Checked) { await ConnectPrimaryAsync(); return; }
        try { await GetNetworkAsync(); }
        catch (Exception error) when (IsConnectionError(error)) { if (!closing && !networkRetry.Enabled && error is not OperationCanceledException) networkStatus.Text = error.Message; }
    }

    private void networkState_LinkClicked(object? sender, EventArgs e)
    {
        // Disconnects only after the user confirms stopping any hosting and transfers, and counts
        // it as a manual disconnect.
        if (!ConfirmStoppingActivity("Disconnect from the network?", "Disconnect")) return;
        manualDisconnects++;
        DisconnectNetwork();
    }

}
