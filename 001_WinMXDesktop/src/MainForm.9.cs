using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
  private sealed partial class co
  {
    internal void IgnoreClicked(object c, EventArgs e)
    {
      this.ahc.ToggleIgnore(this.recipient.Name);
      // The label is read back from the ignore list after toggling rather than assumed to have
      // flipped.
      this.ignore.Text = this.ahc.ignoredUsers.Contains(this.recipient.Name) ? "Stop ignoring" : "Ignore";
    }

    internal async void BrowseFiles()
    {
      await this.ahc.ShowLookupAsync(this.recipient, true, this.dialog, false);
    }

    internal void SendMessage()
    {
      this.ahc.AddressMessage(this.recipient);
    }

    internal void AddToHotlist()
    {
      this.ahc.AddToHotlist(this.recipient.Name, this.recipient);
    }

    internal void CopyName()
    {
      Clipboard.SetText(this.recipient.Name);
    }
  }

  private sealed class LookupWindow
  {
    public WpnPrimaryConnection host;

    public WpnRecipient self;

    public MainForm owner;

    public ListView details;

    public InsetDialog dialog;

    public Label state;

    public WpnRecipient recipient;

    public CheckBox groupFolders;

    public CheckBox fullPaths;

    public System.Windows.Forms.Timer timeout;

    public Button refresh;

    public bool browse;

    public TextBox information;

    public WpnPrimaryConnection? primaryConnection;

    public WpnSession? active;

    public Dictionary<string, ListViewGroup> browseFolders;

    public CancellationToken lookupToken;

    public Task? localListener;

    public bool markHotlistSeen;

    public CancellationTokenSource opening;

    public ContextMenuStrip? browseMenu;

    public WpnLookup? SelectedFile()
    {
      return this.details.SelectedItems.Count != 0 ? this.details.SelectedItems[0].Tag as WpnLookup : null;
    }

    internal async Task DownloadSelectedAsync()
    {
      WpnLookup? selected = this.SelectedFile();
      if (selected == null)
        return;
      await this.owner.ChooseDownloadAsync([selected], this.dialog, this.ShowStatus);
    }

    internal void ShowStatus(string status)
    {
      // Download status can arrive after the dialog has closed.
      if (this.dialog.IsDisposed)
        return;
      this.state.Text = status;
    }

    internal void SendMessage()
    {
      this.owner.AddressMessage(this.recipient);
    }

    internal void AddToHotlist()
    {
      this.owner.AddToHotlist(this.recipient.Name, this.recipient);
    }

    internal void ToggleIgnore()
    {
      this.owner.ToggleIgnore(this.recipient.Name);
    }

    internal async void OpenProfile()
    {
      await this.owner.ShowLookupAsync(this.recipient, false, this.dialog, false);
    }

    internal async void DownloadClicked(object c, EventArgs e) => await this.DownloadSelectedAsync();

    internal async void DownloadActivated(object c, EventArgs e) => await this.DownloadSelectedAsync();

    internal void GroupFoldersChanged(object c, EventArgs e) => this.details.ShowGroups = this.groupFolders.Checked;

    internal void FullPathsChanged(object c, EventArgs e)
    {
      foreach (ListViewItem listViewItem in this.details.Items)
      {
        if (listViewItem.Tag is WpnLookup tag)
          listViewItem.Text = this.fullPaths.Checked ? tag.Text : MainForm.SplitBrowsePath(tag.Text).Item3;
      }
    }

    internal async void DownloadMenuClicked(object c, EventArgs e) => await this.DownloadSelectedAsync();

    internal void CopyHashClicked(object c, EventArgs e)
    {
      string? fileHash = this.SelectedFile()?.FileHash;
      if (fileHash == null)
        return;
      Clipboard.SetText(fileHash);
    }

    /// <summary>
    /// The context menu does not open when no file is selected.
    /// </summary>
    internal void MenuOpening(object c, CancelEventArgs e) => e.Cancel = this.SelectedFile() == null;

    /// <summary>
    /// A right-click selects the row under the cursor so the menu acts on it.
    /// </summary>
    internal void DetailsMouseDown(object c, MouseEventArgs args)
    {
      if (args.Button != MouseButtons.Right)
        return;
      ListViewItem itemAt = this.details.GetItemAt(args.X, args.Y);
      if (itemAt == null)
        return;
      itemAt.Selected = true;
    }

    internal void Finish(string text)
    {
      this.timeout.Stop();
      this.refresh.Enabled = true;
      if (this.browse)
        this.state.Text = text;
      else
        this.information.Text = text;
    }

    internal string IncompleteListingText()
    {
      return $"{this.details.Items.Count:N0} shared files received. The listing did not finish.";
    }

    internal void TimeoutTick(object c, EventArgs e)
    {
      // In browse mode, rows already received count as an incomplete listing rather than no reply.
      this.Finish(this.browse && this.details.Items.Count > 0 ? this.IncompleteListingText() : "No further reply from the network.");
    }

    internal async Task RefreshAsync()
    {
      this.refresh.Enabled = false;
      // The window belongs to one connection. With a primary connection, the owner's primary must
      // still be that same object. Otherwise the owner's network session must still be this open
      // session. If not, the window stays idle and asks to be reopened.
      if (this.primaryConnection != null ? this.owner.primary != this.primaryConnection : this.owner.network != this.active || this.active == null || this.active.IsClosed)
      {
        this.Finish("Reconnect and reopen this window.");
        return;
      }
      // Rows, groups and the folder map are cleared together so the map never points at removed
      // groups.
      this.details.Items.Clear();
      this.details.Groups.Clear();
      this.browseFolders.Clear();
      if (this.browse)
        this.state.Text = "Waiting for the network…";
      else
        this.information.Text = "Waiting for reply…";
      try
      {
        // Only a window opened from a primary connection reopens its own secondary session. The
        // old session is detached before disposal so it cannot raise replies into this window.
        if (this.primaryConnection != null && (this.active == null || this.active.IsClosed))
        {
          if (this.active != null)
          {
            this.active.LookupReply -= this.OnLookupReply;
            this.active.Dispose();
          }
          WpnSession result = await this.primaryConnection.OpenLocalSecondaryAsync(this.owner.SelectedSpeed, this.lookupToken);
          // The dialog may close or the lookup be cancelled while the session opens. The new
          // session is then discarded rather than attached.
          if (this.dialog.IsDisposed || this.lookupToken.IsCancellationRequested)
          {
            result.Dispose();
            return;
          }
          this.active = result;
          this.active.LookupReply += this.OnLookupReply;
          // The listener task is kept so the closing handler can await it and observe its failure.
          this.localListener = result.ListenAsync();
        }
        // The timer starts before the request, and a failed request stops it again through Finish.
        this.timeout.Start();
        await this.active.RequestLookupAsync(this.recipient, this.browse);
      }
      catch (Exception ex) when (MainForm.IsConnectionError(ex) || ex is ObjectDisposedException)
      {
        if (!this.dialog.IsDisposed)
          this.Finish(ex is OperationCanceledException ? "The lookup connection timed out." : ex.Message);
      }
    }

    internal async void RefreshClicked(object c, EventArgs e) => await this.RefreshAsync();

    internal void OnLookupReply(WpnLookup reply)
    {
      // Replies arrive for any lookup on the session, so only one matching this recipient's
      // address, port and name (ignoring case) is used. Nothing is touched once the dialog is
      // disposed.
      if (this.dialog.IsDisposed || reply.Recipient.PrimaryAddress != this.recipient.PrimaryAddress || reply.Recipient.PrimaryPort != this.recipient.PrimaryPort || !reply.Recipient.Name.Equals(this.recipient.Name, StringComparison.OrdinalIgnoreCase))
        return;
      if (this.browse && reply.Type == 7100)
      {
        // The view is capped at 5000 rows. Entries past the cap are dropped, but the count and
        // timeout still advance so the listing can finish.
        if (this.details.Items.Count < 5000)
        {
          (string Folder, string ComponentName, string Name) browseFolder = MainForm.SplitBrowsePath(reply.Text);
          ListViewGroup? group;
          // Groups are keyed by full folder, so two folders sharing a last name stay separate even
          // though their headers match.
          if (!this.browseFolders.TryGetValue(browseFolder.Folder, out group))
          {
            group = new ListViewGroup(browseFolder.ComponentName, HorizontalAlignment.Left);
            this.browseFolders.Add(browseFolder.Folder, group);
            this.details.Groups.Add(group);
          }
          ListView.ListViewItemCollection items = this.details.Items;
          ListViewItem listViewItem = new ListViewItem(new string[5]
          {
            this.fullPaths.Checked ? reply.Text : browseFolder.Name,
            $"{reply.Number:N0}",
            "",
            "",
            ""
          });
          listViewItem.Tag = reply;
          listViewItem.ToolTipText = reply.Text;
          listViewItem.Group = group;
          items.Add(listViewItem);
        }
        this.state.Text = $"{this.details.Items.Count} shared files received.";
        // Stopping before starting restarts the interval, so the timeout measures silence since
        // the last entry rather than total time.
        this.timeout.Stop();
        this.timeout.Start();
      }
      else if (this.browse && (reply.Type == 7110 || reply.Type == 7120))
      {
        this.Finish(reply.Type == 7110 ? $"{this.details.Items.Count:N0} shared files." : (this.details.Items.Count > 0 ? this.IncompleteListingText() : "The user could not be reached."));
      }
      else
      {
        // A profile window handles only 5002 and 5003. Listing replies and any other type are
        // ignored.
        if (this.browse || reply.Type != 5002 && reply.Type != 5003)
          return;
        // Only a 5002 reply marks a hotlist contact as seen. A 5003 reply does not.
        if (this.markHotlistSeen && reply.Type == 5002)
          this.owner.RememberContact(reply.Recipient, false);
        this.Finish(reply.Type == 5002 && !string.IsNullOrWhiteSpace(reply.Text) ? reply.Text : (reply.Type == 5002 ? "The user returned an empty profile." : "The user could not be reached."));
      }
    }

    internal async void DialogClosed(object c, FormClosedEventArgs e)
    {
      this.opening.Cancel();
      this.opening.Dispose();
      if (this.active != null)
        this.active.LookupReply -= this.OnLookupReply;
      if (this.primaryConnection != null)
        this.active?.Dispose();
      this.timeout.Dispose();
      this.browseMenu?.Dispose();
      // Controls used only by the other mode are disposed here.
      if (!this.browse)
      {
        this.fullPaths.Dispose();
        this.details.Dispose();
        this.state.Dispose();
      }
      else
        this.information.Dispose();
      // Awaiting the listener observes its fault. Connection and disposal errors are expected
      // after the session is closed.
      if (this.localListener != null)
      {
        try
        {
          await this.localListener;
        }
        catch (Exception ex) when (MainForm.IsConnectionError(ex) || ex is ObjectDisposedException)
        {
        }
      }
    }
  }

  private sealed class ProfileRefresh
  {
    public TextBox profile;

    public LookupWindow lookup;

    internal void Refresh()
    {
      TextBox profile = this.profile;
      string str;
      if (!this.lookup.host.IsClosed)
      {
        str = string.Join(
          Environment.NewLine,
          "Username: " + this.lookup.self.Name,
          "Network handle: " + this.lookup.self.Handle,
          "Connection: Primary (" + ConnectionTypes.DisplayName(this.lookup.owner.SelectedSpeed) + ")",
          $"Online: {TimeSpan.FromSeconds((long) this.lookup.host.ConnectedFor.TotalSeconds):g}",
          $"Shared files: {this.lookup.host.PublishedFileCount:N0}",
          $"Active uploads: {this.lookup.host.ActiveUploadCount:N0}");
      }
      else
        str = "The Primary connection ended.";
      profile.Text = str;
    }
  }

  private sealed class DownloadButtonState
  {
    public Button download;

    public LookupWindow lookup;

    internal void SelectionChanged(object c, EventArgs e) => this.download.Enabled = this.lookup.SelectedFile() != null;
  }

  private sealed class SearchHost
  {
    public MainForm main;

    public Form owner;

    internal WpnSession CurrentSession() => this.main.network;

    internal WpnPrimaryConnection CurrentPrimary() => this.main.primary;

    internal Task DownloadFiles(IReadOnlyList<WpnLookup> files)
    {
      return this.main.ChooseDownloadAsync(files, this.owner, null);
    }

    internal Task ShowLookup(WpnRecipient peer, bool browse)
    {
      return this.main.ShowLookupAsync(peer, browse, this.owner, false);
    }

    internal void AddToHotlist(WpnRecipient peer) => this.main.AddToHotlist(peer.Name, peer);

    internal ClientPreferences Preferences() => this.main.preferences;

    internal void SaveSearchOptions(int minutes, int limit)
    {
      // The "with" copy keeps every other preference unchanged.
      this.main.SaveContactPreferences(this.main.preferences with
      {
        AutoFindSourcesMinutes = minutes,
        AutoEnterQueueLimit = limit
      }, "Search options");
    }
  }

  private sealed class SeparateSearch
  {
    public SearchView view;

    public string artist;

    public string name;

    public int category;

    public bool run;

    internal async void StartClicked(object c, EventArgs e)
    {
      await this.view.BeginSeparateSearch(this.artist, this.name, this.category, this.run);
    }

    internal async void FormClosing(object c, FormClosingEventArgs e) => await this.view.StopSeparateSearch();
  }

  private sealed class IncompleteRetry
  {
    public IncompleteDownload entry;

    public MainForm main;

    internal Task Retry()
    {
      return this.main.EnqueueDownloadAsync(this.entry.Sources, this.entry.Destination, this.entry.Id, null);
    }
  }

  private sealed class IncompleteSourceRetry
  {
    public WpnLookup source;
    public IncompleteRetry download;

    internal Task Retry()
    {
      MainForm main = this.download.main;
      // The chosen source goes first and is excluded from the rest so it appears only once.
      return main.EnqueueDownloadAsync([this.source, .. this.download.entry.Sources.Where(this.IsOtherSource)], this.download.entry.Destination, this.download.entry.Id, null);
    }

    internal bool IsOtherSource(WpnLookup item) => item != this.source;
  }

  private sealed class QueuedMatch
  {
    public Guid id;

    /// <summary>
    /// Queued downloads are matched by id only.
    /// </summary>
    internal bool Matches(QueuedDownload item) => item.Id == this.id;
  }

  private sealed class DownloadProgress
  {
    public MainForm main;

    public CancellationTokenSource stop;

    public List<WpnLookup> candidates;

    public string destination;

    public Guid id;

    public Action<string>? browseStatus;

    public bool reportedStartup;

    public long downloadStarted;

    public WpnLookup file;

    public ulong bytes;

    public Func<Task> retry;

    internal Task Retry() => this.main.EnqueueDownloadAsync(this.candidates, this.destination, this.id, this.browseStatus);

    /// <summary>
    /// The first-data time is logged once per download, measured from the Stopwatch timestamp in
    /// downloadStarted.
    /// </summary>
    internal void ReportFirstData()
    {
      if (this.reportedStartup)
        return;
      this.reportedStartup = true;
      DiagnosticsLog diagnostics = this.main.diagnostics;
      diagnostics.Write($"Download first data in {Stopwatch.GetElapsedTime(this.downloadStarted).TotalMilliseconds:F0} ms.");
    }

    internal void ShowStatus(
      string status,
      bool active,
      bool complete = false)
    {
      if (this.main.closing || this.main.IsDisposed)
        return;
      // The cancel action is offered only while the transfer is active. Retry is always offered.
      this.main.transfers.ShowTransfer(this.id, false, Path.GetFileName(this.file.Text), this.file.Recipient.Name, this.file.Number, this.bytes, status, active, complete, active ? new Action(this.stop.Cancel) : null, this.retry, false, null);
      this.browseStatus?.Invoke(status);
    }

    internal void Complete()
    {
      // The byte total is set to the full size so the finished row does not show partial progress.
      this.bytes = this.file.Number;
      DiagnosticsLog diagnostics = this.main.diagnostics;
      diagnostics.Write($"Download finished successfully ({this.bytes:N0} bytes).");
      this.main.ForgetDownload(this.id);
      this.ShowStatus("Download complete", false, true);
      // While the main form closes, the shared library is not told about the new file.
      if (this.main.closing)
        return;
      this.main.sharedLibrary.NotifyDownloadCompleted(this.destination);
    }

    internal void ShowSource(
      WpnLookup candidate,
      string status,
      bool active = false,
      Action? cancel = null)
    {
      if (this.main.closing || this.main.IsDisposed)
        return;
      // A retry from this source puts it first and keeps the other sources after it, reusing the
      // same download id and destination.
      this.main.transfers.UpdateSource(this.id, candidate.Recipient, status, active, cancel, () => this.main.EnqueueDownloadAsync([candidate, .. this.candidates.Where(other => other != candidate)], this.destination, this.id, this.browseStatus));
    }
  }

  private sealed class SourceRetry
  {
    public WpnLookup candidate;
    public DownloadProgress download;

    internal Task Retry()
    {
      MainForm main = this.download.main;
      return main.EnqueueDownloadAsync([this.candidate, .. this.download.candidates.Where(this.IsOther)], this.download.destination, this.download.id, this.download.browseStatus);
    }

    internal bool IsOther(WpnLookup other) => other != this.candidate;
  }

  private sealed class PairedProgress
  {
    public bool pairing;

    public DownloadProgress download;

    internal void OnProgress(uint received)
    {
      // Progress is ignored until pairing is set or after the download is stopped.
      if (!this.pairing || this.download.stop.IsCancellationRequested || received <= this.download.bytes)
        return;
      this.download.ReportFirstData();
      this.download.bytes = received;
      this.download.ShowStatus($"Receiving · {this.download.bytes * 100UL / this.download.file.Number}%", true);
    }
  }

  private sealed class SourceProgress
  {
    public bool running;

    public CancellationTokenSource source;

    public WpnLookup candidate;

    public DownloadProgress download;

    internal void OnProgress(uint received)
    {
      // Counts at or below the stored byte total are dropped, so progress only moves forward and
      // repeated reports are ignored.
      if (!this.running || this.source.IsCancellationRequested || received <= this.download.bytes)
        return;
      this.download.ReportFirstData();
      this.download.bytes = received;
      // The multiply is done in ulong so large sizes do not overflow uint. For example, 50,000,000
      // × 100 exceeds uint. Math.Max guards a zero-size file; 524,288 of 1,048,576 gives 50%.
      this.download.ShowStatus($"Receiving · {received * 100UL / Math.Max(1U, this.candidate.Number)}%", true);
      this.download.ShowSource(this.candidate, "Receiving…", true, this.source.Cancel);
    }

    internal void OnRetryDelay(TimeSpan delay)
    {
      if (!this.running || this.source.IsCancellationRequested)
        return;
      string status = $"Retrying in {delay.TotalSeconds:0} seconds…";
      this.download.ShowStatus(status, true);
      this.download.ShowSource(this.candidate, status, true, this.source.Cancel);
    }

    internal void OnQueued(ushort position)
    {
      if (!this.running || this.source.IsCancellationRequested)
        return;
      string status = $"Queued at source · position {position:N0}";
      this.download.ShowStatus(status, true);
      this.download.ShowSource(this.candidate, status, true, this.source.Cancel);
    }
  }

  private sealed partial class dy
  {
    public ToolTip roomTips;

    public MainPage lastChatPage;

    public Dictionary<MainPage, CheckBox> roomSelectors;

    public FlowLayoutPanel roomStrip;

    internal void DisposeRoomTips(object c, EventArgs e) => this.roomTips.Dispose();

    public Button chat;

    public MainPage libraryPage;

    public MainPage searchPage;

    public System.Windows.Forms.Timer diagnosticHeartbeat;

    public ToolTip diagnosticLocation;

    public Panel networkContent;

    public Panel networkPage;

    public Panel top;

    public FlowLayoutPanel secondaryActions;

    public FlowLayoutPanel toolbar;

    public Button bandwidthButton;

    public Button network;

    public System.Windows.Forms.Timer transferMeter;

    public MainForm amg;
  }
}
