/*
 * Handles the download side of the main window: choosing where to save a file, resuming saved
 * partial downloads, queueing, starting and tearing down transfers, and opening separate search
 * windows. New downloads come in through ChooseDownloadAsync, ResumeSearchDownloadAsync or
 * FindDownloadSourcesNow, which all end in EnqueueDownload. EnqueueDownload claims the id through
 * downloadHistory, adds the item to downloadQueue, saves it, refreshes the transfer rows and calls
 * PumpDownloadsAsync. The pump moves queued items into activeDownloads and runs each one through
 * RunActiveDownloadAsync. When a run ends, its finally block applies any pending delete or remove,
 * releases the claim and pumps again. The methods share activeDownloads, downloadQueue,
 * downloadClaims, the pumpingDownloads guard and the closing flag, and all of it runs without
 * locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinMX.Core;

namespace WinMX.Desktop;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Splits a shared path into its folder, a display folder and a file name. Forward slashes
    /// count as separators. For example, "C:\Shared files\Music/a.mp3" gives ("C:\Shared
    /// files\Music", "Music", "a.mp3"). "a.mp3" gives ("", "Files without a folder", "a.mp3"), and
    /// "\a.mp3" gives an empty folder with the same fallback display text.
    /// </summary>
    internal static (string Folder, string Display, string Name) SplitBrowsePath(string path)
    {
        string normalised = path.Replace('/', '\\');
        int separator = normalised.LastIndexOf('\\');
        if (separator < 0)
            return ("", "Files without a folder", path);
        string folder = normalised[..separator].TrimEnd('\\');
        string shown = folder.StartsWith(@"C:\Shared files\", StringComparison.OrdinalIgnoreCase)
            ? folder[(@"C:\Shared files".Length + 1)..] : folder;
        return (folder, shown.Length == 0 ? "Files without a folder" : shown, normalised[(separator + 1)..]);
    }

    /// <summary>
    /// Each delegate reads network, primary and preferences when it is called, not when the view is
    /// built, so the view always sees the current connection. Dialogs opened from the view are
    /// parented to owner.
    /// </summary>
    SearchView CreateSearchView(Form owner, Action? closeWindow = null) => new(
        () => network,
        () => primary,
        files => ChooseDownloadAsync(files, owner),
        (peer, browse) => ShowLookupAsync(peer, browse, owner),
        AddressMessage,
        peer => { AddToHotlist(peer.Name, peer); },
        ToggleIgnore,
        ignoredUsers.Contains,
        diagnostics.Write,
        ResumeSearchDownloadAsync,
        OpenSearchWindow,
        () => preferences,
        (minutes, limit) =>
        {
            // Stores the two search options as a copy of the current preferences with only those
            // fields changed.
            SaveContactPreferences(preferences with { AutoFindSourcesMinutes = minutes, AutoEnterQueueLimit = limit },
                "Search options");
        },
        closeWindow);

    /// <summary>
    /// Opens a modeless search window with its own view. The view gets window.Close so it can close
    /// its own window.
    /// </summary>
    void OpenSearchWindow(string artist, string name, int category, bool run)
    {
        var window = new InsetDialog
        {
            Text = "ElleTix Search",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(990, 535),
            MinimumSize = new(660, 350)
        };
        var view = CreateSearchView(window, window.Close);
        view.ExpandResults = search.ExpandResults;
        window.Controls.Add(view);
        ButtonAppearance.Apply(window);
        view.ApplyListColours(preferences);
        UiLanguage.Observe(window);
        // The search starts only once the window is shown and is stopped when it closes. Both
        // handlers are async lambdas on events, so their exceptions are not awaited by anyone.
        window.Shown += async (_, _) => await view.BeginSeparateSearch(artist, name, category, run);
        window.FormClosing += async (_, _) => await view.StopSeparateSearch();
        window.Show(this);
    }

    async Task<string> ResumeSearchDownloadAsync(IReadOnlyList<WpnLookup> files, IWin32Window owner)
    {
        // Keeps only saved entries that meet three tests: the final file does not exist yet, the
        // first saved source is the same download as the first search result, and some partial
        // bytes are already on disk.
        IncompleteDownload[] matching = downloadHistory.Load().Where(entry =>
            !File.Exists(entry.Destination) && WpnSession.SameDownload(entry.Sources[0], files[0]) &&
            WpnSession.GetPartialDownloadBytes(entry.Sources[0], entry.Destination) != 0).ToArray();
        if (matching.Length == 0) return "No matching partial download. Use Download to start a new file.";

        using var dialog = new InsetDialog
        {
            Text = "Resume saved download", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(650, 245), MinimumSize = new(420, 200), ShowInTaskbar = false, Padding = new(12)
        };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Matching partial downloads" };
        foreach (var entry in matching)
            list.Items.Add($"{entry.Destination}   ·   {WpnSession.GetPartialDownloadBytes(entry.Sources[0], entry.Destination):N0} bytes saved");
        list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new(0, 6, 0, 0) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var resume = new Button { Text = "Resume", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.AddRange([cancel, resume]);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = resume;
        dialog.CancelButton = cancel;
        FileListTheme.ApplyControls(dialog);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return "Resume cancelled.";

        // The list starts with the first entry selected, so the index points into matching in the
        // same order the entries were added.
        var match = matching[list.SelectedIndex];
        if (activeDownloads.ContainsKey(match.Id) || downloadQueue.Contains(match.Id, match.Destination))
            return "That file is already downloading or queued.";
        // New search results come first, so when a recipient appears in both lists, DistinctBy
        // keeps the fresh lookup rather than the saved one.
        var candidates = files.Concat(match.Sources).DistinctBy(file => file.Recipient).ToArray();
        await EnqueueDownloadAsync(candidates, match.Destination, match.Id);
        // The outcome is read back from the queue and active set because EnqueueDownload can
        // refuse silently or only through a message box.
        return downloadQueue.Contains(match.Id, match.Destination) || activeDownloads.ContainsKey(match.Id)
            ? "Partial download resumed or queued."
            : "The partial download could not be queued.";
    }

    Task ChooseDownloadAsync(IReadOnlyList<WpnLookup> files, IWin32Window owner, Action<string>? browseStatus = null)
    {
        // The extension comes from the source name. For "song.mp3" the picker only accepts names
        // ending in ".mp3", compared without case. A source without an extension only accepts
        // names without one.
        string suggestedName = Path.GetFileName(files[0].Text);
        string extension = Path.GetExtension(suggestedName);
        using var picker = new SaveFileDialog
        {
            Title = "Save downloaded file", FileName = suggestedName,
            InitialDirectory = Directory.Exists(preferences.IncomingFolder) ? preferences.IncomingFolder : "",
            DefaultExt = extension.TrimStart('.'), AddExtension = extension.Length > 0
        };
        picker.FileOk += (_, args) =>
        {
            if (Path.GetExtension(picker.FileName).Equals(extension, StringComparison.OrdinalIgnoreCase)) return;
            // Cancelling FileOk keeps the save dialog open, so the user can correct the name.
            args.Cancel = true;
            MessageBox.Show(owner, extension.Length == 0
                ? "Choose a filename without an extension."
                : $"Keep the {extension} extension from the source file.", "Save downloaded file",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        if (picker.ShowDialog(owner) != DialogResult.OK) return Task.CompletedTask;
        if (preferences.SwitchToTransfers)
        {
            tabs.SelectedPage = transfersPage;
            Activate();
        }
        // If the chosen path belongs to a saved entry for the same download, that entry's id and
        // sources are reused so the existing partial data carries on. Otherwise the download gets
        // a new Guid.
        var resumable = downloadHistory.Load().FirstOrDefault(entry =>
            entry.Destination.Equals(picker.FileName, StringComparison.OrdinalIgnoreCase) &&
            WpnSession.SameDownload(entry.Sources[0], files[0]));
        IReadOnlyList<WpnLookup> destinationSources = resumable is null ? files
            : files.Concat(resumable.Sources).DistinctBy(file => file.Recipient).ToArray();
        return EnqueueDownloadAsync(destinationSources, picker.FileName, resumable?.Id ?? Guid.NewGuid(), browseStatus);
    }

    /// <summary>
    /// May be called off the UI thread, so the update is posted with BeginInvoke. The form can
    /// close between posting and running, which is why closing and IsDisposed are checked again
    /// inside the callback.
    /// </summary>
    void ShowUploadStatus(WpnUploadStatus status)
    {
        if (!IsHandleCreated || IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (closing || IsDisposed) return;
                transfers.ShowTransfer(status.Id, true, status.File, status.User, status.Size, status.Bytes,
                    status.Message, status.Active, status.Complete, status.Cancel, null, false, status.Recipient);
            }));
        }
        catch (InvalidOperationException) when (!IsHandleCreated || IsDisposed) { }
    }

    /// <summary>
    /// Persists the download so it survives a restart, keeping at most the first 256 sources. Disk
    /// and permission failures are logged rather than thrown, so queueing continues without the
    /// saved record.
    /// </summary>
    void RememberDownload(Guid id, string destination, IReadOnlyList<WpnLookup> sources, DateTimeOffset? queuedAt = null,
        DateTimeOffset? retryAt = null, int unansweredAttempts = 0)
    {
        try
        {
            downloadHistory.Save(new(id, destination, sources.Take(256).ToArray(), queuedAt)
            {
                RetryAt = retryAt,
                UnansweredAttempts = unansweredAttempts
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            diagnostics.Write("Could not save incomplete download: " + exception.GetType().Name + ".");
        }
    }

    void ForgetDownload(Guid id)
    {
        try { downloadHistory.Remove(id); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { diagnostics.Write("Could not remove saved download: " + exception.GetType().Name + "."); }
    }

    /// <summary>
    /// Runs the synchronous enqueue and returns an already-completed task.
    /// </summary>
    Task EnqueueDownloadAsync(IReadOnlyList<WpnLookup> files, string destination, Guid id, Action<string>? browseStatus = null)
    {
        EnqueueDownload(files, destination, id, browseStatus);
        return Task.CompletedTask;
    }

    void EnqueueDownload(IReadOnlyList<WpnLookup> files, string destination, Guid id,
        Action<string>? browseStatus = null, bool findSources = false)
    {
        // Checks run in this order: the file must not exist yet, nothing active may share the id
        // or destination, nothing queued may share them, and the cross-window claim must succeed.
        // Only after all of these does the queue change.
        if (File.Exists(destination))
        {
            MessageBox.Show(this, "Choose a destination filename that does not already exist.", "Transfers",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (activeDownloads.ContainsKey(id) || activeDownloads.Values.Any(item =>
            item.Download.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase)))
        { browseStatus?.Invoke("That destination already has an active download."); return; }
        var queued = new QueuedDownload(id, destination, files, DateTimeOffset.UtcNow, browseStatus)
        { FindSourcesFirst = findSources };
        if (downloadQueue.Contains(id, destination))
        { browseStatus?.Invoke("That destination is already queued."); return; }
        if (!ClaimDownload(id))
        {
            MessageBox.Show(this, "That download is reserved by another ElleTix window.", "Transfers",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // If the queue rejects the item, the claim taken just above is released so it is not held
        // by nothing.
        if (!downloadQueue.Add(queued, findSources)) { ReleaseDownload(id); return; }
        // A fresh enqueue is saved with no retry time and zero unanswered attempts.
        RememberDownload(id, destination, files, queued.QueuedAt, null, 0);
        UpdateQueuedRows();
        _ = PumpDownloadsAsync();
    }

    void FindDownloadSourcesNow(Guid id)
    {
        // A queued item is moved forward in place, and an active item is left alone. Only a
        // download known solely from history is enqueued again, with findSources set.
        if (MoveDownloadToFront(id, true) || activeDownloads.ContainsKey(id)) return;
        var saved = downloadHistory.Load().FirstOrDefault(item => item.Id == id);
        if (saved is not null) EnqueueDownload(saved.Sources, saved.Destination, saved.Id, findSources: true);
    }

    bool MoveDownloadToFront(Guid id, bool findSources)
    {
        var queued = downloadQueue.Snapshot().FirstOrDefault(item => item.Id == id);
        // Works by removing the item and adding it back. A false return means it was not in the
        // queue, or it could not be removed.
        if (queued is null || !downloadQueue.Remove(queued)) return false;
        // Clearing RetryAt drops any scheduled retry, so UpdateQueuedRows no longer shows a retry
        // time for it.
        var moved = findSources
            ? queued with { FindSourcesFirst = true, RetryAt = null }
            : queued;
        downloadQueue.Add(moved, true);
        // The saved record is reset to match, with no retry time and no unanswered attempts.
        if (findSources) RememberDownload(id, moved.Destination, moved.Sources, moved.QueuedAt, null, 0);
        UpdateQueuedRows();
        _ = PumpDownloadsAsync();
        return true;
    }

    bool ClaimDownload(Guid id)
    {
        // TryClaim can succeed without returning a claim object. Only real claims are kept, so
        // ReleaseDownload has nothing to dispose for the others.
        if (!downloadHistory.TryClaim(id, out var claim)) return false;
        if (claim is not null) downloadClaims.Add(id, claim);
        return true;
    }

    void ReleaseDownload(Guid id)
    {
        if (downloadClaims.Remove(id, out var claim)) claim.Dispose();
    }

    void UpdateQueuedRows()
    {
        if (closing || IsDisposed) return;
        // The queue counts as online if either the network session or the primary connection is
        // open.
        bool connected = network is { IsClosed: false } || primary is { IsClosed: false };
        int position = 0;
        foreach (var queued in downloadQueue.Snapshot())
        {
            var lookup = queued.Sources[0];
            uint saved = WpnSession.GetPartialDownloadBytes(lookup, queued.Destination);
            position++;
            // Rows are numbered from 1 in snapshot order. With no connection every row waits. An
            // item whose RetryAt has not been reached shows its local retry time. Everything else
            // shows its position, so the third ready item reads "position 3".
            string message = !connected ? "Queued · waiting for a network connection"
                : queued.RetryAt is { } retryAt && !queued.IsReady(DateTimeOffset.UtcNow)
                    ? $"Transfer retry scheduled · {retryAt.LocalDateTime:t}"
                : $"Queued · position {position}";
            transfers.ShowTransfer(queued.Id, false, Path.GetFileName(lookup.Text), lookup.Recipient.Name,
                lookup.Number, saved, message, false, false, () => CancelQueued(queued), null, true, null);
            queued.BrowseStatus?.Invoke(message);
        }
    }

    void CancelQueued(QueuedDownload queued)
    {
        // Does nothing if the item has already left the queue, for example because the pump
        // started it.
        if (!downloadQueue.Remove(queued)) return;
        // The record is kept after cancelling and the claim is released. The row offers a restart
        // action that enqueues the same id and destination again.
        RememberDownload(queued.Id, queued.Destination, queued.Sources);
        ReleaseDownload(queued.Id);
        var lookup = queued.Sources[0];
        uint saved = WpnSession.GetPartialDownloadBytes(lookup, queued.Destination);
        transfers.ShowTransfer(queued.Id, false, Path.GetFileName(lookup.Text), lookup.Recipient.Name,
            lookup.Number, saved, "Cancelled", false, false, null,
            () => EnqueueDownloadAsync(queued.Sources, queued.Destination, queued.Id, queued.BrowseStatus), false, null);
        queued.BrowseStatus?.Invoke("Cancelled");
        UpdateQueuedRows();
    }

    void ConfirmDeleteDownloadFile(Guid id)
    {
        // The default button is No.
        if (MessageBox.Show(this, "Delete the unfinished file from disk and clear this transfer?",
            "Delete File", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // An active transfer is only flagged and cancelled here. RunActiveDownloadAsync deletes
        // the file after the transfer has stopped writing to it.
        if (activeDownloads.TryGetValue(id, out var active))
        {
            active.Delete = true;
            active.Stop.Cancel();
        }
        else DeleteDownloadFile(id);
    }

    void DeleteDownloadFile(Guid id)
    {
        var saved = downloadHistory.Load().FirstOrDefault(item => item.Id == id);
        if (saved is null) return;
        // If this window does not already hold the claim, it takes one just for the delete and
        // releases it in the finally block. A download claimed by another window is left
        // untouched.
        bool claimedHere = downloadClaims.ContainsKey(id);
        if (!claimedHere && !ClaimDownload(id)) return;
        try
        {
            string? partial = WpnSession.GetPartialDownloadPath(saved.Sources[0], saved.Destination);
            if (partial is not null) File.Delete(partial);
            RemoveDownload(id);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, exception.Message, "Could not delete unfinished file", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { if (!claimedHere) ReleaseDownload(id); }
    }

    void RemoveDownload(Guid id)
    {
        // An active transfer is flagged and cancelled. Its run calls RemoveDownload again once it
        // has left activeDownloads, and that second call takes the queued path below.
        if (activeDownloads.TryGetValue(id, out var active))
        {
            active.Remove = true;
            active.Stop.Cancel();
            return;
        }
        var queued = downloadQueue.Snapshot().FirstOrDefault(item => item.Id == id);
        if (queued is not null && downloadQueue.Remove(queued))
        {
            ReleaseDownload(id);
            queued.BrowseStatus?.Invoke("Removed from the download queue.");
        }
        transfers.RemoveDownloadRow(id);
        UpdateQueuedRows();
    }

    Task PumpDownloadsAsync()
    {
        // The pumpingDownloads flag stops re-entry. A pump triggered while this loop is running,
        // such as one from a run that finished synchronously, returns at once, and this loop picks
        // up the freed slot.
        if (pumpingDownloads || closing) return Task.CompletedTask;
        pumpingDownloads = true;
        try
        {
            // Up to two transfers can run at once with the primary connection open.
            // PrimaryDownloadSlots is clamped, so 5 gives 2 and 0 gives 1. Without the primary
            // connection the limit is 1.
            int allowed = primary is { IsClosed: false }
                ? Math.Clamp(preferences.PrimaryDownloadSlots, 1, 2) : 1;
            while (!closing && activeDownloads.Count < allowed)
            {
                // The network session is preferred. The primary connection is used only when no
                // network session is open.
                var currentNetwork = network is null or { IsClosed: true } ? null : network;
                var currentPrimary = currentNetwork is null && primary is { IsClosed: false } ? primary : null;
                var now = DateTimeOffset.UtcNow;
                // With no connection at all, only items whose partial file is already complete are
                // taken. Otherwise only items whose retry time has passed are taken.
                var next = currentNetwork is null && currentPrimary is null
                    ? downloadQueue.Take(CanFinishOffline)
                    : downloadQueue.Take(item => item.IsReady(now));
                if (next is null) break;
                var active = new ActiveDownload(next, new CancellationTokenSource());
                // The item is added to activeDownloads before its run starts, so the loop's count
                // includes it.
                activeDownloads.Add(next.Id, active);
                UpdateQueuedRows();
                _ = RunActiveDownloadAsync(active, currentNetwork, currentPrimary);
            }
        }
        finally
        {
            pumpingDownloads = false;
            UpdateQueuedRows();
        }
        return Task.CompletedTask;
    }

    async Task RunActiveDownloadAsync(ActiveDownload active, WpnSession? session, WpnPrimaryConnection? primaryConnection)
    {
        var next = active.Download;
        // The CancellationTokenSource belongs to this run and is disposed when it ends.
        using var stop = active.Stop;
        try
        {
            await RunDownloadAsync(next, session, primaryConnection, stop);
        }
        finally
        {
            // The item is removed from the active set first, so that DeleteDownloadFile and
            // RemoveDownload treat it as inactive.
            activeDownloads.Remove(next.Id);
            if (!closing)
            {
                if (active.Delete) DeleteDownloadFile(next.Id);
                else if (active.Remove) RemoveDownload(next.Id);
            }
            // The claim is kept only if the download is back in the queue and the form is not
            // closing.
            if (closing || !downloadQueue.Contains(next.Id, next.Destination)) ReleaseDownload(next.Id);
            _ = PumpDownloadsAsync();
        }
    }

    static bool CanFinishOffline(QueuedDownload download)
    {
        var lookup = download.Sources[0];
        // Number is the value passed as the size in UpdateQueuedRows. A source with Number
        // 5,000,000 and 5,000,000 saved bytes can finish offline, while a Number of 0 never can.
        return lookup.Number != 0 && WpnSession.GetPartialDownloadBytes(lookup, download.Destination) == lookup.Number;
    }
}
