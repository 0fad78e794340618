/*
 * Runs the whois and browse windows that look up one peer, and turns their results and the saved
 * download history into downloads. ShowLookupAsync builds a LookupWindow and its controls, then
 * RefreshAsync subscribes to a session, starts a twenty-second timer and sends the request.
 * OnLookupReply fills the file list or profile and calls Finish, which stops the timer and enables
 * Refresh again. Small holder classes tie event handlers to the state they need, such as the peer,
 * the owning form or a download's DownloadProgress, whose callbacks update the transfers view and
 * build retry lists with a chosen source first. LoadIncompleteDownloads puts unfinished history
 * entries back in the queue or shows them as rows that can be retried.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
  private sealed partial class WhoisActions
  {
    public MainForm main;

    public WpnRecipient recipient;

    public Button ignore;

    public Form dialog;

    /// <summary>
    /// Toggles the ignore state on the owner, then reads the resulting set to pick the label, so
    /// the button shows what ToggleIgnore decided rather than simply flipping.
    /// </summary>
    internal void IgnoreClicked(object c, EventArgs e)
    {
      this.main.ToggleIgnore(this.recipient.Name);
      this.ignore.Text = this.main.ignoredUsers.Contains(this.recipient.Name) ? "Stop ignoring" : "Ignore";
    }

    /// <summary>
    /// async void because it runs as a click handler; it opens a visible browse window owned by
    /// this whois dialog.
    /// </summary>
    internal async void BrowseFiles()
    {
      await this.main.ShowLookupAsync(this.recipient, true, this.dialog, false);
    }

    internal void SendMessage()
    {
      this.main.AddressMessage(this.recipient);
    }

    internal void AddToHotlist()
    {
      this.main.AddToHotlist(this.recipient.Name, this.recipient);
    }

    internal void CopyName()
    {
      Clipboard.SetText(this.recipient.Name);
    }
  }

  /// <summary>
  /// Opens the whois (profile) or browse window for a user. Replies come from the Secondary
  /// session, or as a Primary from a local session the window opens through it. Our own Primary
  /// identity gets its local profile. With checkOnly nothing is shown: a profile reply marks the
  /// hotlist contact as seen, and the hidden window is dropped once the lookup finishes.
  /// </summary>
  internal async Task ShowLookupAsync(WpnRecipient recipient, bool browse, Form? owner = null, bool checkOnly = false)
  {
    // The window starts on the open network session if there is one. Folder groups are keyed
    // without regard to case, so paths that differ only in letter case share one group.
    var lookup = new LookupWindow
    {
      owner = this,
      recipient = recipient,
      browse = browse,
      markHotlistSeen = checkOnly,
      active = network is { IsClosed: false } ? network : null,
      browseFolders = new Dictionary<string, ListViewGroup>(StringComparer.OrdinalIgnoreCase),
      opening = new CancellationTokenSource()
    };
    // The Primary is only a fallback when no network session is open; then active starts null and
    // RefreshAsync opens a local session through the Primary.
    lookup.primaryConnection = lookup.active is null && primary is { IsClosed: false } ? primary : null;
    // The token is kept apart from its source; DialogClosed cancels the source, and RefreshAsync
    // sees that through this token.
    lookup.lookupToken = lookup.opening.Token;
    // With neither connection open nothing is built; a hidden check returns silently, while a
    // visible request tells the user why.
    if (lookup.active is null && lookup.primaryConnection is null)
    {
      lookup.opening.Dispose();
      if (!checkOnly)
        MessageBox.Show(owner ?? this, "Connect to the WinMX Peer Network first.", browse ? "Browse" : "Whois", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    // A window on the open network session hears its replies from now on; one on the Primary
    // subscribes to the local session that RefreshAsync opens.
    if (lookup.active is not null)
      lookup.active.LookupReply += lookup.OnLookupReply;
    lookup.dialog = new InsetDialog(browse ? '\uE8B7' : null)
    {
      Text = (browse ? "Browse " : "Whois ") + recipient.Name,
      StartPosition = FormStartPosition.CenterParent,
      ClientSize = browse ? new Size(760, 470) : new Size(520, 300),
      MinimumSize = browse ? new Size(480, 300) : new Size(420, 240),
      ShowInTaskbar = false
    };
    // The profile box and the file-list controls are always created, though only one set is placed
    // on the dialog; DialogClosed disposes the unused set.
    lookup.information = CreateWhoisProfile();
    lookup.state = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(6, 5, 6, 0), AccessibleName = "Browse status" };
    lookup.details = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, ShowGroups = true, HideSelection = false, AccessibleName = "Shared files" };
    lookup.details.Columns.Add("File", 330);
    lookup.details.Columns.Add("Size", 110, HorizontalAlignment.Right);
    lookup.details.Columns.Add("Bitrate", 80);
    lookup.details.Columns.Add("Length", 80);
    lookup.details.Columns.Add("Frequency", 90);
    lookup.groupFolders = new CheckBox { Text = "Group folders", Checked = true, AutoSize = true };
    lookup.fullPaths = new CheckBox { Text = "Full paths", AutoSize = true };
    // Twenty seconds without a reply, or without another entry of a listing, end the lookup.
    lookup.timeout = new System.Windows.Forms.Timer { Interval = 20_000 };
    lookup.timeout.Tick += lookup.TimeoutTick;
    lookup.refresh = NavigationButton("Refresh", null, true);
    lookup.dialog.FormClosed += lookup.DialogClosed;
    if (browse)
    {
      // Download starts disabled; DownloadButtonState enables it only while the selected row
      // carries a file.
      var download = NavigationButton("Download", null, false, '\uE896');
      var downloadState = new DownloadButtonState { download = download, lookup = lookup };
      lookup.details.SelectedIndexChanged += downloadState.SelectionChanged;
      download.Click += lookup.DownloadClicked;
      lookup.details.ItemActivate += lookup.DownloadActivated;
      // A right click selects the row under the pointer, so the context menu's Download and Copy
      // hash act on that row.
      lookup.details.MouseDown += lookup.DetailsMouseDown;
      lookup.groupFolders.CheckedChanged += lookup.GroupFoldersChanged;
      lookup.fullPaths.CheckedChanged += lookup.FullPathsChanged;
      lookup.browseMenu = new ContextMenuStrip();
      lookup.browseMenu.Items.Add("Download", null, lookup.DownloadMenuClicked);
      lookup.browseMenu.Items.Add("Copy hash", null, lookup.CopyHashClicked);
      lookup.browseMenu.Opening += lookup.MenuOpening;
      lookup.details.ContextMenuStrip = lookup.browseMenu;
      var ignore = NavigationButton(ignoredUsers.Contains(recipient.Name) ? "Stop ignoring" : "Ignore", null, true);
      ignore.Click += (_, _) =>
      {
        lookup.ToggleIgnore();
        ignore.Text = ignoredUsers.Contains(recipient.Name) ? "Stop ignoring" : "Ignore";
      };
      var options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5, 5, 5, 0) };
      options.Controls.AddRange([lookup.groupFolders, lookup.fullPaths]);
      var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(5) };
      actions.Controls.AddRange([lookup.refresh, download,
        NavigationButton("Whois", lookup.OpenProfile, true),
        NavigationButton("Send Message", lookup.SendMessage, true, '\uE715'), ignore,
        NavigationButton("Add to Hotlist", lookup.AddToHotlist, true)]);
      // The Fill list is added first so the Top and Bottom panels added after it claim their
      // edges, and the list fills the space that remains.
      lookup.dialog.Controls.Add(lookup.details);
      lookup.dialog.Controls.Add(lookup.state);
      lookup.dialog.Controls.Add(options);
      lookup.dialog.Controls.Add(actions);
      ApplyLookupAppearance(lookup.dialog, lookup.details);
    }
    else
    {
      lookup.dialog.Controls.Add(lookup.information);
      AddWhoisActions(lookup.dialog, recipient, lookup.refresh);
      ApplyLookupAppearance(lookup.dialog);
    }
    ProfileRefresh? local = null;
    // A whois on our own name while the Primary is open shows a profile built locally instead of a
    // network request; the name match ignores case.
    if (!browse && !checkOnly && primary is { IsClosed: false } host && primaryIdentity is { } self
      && recipient.Name.Equals(self.Name, StringComparison.OrdinalIgnoreCase))
    {
      (lookup.host, lookup.self) = (host, self);
      local = new ProfileRefresh { profile = lookup.information, lookup = lookup };
      // Refresh then rebuilds that profile from the Primary's counters; RefreshAsync is never
      // called and no request is sent.
      lookup.refresh.Click += (_, _) => local.Refresh();
    }
    else
      lookup.refresh.Click += lookup.RefreshClicked;
    if (checkOnly)
    {
      // Finish enables Refresh again, which ends a hidden check.
      lookup.refresh.EnabledChanged += (_, _) =>
      {
        // EnabledChanged also fires when RefreshAsync disables Refresh at the start, and that
        // change is ignored; the disposed check stops a second run.
        if (!lookup.refresh.Enabled || lookup.dialog.IsDisposed) return;
        // The hidden window is disposed rather than closed by the user, so its cleanup is run here
        // by hand first.
        lookup.DialogClosed(lookup.dialog, new FormClosedEventArgs(CloseReason.None));
        lookup.dialog.Dispose();
      };
    }
    else
      lookup.dialog.Show(owner ?? this);
    if (local is not null)
      local.Refresh();
    else
      await lookup.RefreshAsync();
  }

  /// <summary>
  /// Holds the state of one whois or browse window and handles its controls, its timer and the
  /// replies from the session it listens to.
  /// </summary>
  private sealed class LookupWindow
  {
    /// <summary>
    /// host and self are set only for a whois window showing our own Primary profile.
    /// </summary>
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

    /// <summary>
    /// Set only when the window depends on the Primary; active is then a local session that this
    /// window opens, owns and disposes.
    /// </summary>
    public WpnPrimaryConnection? primaryConnection;

    /// <summary>
    /// The session whose LookupReply this window handles. It stays null in a Primary-backed window
    /// until RefreshAsync opens the local session.
    /// </summary>
    public WpnSession? active;

    public Dictionary<string, ListViewGroup> browseFolders;

    public CancellationToken lookupToken;

    /// <summary>
    /// The local session's listen task, awaited in DialogClosed so that its connection errors are
    /// absorbed there.
    /// </summary>
    public Task? localListener;

    /// <summary>
    /// When true, a 5002 profile reply records the contact through RememberContact; set for hidden
    /// checks.
    /// </summary>
    public bool markHotlistSeen;

    public CancellationTokenSource opening;

    public ContextMenuStrip? browseMenu;

    /// <summary>
    /// Returns the first selected row's lookup, or null when nothing is selected or the row's Tag
    /// holds no lookup.
    /// </summary>
    public WpnLookup? SelectedFile()
    {
      return this.details.SelectedItems.Count != 0 ? this.details.SelectedItems[0].Tag as WpnLookup : null;
    }

    internal async Task DownloadSelectedAsync()
    {
      WpnLookup? selected = this.SelectedFile();
      if (selected == null)
        return;
      // Goes through the owner's download choice, passing ShowStatus so download progress also
      // shows in this window's status label.
      await this.owner.ChooseDownloadAsync([selected], this.dialog, this.ShowStatus);
    }

    internal void ShowStatus(string status)
    {
      // Download progress can arrive after the window has closed, so a disposed dialog is left
      // alone.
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

    /// <summary>
    /// Turning groups off only hides the headers and keeps each row's group, so turning them back
    /// on restores the folders without a new listing.
    /// </summary>
    internal void GroupFoldersChanged(object c, EventArgs e) => this.details.ShowGroups = this.groupFolders.Checked;

    internal void FullPathsChanged(object c, EventArgs e)
    {
      foreach (ListViewItem listViewItem in this.details.Items)
      {
        if (listViewItem.Tag is WpnLookup tag)
          listViewItem.Text = this.fullPaths.Checked ? tag.Text : MainForm.SplitBrowsePath(tag.Text).Name;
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
    /// Cancelling Opening keeps the menu from showing when no file row is selected.
    /// </summary>
    internal void MenuOpening(object c, CancelEventArgs e) => e.Cancel = this.SelectedFile() == null;

    internal void DetailsMouseDown(object c, MouseEventArgs args)
    {
      if (args.Button != MouseButtons.Right)
        return;
      ListViewItem itemAt = this.details.GetItemAt(args.X, args.Y);
      if (itemAt == null)
        return;
      itemAt.Selected = true;
    }

    /// <summary>
    /// Every lookup ends here. The timer stops and Refresh is enabled again, which is the signal a
    /// hidden check waits for. The text goes to the status label for browse and to the profile box
    /// for whois.
    /// </summary>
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
      // N0 groups thousands in the current culture, so 1234 rows read as "1,234 shared files
      // received."
      return $"{this.details.Items.Count:N0} shared files received. The listing did not finish.";
    }

    internal void TimeoutTick(object c, EventArgs e)
    {
      // A browse that received rows reports a partial listing; every other timeout reports that no
      // reply came.
      this.Finish(this.browse && this.details.Items.Count > 0 ? this.IncompleteListingText() : "No further reply from the network.");
    }

    internal async Task RefreshAsync()
    {
      // Refresh stays disabled until Finish, so two requests never overlap in one window.
      this.refresh.Enabled = false;
      // The window is stale once its connection has been replaced. For a Primary-backed window
      // that means the owner's current Primary differs; otherwise the owner's network session
      // differs from active, or active is null or closed.
      if (this.primaryConnection != null ? this.owner.primary != this.primaryConnection : this.owner.network != this.active || this.active == null || this.active.IsClosed)
      {
        this.Finish("Reconnect and reopen this window.");
        return;
      }
      // The folder map is cleared together with the groups, so new replies create fresh groups
      // instead of reusing removed ones.
      this.details.Items.Clear();
      this.details.Groups.Clear();
      this.browseFolders.Clear();
      if (this.browse)
        this.state.Text = "Waiting for the network…";
      else
        this.information.Text = "Waiting for reply…";
      try
      {
        // A Primary-backed window reuses its local session while it stays open. It opens a new one
        // only when there is none or the old one closed, first unsubscribing from and disposing
        // the old one.
        if (this.primaryConnection != null && (this.active == null || this.active.IsClosed))
        {
          if (this.active != null)
          {
            this.active.LookupReply -= this.OnLookupReply;
            this.active.Dispose();
          }
          WpnSession result = await this.primaryConnection.OpenLocalSecondaryAsync(this.owner.SelectedSpeed, this.lookupToken);
          // If the window closed while the session was opening, the new session is disposed here
          // rather than stored where no cleanup would reach it.
          if (this.dialog.IsDisposed || this.lookupToken.IsCancellationRequested)
          {
            result.Dispose();
            return;
          }
          this.active = result;
          this.active.LookupReply += this.OnLookupReply;
          // The handler is subscribed before listening starts, and the listen task is kept for
          // DialogClosed.
          this.localListener = result.ListenAsync();
        }
        // The timer starts before the request is sent, so a send that stalls still ends after
        // twenty seconds.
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
      // A reply is handled only if its address, port and name (ignoring case) all match this
      // window's peer; the session passes every reply to every subscriber.
      if (this.dialog.IsDisposed || reply.Recipient.PrimaryAddress != this.recipient.PrimaryAddress || reply.Recipient.PrimaryPort != this.recipient.PrimaryPort || !reply.Recipient.Name.Equals(this.recipient.Name, StringComparison.OrdinalIgnoreCase))
        return;
      // A 7100 reply adds one file row: Text is the path split into folder and name, and Number
      // fills the Size column.
      if (this.browse && reply.Type == 7100)
      {
        // Rows stop at 5000, but later entries still update the status and restart the timer, so a
        // long listing still reaches its end reply.
        if (this.details.Items.Count < 5000)
        {
          (string Folder, string Display, string Name) browseFolder = MainForm.SplitBrowsePath(reply.Text);
          ListViewGroup? group;
          // The first file seen in a folder creates that folder's group, keyed by folder and
          // titled with its display form.
          if (!this.browseFolders.TryGetValue(browseFolder.Folder, out group))
          {
            group = new ListViewGroup(browseFolder.Display, HorizontalAlignment.Left);
            this.browseFolders.Add(browseFolder.Folder, group);
            this.details.Groups.Add(group);
          }
          ListViewItem listViewItem = new ListViewItem(new string[5]
          {
            this.fullPaths.Checked ? reply.Text : browseFolder.Name,
            $"{reply.Number:N0}",
            "",
            "",
            ""
          });
          // The Tag keeps the whole reply for downloading, copying the hash and switching the path
          // display; the tooltip always shows the full path.
          listViewItem.Tag = reply;
          listViewItem.ToolTipText = reply.Text;
          listViewItem.Group = group;
          this.details.Items.Add(listViewItem);
        }
        this.state.Text = $"{this.details.Items.Count} shared files received.";
        // Stop then Start restarts the twenty-second countdown, so the timeout measures the gap
        // since the last entry.
        this.timeout.Stop();
        this.timeout.Start();
      }
      else if (this.browse && (reply.Type == 7110 || reply.Type == 7120))
      {
        // A 7110 ends the listing with its total; a 7120 reports a partial listing if rows
        // arrived, and otherwise that the user could not be reached.
        this.Finish(reply.Type == 7110 ? $"{this.details.Items.Count:N0} shared files." : (this.details.Items.Count > 0 ? this.IncompleteListingText() : "The user could not be reached."));
      }
      else
      {
        // Whois windows act only on 5002 and 5003. Any other type in a whois window, and anything
        // other than listing replies in a browse window, is ignored.
        if (this.browse || reply.Type != 5002 && reply.Type != 5003)
          return;
        // Only a 5002 reply marks the contact as seen in a hidden check; a 5003 leaves the hotlist
        // alone.
        if (this.markHotlistSeen && reply.Type == 5002)
          this.owner.RememberContact(reply.Recipient, false);
        // A blank or whitespace-only profile text gets an explicit empty-profile message instead.
        this.Finish(reply.Type == 5002 && !string.IsNullOrWhiteSpace(reply.Text) ? reply.Text : (reply.Type == 5002 ? "The user returned an empty profile." : "The user could not be reached."));
      }
    }

    internal async void DialogClosed(object c, FormClosedEventArgs e)
    {
      // Cancelling opening stops a local-session open still pending in RefreshAsync.
      this.opening.Cancel();
      this.opening.Dispose();
      if (this.active != null)
        this.active.LookupReply -= this.OnLookupReply;
      // Only a local session opened through the Primary belongs to this window; the shared network
      // session is just unsubscribed.
      if (this.primaryConnection != null)
        this.active?.Dispose();
      this.timeout.Dispose();
      this.browseMenu?.Dispose();
      // Controls never placed on the dialog are not disposed with it. Here those are the file-list
      // controls of a whois window, or the profile box of a browse window.
      if (!this.browse)
      {
        this.fullPaths.Dispose();
        this.details.Dispose();
        this.state.Dispose();
      }
      else
        this.information.Dispose();
      // Awaiting the listener after disposal observes how it ended, ignoring connection errors and
      // disposal exceptions.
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

  /// <summary>
  /// Builds the whois text for our own Primary identity from the live Primary connection.
  /// </summary>
  private sealed class ProfileRefresh
  {
    public TextBox profile;

    public LookupWindow lookup;

    internal void Refresh()
    {
      string text;
      if (!this.lookup.host.IsClosed)
      {
        text = string.Join(
          Environment.NewLine,
          "Username: " + this.lookup.self.Name,
          "Network handle: " + this.lookup.self.Handle,
          "Connection: Primary (" + ConnectionTypes.DisplayName(this.lookup.owner.SelectedSpeed) + ")",
          $"Online: {TimeSpan.FromSeconds((long) this.lookup.host.ConnectedFor.TotalSeconds):g}",
          $"Shared files: {this.lookup.host.PublishedFileCount:N0}",
          $"Active uploads: {this.lookup.host.ActiveUploadCount:N0}");
      }
      else
        text = "The Primary connection ended.";
      this.profile.Text = text;
    }
  }

  private sealed class DownloadButtonState
  {
    public Button download;

    public LookupWindow lookup;

    /// <summary>
    /// Download is enabled only while the selection yields a file lookup.
    /// </summary>
    internal void SelectionChanged(object c, EventArgs e) => this.download.Enabled = this.lookup.SelectedFile() != null;
  }

  /// <summary>
  /// Gives the search view access to this form. The sessions are read again on each call, so it
  /// follows the form's current network and Primary.
  /// </summary>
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
      // Saves a copy of the preferences with only the two search fields changed, under the label
      // "Search options".
      this.main.SaveContactPreferences(this.main.preferences with
      {
        AutoFindSourcesMinutes = minutes,
        AutoEnterQueueLimit = limit
      }, "Search options");
    }
  }

  /// <summary>
  /// Ties one separate search's parameters to its window: Start begins that search, and closing the
  /// window stops it.
  /// </summary>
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

  /// <summary>
  /// Shows the unfinished downloads saved in the history that are neither running nor queued.
  /// Ones that were queued when the program closed go back into the queue with their retry time;
  /// the others get an Incomplete row with Retry, and a retry per source.
  /// </summary>
  internal void LoadIncompleteDownloads()
  {
    // Records whether anything went back into the queue, which decides if the queue is pumped at
    // the end.
    var requeued = false;
    foreach (var entry in downloadHistory.Load())
    {
      // Skips entries whose file already exists at the destination, that are running, or that the
      // queue already holds by id and destination.
      if (File.Exists(entry.Destination) || activeDownloads.ContainsKey(entry.Id) || downloadQueue.Contains(entry.Id, entry.Destination))
        continue;
      // An entry saved while queued is claimed by id before requeuing; if the claim fails it falls
      // through to an Incomplete row.
      if (entry.QueuedAt is { } queuedAt && ClaimDownload(entry.Id))
      {
        var queued = new QueuedDownload(entry.Id, entry.Destination, entry.Sources, queuedAt)
        { RetryAt = entry.RetryAt, UnansweredAttempts = entry.UnansweredAttempts };
        // If the queue refuses the entry, the claim is released and the entry is shown as
        // incomplete instead.
        if (downloadQueue.Add(queued)) { requeued = true; continue; }
        ReleaseDownload(entry.Id);
      }
      var retry = new IncompleteRetry { entry = entry, main = this };
      // The first saved source supplies the row's file name, peer and size; the partial byte count
      // comes from the file at the destination.
      var file = entry.Sources[0];
      transfers.ShowTransfer(entry.Id, false, Path.GetFileName(file.Text), file.Recipient.Name, file.Number,
        WpnSession.GetPartialDownloadBytes(file, entry.Destination), "Incomplete · select Retry", false, false,
        null, retry.Retry, false, null);
      // Each saved source gets its own row with a retry that puts that source first.
      foreach (var source in entry.Sources)
        transfers.UpdateSource(entry.Id, source.Recipient, "Saved source", false, null,
          new IncompleteSourceRetry { source = source, download = retry }.Retry);
    }
    // Rows are refreshed and the pump is started, without awaiting it, only when something was
    // requeued.
    if (!requeued) return;
    UpdateQueuedRows();
    _ = PumpDownloadsAsync();
  }

  /// <summary>
  /// Retries with every saved source in its saved order, keeping the same id and destination and
  /// showing no browse status.
  /// </summary>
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
      // Puts this source first, then every saved source that compares unequal to it: retrying B
      // from A, B, C gives B, A, C.
      return this.download.main.EnqueueDownloadAsync([this.source, .. this.download.entry.Sources.Where(this.IsOtherSource)], this.download.entry.Destination, this.download.entry.Id, null);
    }

    internal bool IsOtherSource(WpnLookup item) => item != this.source;
  }

  private sealed class QueuedMatch
  {
    public Guid id;

    /// <summary>
    /// Predicate that finds a queued download by its id.
    /// </summary>
    internal bool Matches(QueuedDownload item) => item.Id == this.id;
  }

  /// <summary>
  /// Shared state for one download attempt. bytes holds the highest count received, stop cancels
  /// the whole download, and retry is the action shown on the transfer row.
  /// </summary>
  private sealed class DownloadProgress
  {
    public MainForm main;

    public CancellationTokenSource stop;

    public List<WpnLookup> candidates;

    public string destination;

    public Guid id;

    public Action<string>? browseStatus;

    public bool reportedStartup;

    /// <summary>
    /// Stopwatch timestamp taken at download start, used to time the first data.
    /// </summary>
    public long downloadStarted;

    public WpnLookup file;

    public ulong bytes;

    public Func<Task> retry;

    internal Task Retry() => this.main.EnqueueDownloadAsync(this.candidates, this.destination, this.id, this.browseStatus);

    internal void ReportFirstData()
    {
      // The flag makes the first-data delay log once per download attempt.
      if (this.reportedStartup)
        return;
      this.reportedStartup = true;
      this.main.diagnostics.Write($"Download first data in {Stopwatch.GetElapsedTime(this.downloadStarted).TotalMilliseconds:F0} ms.");
    }

    internal void ShowStatus(
      string status,
      bool active,
      bool complete = false)
    {
      // Callbacks can arrive after the form began closing, so nothing is drawn then.
      if (this.main.closing || this.main.IsDisposed)
        return;
      // The row gets a cancel action only while active; retry is always offered. Browse windows
      // receive the same status text.
      this.main.transfers.ShowTransfer(this.id, false, Path.GetFileName(this.file.Text), this.file.Recipient.Name, this.file.Number, this.bytes, status, active, complete, active ? new Action(this.stop.Cancel) : null, this.retry, false, null);
      this.browseStatus?.Invoke(status);
    }

    internal void Complete()
    {
      // bytes is set to the full size so the finished row shows the whole file.
      this.bytes = this.file.Number;
      this.main.diagnostics.Write($"Download finished successfully ({this.bytes:N0} bytes).");
      this.main.ForgetDownload(this.id);
      this.ShowStatus("Download complete", false, true);
      // The shared library is notified of the new file only when the form is not closing.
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
      // The source row's retry puts this candidate first and keeps the other candidates in order,
      // like SourceRetry.
      this.main.transfers.UpdateSource(this.id, candidate.Recipient, status, active, cancel, () => this.main.EnqueueDownloadAsync([candidate, .. this.candidates.Where(other => other != candidate)], this.destination, this.id, this.browseStatus));
    }
  }

  /// <summary>
  /// Retry action for one source row: the chosen candidate first, then every other candidate of the
  /// download.
  /// </summary>
  private sealed class SourceRetry
  {
    public WpnLookup candidate;
    public DownloadProgress download;

    internal Task Retry()
    {
      return this.download.main.EnqueueDownloadAsync([this.candidate, .. this.download.candidates.Where(this.IsOther)], this.download.destination, this.download.id, this.download.browseStatus);
    }

    internal bool IsOther(WpnLookup other) => other != this.candidate;
  }

  /// <summary>
  /// Progress callback for a paired transfer; updates pass only while pairing is set.
  /// </summary>
  private sealed class PairedProgress
  {
    public bool pairing;

    public DownloadProgress download;

    internal void OnProgress(uint received)
    {
      // Updates are ignored after cancellation and unless the count moves past bytes, so a
      // repeated or stale count never moves the percentage back.
      if (!this.pairing || this.download.stop.IsCancellationRequested || received <= this.download.bytes)
        return;
      this.download.ReportFirstData();
      this.download.bytes = received;
      // Integer percent of the file size: 512,000 of 2,048,000 bytes shows 25%.
      this.download.ShowStatus($"Receiving · {this.download.bytes * 100UL / this.download.file.Number}%", true);
    }
  }

  private sealed class SourceProgress
  {
    public bool running;

    public CancellationTokenSource sourceStop;

    public WpnLookup candidate;

    public DownloadProgress download;

    internal void OnProgress(uint received)
    {
      // Gated like the paired callback, but on this source's own stop token.
      if (!this.running || this.sourceStop.IsCancellationRequested || received <= this.download.bytes)
        return;
      this.download.ReportFirstData();
      this.download.bytes = received;
      // Math.Max keeps a zero-size source from dividing by zero.
      this.download.ShowStatus($"Receiving · {received * 100UL / Math.Max(1U, this.candidate.Number)}%", true);
      // The source row's cancel uses this source's token, so stopping it ends only this source.
      this.download.ShowSource(this.candidate, "Receiving…", true, this.sourceStop.Cancel);
    }

    internal void OnRetryDelay(TimeSpan delay)
    {
      if (!this.running || this.sourceStop.IsCancellationRequested)
        return;
      // The "0" format rounds to whole seconds, so a delay of 4.6 seconds reads "Retrying in 5
      // seconds…".
      string status = $"Retrying in {delay.TotalSeconds:0} seconds…";
      this.download.ShowStatus(status, true);
      this.download.ShowSource(this.candidate, status, true, this.sourceStop.Cancel);
    }

    internal void OnQueued(ushort position)
    {
      if (!this.running || this.sourceStop.IsCancellationRequested)
        return;
      // The position is shown with thousands grouping, such as position 1,024.
      string status = $"Queued at source · position {position:N0}";
      this.download.ShowStatus(status, true);
      this.download.ShowSource(this.candidate, status, true, this.sourceStop.Cancel);
    }
  }

  // The constructor's controls and state that the toolbar, room strip and transfer meter
  // handlers read after construction.
    public ToolTip roomTips;

    public MainPage lastChatPage;

    public Dictionary<MainPage, CheckBox> roomSelectors;

    public FlowLayoutPanel roomStrip;

    internal void DisposeRoomTips(object c, EventArgs e) => this.roomTips.Dispose();

    public Button chat;

    public MainPage libraryPage;

    public MainPage searchPage;

    public System.Windows.Forms.Timer diagnosticHeartbeat;

    public ToolTip diagnosticsPathTip;

    public Panel networkContent;

    public Panel networkPage;

    public Panel top;

    public FlowLayoutPanel secondaryActions;

    public FlowLayoutPanel toolbar;

    public Button bandwidthButton;

    public System.Windows.Forms.Timer transferMeter;
}
