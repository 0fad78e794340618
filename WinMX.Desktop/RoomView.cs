/*
 * Hosts one chat room as a WinForms control. ConnectAsync runs a RoomSession whose message
 * callback feeds OnMessage. OnMessage keeps the users set, the typing map and the departure map
 * current, writes timestamped coloured lines to the transcript, and queues roster rebuilds that
 * RefreshRoster performs later on the UI thread. Outgoing text from SendAsync, the menus and the
 * host all goes through SendCommandAsync, which allows one send at a time and cancels the
 * connection when the transport fails. Two timers share this state: one expires remote typing
 * marks and sends this user's own typing state, the other reveals exits that no room notice
 * confirmed. The closing flag, set to true only in Dispose, makes late callbacks and sends leave
 * the UI alone.
 */
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using WinMX.Core;
using ElleTix.MediaDetails;

namespace WinMX.Desktop;

/// <summary>A native client-hosted WinMX chat channel.</summary>
internal sealed partial class RoomView : UserControl
{
    /// <summary>
    /// Full room address as given. ConnectAsync takes the room name from the text before its last
    /// underscore, and RoomDisplayName reuses the suffix from that underscore onward.
    /// </summary>
    private readonly string roomAddress;
    /// <summary>
    /// Owner-drawn roster: DrawParticipant paints every sub-item, and RefreshRoster rebuilds all
    /// rows from the users set.
    /// </summary>
    private readonly ListView participants = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.Black,
        ForeColor = Color.White,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        OwnerDraw = true,
    };
    /// <summary>
    /// Topic bar, cleared and refilled run by run on each type 300 message.
    /// </summary>
    private readonly RichTextBox topic = new()
    {
        Dock = DockStyle.Top,
        Height = 30,
        ReadOnly = true,
        TabStop = false,
        Multiline = false,
        BackColor = Color.FromArgb(231, 239, 247),
        ForeColor = Color.Black,
    };
    private readonly Label roomTitle = new()
    {
        Dock = DockStyle.Top,
        Height = 34,
        Padding = new Padding(8, 0, 8, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI Semibold", 11F),
        AutoEllipsis = true,
    };
    private readonly ChatTranscript transcript = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        DetectUrls = false,
        BackColor = Color.Black,
        ForeColor = Color.White,
    };
    /// <summary>
    /// The composer stays disabled until a type 102 message arrives. Its 230-character MaxLength
    /// matches the limit that SendAsync, InsertColour and PrepareCommand apply themselves.
    /// </summary>
    private readonly SpellCheckedComposer message = new(RoomSession.PrepareChatText)
    {
        Dock = DockStyle.Fill,
        Enabled = false,
        MaxLength = 230,
    };
    /// <summary>
    /// Name as entered, replaced by ApplyIdentityAsync. Each join attempt derives its login name
    /// from it again.
    /// </summary>
    private string screenName;
    private readonly ConnectionType lineSpeed;
    /// <summary>
    /// Guard that lets only one SendCommandAsync write at a time; a call made while one is in
    /// flight returns false and sends nothing.
    /// </summary>
    private bool sending;
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Text = "Preparing to join channel." };
    /// <summary>
    /// Current roster. Updates remove the matching entry and add the new object rather than
    /// changing it in place.
    /// </summary>
    private readonly HashSet<Participant> users = [];
    /// <summary>
    /// Non-null from the start of ConnectAsync until its finally block. Cancelling it ends the
    /// session. RejoinAsync and the command menu read it as "joined or joining".
    /// </summary>
    private CancellationTokenSource? connection;
    private RoomSession? session;
    private bool closing;
    private readonly Func<WpnRecipient?> getNetworkIdentity;
    private readonly Func<Task<uint>> getSharedFileCount;
    /// <summary>
    /// Last shared file count passed to ApplyIdentityAsync; it is sent with each join and rename.
    /// </summary>
    private uint announcedFileCount;
    private readonly Action<string> logJoin;
    private string? roomServer;
    private string? timestampFormat;
    private readonly bool hosted;
    private bool notifyMentions;
    /// <summary>
    /// Started only by ShowHostNotice for recognised servers. Every 500 ms it runs
    /// UpdateTypingAsync.
    /// </summary>
    private readonly System.Windows.Forms.Timer typingTimer = new() { Interval = 500 };
    /// <summary>
    /// Maps a participant name to the TickCount64 deadline of that person's typing mark. Names are
    /// compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, long> typingUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Up to 50 sent lines that are not commands, oldest first.
    /// </summary>
    private readonly List<string> messageHistory = [];
    /// <summary>
    /// -1 means the user is not browsing history; otherwise it is an index into messageHistory.
    /// </summary>
    private int historyPosition = -1;
    private string historyDraft = "";
    /// <summary>
    /// False until a typing write has completed, so the first timer tick after joining always sends
    /// a state.
    /// </summary>
    private bool typingRegistered;
    private bool typingSent;
    /// <summary>
    /// Allows one typing write at a time; ticks that arrive during a write return early.
    /// </summary>
    private bool typingWritePending;
    /// <summary>
    /// Tick of the last composer edit. NavigateHistory sets it to zero so recalled text does not
    /// count as typing.
    /// </summary>
    private long lastEdit;
    private long lastTypingSend;
    /// <summary>
    /// True from each connect until the first topic arrives, so only that first topic is copied
    /// into the transcript.
    /// </summary>
    private bool initialTopic;
    public event Action<WpnRecipient>? PrivateRecipientSelected;
    public event Action<WpnRecipient>? DirectChatRequested;
    public event Action<Participant>? HotlistRequested;
    public event Action<string>? IgnoreRequested;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string, bool>? IsIgnored { get; set; }
    public event Action? HotlistRefreshRequested;
    internal IEnumerable<Participant> Participants => users;
    public event Action<WpnRecipient, bool>? LookupRequested;
    public event Action? ExitRequested;
    public event Action<string>? RedirectRequested;
    public event Action<WpnChannel>? FavouriteRequested;
    /// <summary>
    /// Set by ConnectAsync by matching the failure message text; the caller reads it after the join
    /// ends.
    /// </summary>
    internal bool JoinNameInUse { get; private set; }
    internal bool JoinEndpointUnreachable { get; private set; }
    internal event Func<string, string>? StartupRoomRequested;
    /// <summary>
    /// The host line is written once for the life of the view; rejoining does not reset this flag.
    /// </summary>
    private bool hostNoticeShown;
    private bool elleTixServer;
    private bool serverSendsEntryNotices;
    /// <summary>
    /// The name this client joined as. OnMessage follows renames of it, and OwnRank looks it up in
    /// the roster.
    /// </summary>
    private string? loginIdentity;
    /// <summary>
    /// Identity given while the join is still pending. The next join attempt uses it, or it is
    /// applied by rename once type 102 arrives.
    /// </summary>
    private WpnRecipient? identityDuringJoin;
    /// <summary>
    /// RoomRank.None whenever this client's own name is not in the roster.
    /// </summary>
    private RoomRank OwnRank => users.FirstOrDefault(person => person.Name == loginIdentity)?.Rank ?? RoomRank.None;
    /// <summary>
    /// Participant named by a transcript notice under a right click. While set, it takes precedence
    /// over the list selection in MenuParticipant.
    /// </summary>
    private Participant? noticeParticipant;
    /// <summary>
    /// Keyed by plain name. Pairs the departure packet (type 115) with a textual "has left the
    /// room." notice so each exit is shown once.
    /// </summary>
    private readonly Dictionary<string, Departure> departed = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer departureTimer = new() { Interval = 250 };
    /// <summary>
    /// ShowAfter is the tick from which the timer may show the exit; Shown records that its line
    /// has been written.
    /// </summary>
    private sealed record Departure(Participant Participant, long ShowAfter, bool Shown);
    private bool rosterRefreshQueued;
    /// <summary>
    /// Selection to restore at the next rebuild. When several refreshes are queued before one runs,
    /// the latest call wins.
    /// </summary>
    private Participant? pendingRosterSelection;
    /// <summary>
    /// Created by Disconnect and completed in ConnectAsync's finally block. RejoinAsync awaits it
    /// so a new join starts only after the old session has ended.
    /// </summary>
    private TaskCompletionSource? disconnectCompleted;
    private Participant? MenuParticipant => noticeParticipant ?? SelectedParticipant;
    private Participant? SelectedParticipant => participants.SelectedItems.Count > 0
        ? participants.SelectedItems[0].Tag as Participant
        : null;
    /// <summary>
    /// Admin actions require a joined room, a hosted or ElleTix server, and Co or Operator rank.
    /// </summary>
    private bool CanAdminister => message.Enabled
        && (hosted || elleTixServer)
        && OwnRank is RoomRank.Co or RoomRank.Operator;

    /// <summary>
    /// Builds the layout, menus and handlers but does not connect; the caller must start
    /// ConnectAsync. canLookUpPeers is consulted only when the participant menu opens.
    /// </summary>
    public RoomView(string address, string userName, ConnectionType selectedSpeed, Func<WpnRecipient?> getNetworkIdentity, Func<bool> canLookUpPeers, Func<Task<uint>> getSharedFileCount, Action<string> diagnostic, bool hosted = false)
    {
        Dock = DockStyle.Fill;
        this.getNetworkIdentity = getNetworkIdentity;
        this.hosted = hosted;
        this.getSharedFileCount = getSharedFileCount;
        logJoin = diagnostic;
        // Shows the address until the server sends a type 301 rename. OnPeerNetwork strips a
        // trailing hexadecimal id.
        roomTitle.Text = OnPeerNetwork(address);
        roomAddress = address;
        screenName = userName;
        lineSpeed = selectedSpeed;
        Font = new Font("Segoe UI", 10F);
        transcript.Font = new Font("Tahoma", 10.5F, FontStyle.Regular);
        // Only the rows are custom drawn; headers keep the default look.
        participants.DrawColumnHeader += (_, args) => args.DrawDefault = true;
        participants.Columns.Add("User", 130); participants.Columns.Add("Files", 56, HorizontalAlignment.Right); participants.Columns.Add("Speed", 82);
        participants.DrawSubItem += DrawParticipant;
        // The name column takes whatever width the Files and Speed columns leave. For example, a
        // 300-pixel client with a 17-pixel scrollbar gives 300 - 56 - 82 - 17 = 145, and it never
        // drops below 65.
        participants.SizeChanged += (_, _) => participants.Columns[0].Width = Math.Max(65, participants.ClientSize.Width - participants.Columns[1].Width - participants.Columns[2].Width - SystemInformation.VerticalScrollBarWidth);

        // Three rows: the split chat area takes all spare height, then the entry row, then the
        // status line.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);
        var roomArea = new Panel { Dock = DockStyle.Fill };
        var entry = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3 };
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        message.PasteTrimmed += (_, _) =>
            status.Text = $"Pasted what fits. Room messages allow {message.MaxLength} characters.";
        entry.Controls.Add(message, 0, 0);
        var commands = BuildCommands();
        var commandButton = new Button { Text = "Commands", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 0, 0, 0) };
        var exitButton = new Button { Text = "Exit Channel", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 0, 0, 0) };
        commandButton.ContextMenuStrip = commands;
        // The command menu opens above and to the left of the button's right edge.
        commandButton.Click += (_, _) => commands.Show(commandButton, new Point(commandButton.Width, 0), ToolStripDropDownDirection.AboveLeft);
        exitButton.Click += (_, _) => ExitRequested?.Invoke();
        entry.Controls.Add(commandButton, 1, 0); entry.Controls.Add(exitButton, 2, 0);
        // The transcript is added before the title and topic bars, so it fills the space those
        // Top-docked bars leave. The title, added last, sits above the topic.
        roomArea.Controls.Add(transcript); layout.Controls.Add(entry, 0, 1); roomArea.Controls.Add(topic); roomArea.Controls.Add(roomTitle);
        // Panel2 holds the roster and keeps its width when the container resizes; the chat side
        // absorbs the change.
        var roomSplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Size = new Size(750, 300), FixedPanel = FixedPanel.Panel2,
            SplitterWidth = 6, SplitterDistance = 374, Panel1MinSize = 160,
            Panel2MinSize = 250, BackColor = SystemColors.ControlDark,
        };
        roomSplit.Panel1.BackColor = roomSplit.Panel2.BackColor = SystemColors.Control;
        roomSplit.Panel1.Controls.Add(roomArea); roomSplit.Panel2.Controls.Add(participants);
        roomSplit.SplitterMoving += (_, args) =>
        {
            // Refuses a drag that would make the right side wider than 390 pixels. For example, at
            // a width of 800 the splitter may not go left of 800 - 6 - 390 = 404.
            if (args.SplitX < roomSplit.ClientSize.Width - roomSplit.SplitterWidth - 390) args.Cancel = true;
        };
        // Applies the same 390-pixel cap after a move or a resize, by pushing the splitter right
        // when needed.
        void limitParticipantWidth()
        {
            var left = roomSplit.ClientSize.Width - roomSplit.SplitterWidth - 390;
            if (roomSplit.SplitterDistance < left) roomSplit.SplitterDistance = left;
        }
        roomSplit.SplitterMoved += (_, _) => limitParticipantWidth();
        roomSplit.SizeChanged += (_, _) => limitParticipantWidth();
        layout.Controls.Add(roomSplit, 0, 0);
        var participantMenu = new ContextMenuStrip();
        // A private message needs a participant with a non-zero address and port and a non-null
        // network identity. Opening disables the item otherwise, but the click checks these again.
        var privateAction = participantMenu.Items.Add("Send private message", null, (_, _) =>
        {
            var person = MenuParticipant;
            if (person is not null && person.PrimaryAddress != 0 && person.PrimaryPort != 0 && getNetworkIdentity() is not null)
                PrivateRecipientSelected?.Invoke(new WpnRecipient(person.Name, person.PrimaryAddress, person.PrimaryPort));
        });
        var chatAction = participantMenu.Items.Add("Chat", null, (_, _) =>
        {
            var person = MenuParticipant;
            if (person is not null && person.PrimaryAddress != 0 && person.PrimaryPort != 0 && getNetworkIdentity() is not null)
                DirectChatRequested?.Invoke(new WpnRecipient(person.Name, person.PrimaryAddress, person.PrimaryPort));
        });
        // A left double-click on a row follows the same rule as the "Send private message" item.
        participants.MouseDoubleClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left && participants.HitTest(args.Location).Item?.Tag is Participant person
                && person.PrimaryAddress != 0 && person.PrimaryPort != 0 && getNetworkIdentity() is not null)
                PrivateRecipientSelected?.Invoke(new WpnRecipient(person.Name, person.PrimaryAddress, person.PrimaryPort));
        };
        var whoisAction = participantMenu.Items.Add("Whois", null, (_, _) => RequestLookup(false));
        var browseAction = participantMenu.Items.Add("Browse files", null, (_, _) => RequestLookup(true));
        participantMenu.Items.Add("Add to Hotlist", null, (_, _) => { if (MenuParticipant is { } person) HotlistRequested?.Invoke(person); });
        var ignoreAction = participantMenu.Items.Add("Ignore", null, (_, _) => { if (MenuParticipant is { } person) IgnoreRequested?.Invoke(person.Name); });
        participantMenu.Items.Add("Copy full username", null, (_, _) =>
        {
            // Copies the name with its colour codes stripped.
            if (MenuParticipant is { } person) Clipboard.SetText(PlainName(person));
        });
        participantMenu.Items.Add("Private messaging availability…", null, (_, _) =>
            MessageBox.Show(this, $"Room server: {roomServer ?? "Unidentified"}." + Environment.NewLine + Environment.NewLine +
                "Private messages require the separate WPN connection. A user must have a network address to receive one.",
                "Private messaging", MessageBoxButtons.OK, MessageBoxIcon.Information));
        var moderation = new ToolStripMenuItem("Room admin");
        participantMenu.Items.Add(moderation);
        // The target is re-resolved to the current roster entry, so rank checks use the latest
        // update rather than a stale menu reference. The returned function refreshes these items
        // and reports whether any is usable.
        var refreshModeration = AddParticipantActions(moderation.DropDownItems, null,
            () => MenuParticipant is { } target ? users.FirstOrDefault(person => person.SameIdentity(target)) : null);
        participantMenu.Opening += (_, args) =>
        {
            // When the menu opens from the roster, a participant remembered from an earlier
            // transcript click is dropped so the list selection applies.
            if (participantMenu.SourceControl != transcript) noticeParticipant = null;
            // With nobody selected or clicked, the menu does not open at all.
            args.Cancel = MenuParticipant is null;
            var target = MenuParticipant;
            var addressed = target is not null && target.PrimaryAddress != 0 && target.PrimaryPort != 0;
            privateAction.Enabled = chatAction.Enabled = addressed && getNetworkIdentity() is not null;
            whoisAction.Enabled = browseAction.Enabled = addressed && canLookUpPeers();
            if (target is not null) ignoreAction.Text = IsIgnored?.Invoke(target.Name) == true ? "Stop ignoring" : "Ignore";
            moderation.Visible = CanAdminister;
            // Room admin stays visible to admins but is disabled when the target allows none of
            // make-admin, remove-admin or kick.
            moderation.Enabled = refreshModeration();
        };
        Disposed += (_, _) => participantMenu.Dispose();
        departureTimer.Tick += (_, _) => ShowPendingDepartures();
        // The reset is posted to run after current event processing and is skipped if the menu has
        // been opened again by then.
        participantMenu.Closed += (_, e) =>
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() =>
            {
                if (!participantMenu.Visible) noticeParticipant = null;
            }));
        };
        participants.ContextMenuStrip = participantMenu;
        // A right click on the transcript opens the participant menu only when the character under
        // the mouse belongs to a participant notice.
        transcript.MouseUp += (_, args) =>
        {
            if (args.Button != MouseButtons.Right || transcript.TextLength == 0) return;
            noticeParticipant = transcript.ParticipantAt(transcript.GetCharIndexFromPosition(args.Location));
            if (noticeParticipant is not null) participantMenu.Show(transcript, args.Location);
        };
        // A right click first selects the row under the mouse so the menu acts on it. A click on
        // empty space leaves nothing selected, and Opening then cancels.
        participants.MouseDown += (_, args) =>
        {
            if (args.Button == MouseButtons.Right)
            {
                noticeParticipant = null;
                participants.SelectedItems.Clear();
                var item = participants.GetItemAt(args.X, args.Y);
                if (item is not null) item.Selected = true;
            }
        };
        layout.Controls.Add(status, 0, 2); status.MinimumSize = new Size(0, 25);
        message.TextChanged += (_, _) => lastEdit = Environment.TickCount64;
        // History callback from the composer; NavigateHistory returns false when there is nothing
        // to navigate.
        message.NavigateHistory = NavigateHistory;
        // Fire-and-forget: SendCommandAsync reports its own errors in the status line.
        message.SubmitRequested += (_, _) => _ = SendAsync();
        typingTimer.Tick += (_, _) => _ = UpdateTypingAsync();
    }

    /// <summary>
    /// Column 0 draws the name as coloured runs with typing and admin prefixes. Other columns draw
    /// their plain text.
    /// </summary>
    private void DrawParticipant(object? sender, DrawListViewSubItemEventArgs args)
    {
        if (args.Item is not { } item || args.SubItem is not { } subItem) return;
        // Selected rows take the highlight brush; every other row is painted black.
        args.Graphics.FillRectangle(item.Selected ? SystemBrushes.Highlight : Brushes.Black, args.Bounds);
        var bounds = Rectangle.Inflate(args.Bounds, -3, 0);
        var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        if (args.ColumnIndex != 0)
        {
            if (args.ColumnIndex == 1) flags |= TextFormatFlags.Right;
            // Files is right-aligned. Speed uses the ForeColor RefreshRoster chose; other columns
            // are drawn in white.
            TextRenderer.DrawText(args.Graphics, subItem.Text, Font, bounds, args.ColumnIndex == 2 ? subItem.ForeColor : Color.White, flags | TextFormatFlags.EndEllipsis);
            return;
        }
        if (item.Tag is not Participant person) return;
        // The name is drawn from its parsed colour runs, not from item.Text, which holds the plain
        // label used for change detection.
        var runs = ChatColours.Parse(person.Name);
        if (typingUntil.ContainsKey(person.Name))
        {
            // The typing colour alternates every 850 ms. For example, tick 1700 / 850 = 2, which
            // is even, so the first colour is used. Repaints come from RefreshTypingLabels on
            // typing-timer ticks.
            var typingColour = (uint)(Environment.TickCount64 / 850 % 2 == 0 ? 0xffdb55 : 0xffffff);
            runs = runs.Select(run => run with { Rgb = typingColour }).Prepend(new("Typing…  ", 0xffdb55));
        }
        // Prepended after the typing prefix, so the order is "@ ", then "Typing…  ", then the
        // name, as in ParticipantLabel.
        if (person.IsAdmin)
            runs = runs.Prepend(new("@ "));
        foreach (var run in runs)
        {
            // Drawing stops once the column is full; the last fragment is clipped to the remaining
            // width.
            if (bounds.Width <= 0) break;
            var size = TextRenderer.MeasureText(args.Graphics, run.Text, Font, Size.Empty, flags);
            var fragment = new Rectangle(bounds.X, bounds.Y, Math.Min(size.Width, bounds.Width), bounds.Height);
            var foreground = run.Rgb is { } colour ? Color.FromArgb(unchecked((int)(0xff000000u | colour))) : Color.White;
            // An Rgb of zero becomes opaque black on the line above, so those runs get a white box
            // to stay visible on the black row.
            if (run.Rgb == 0) args.Graphics.FillRectangle(Brushes.White, fragment);
            TextRenderer.DrawText(args.Graphics, run.Text, Font, fragment, foreground, flags);
            // The next run is offset by the full measured width even when this fragment was
            // clipped.
            bounds.X += size.Width;
            bounds.Width -= size.Width;
        }
    }

    internal string ConnectionStatus => status.Text;

    /// <summary>Disconnects the active session without closing its tab.</summary>
    private void Disconnect()
    {
        var cancellation = connection;
        // Nothing to do when not connected or already cancelling, so a second call does not
        // replace the pending completion source.
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        // Continuations run asynchronously, so an awaiting RejoinAsync does not resume inside
        // ConnectAsync's finally block.
        disconnectCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        message.Enabled = false;
        status.Text = "Disconnecting…";
        // Cancellation ends RunAsync; ConnectAsync's finally block then clears the session and
        // completes disconnectCompleted.
        cancellation.Cancel();
    }

    internal async Task RejoinAsync()
    {
        // A room still joined, or still joining, is left as it is: a second join would be refused
        // as a name already in the room and lose hold of the first.
        if (connection is { IsCancellationRequested: false }) return;
        // When a Disconnect is still finishing, waits for the old session's cleanup; otherwise it
        // joins at once.
        var completed = disconnectCompleted;
        if (completed is not null) await completed.Task;
        await ConnectAsync(preserveTranscript: true);
    }

    /// <summary>
    /// Runs one whole session and returns only after it ends or fails. accepted runs on each type
    /// 102 message, and startupPassword goes straight to the session.
    /// </summary>
    public async Task ConnectAsync(Action? accepted = null, bool preserveTranscript = false, string? startupPassword = null)
    {
        string? admissionNotice = null;
        var failed = false;
        try
        {
            CancellationTokenSource stop;
            string phase;
            // A malformed address makes Endpoint or the slice below throw an exception that the
            // outer catch reports.
            var endpoint = RoomAddress.Endpoint(roomAddress);
            var roomName = roomAddress[..roomAddress.LastIndexOf('_')];
            MusicRoomId = RoomIdentity(roomAddress);
            // A new token source for each connect. The local stop keeps callbacks on this
            // session's token even after the field is cleared.
            connection = stop = new();
            initialTopic = true;
            closing = false;
            JoinNameInUse = false;
            JoinEndpointUnreachable = false;
            status.Text = $"Connecting to {roomName}…";
            // phase follows the session's progress callback and tells the message callback whether
            // the join is still awaiting acceptance.
            phase = status.Text;

            if (!preserveTranscript) transcript.ResetConversation();
            // Set by any room message. Once the server has replied, a FormatException no longer
            // moves on to further retries.
            var roomReplied = false;
            // WinMX can close the first socket while it decides which
            // join-packet framing the host expects. Try the established
            // MPX-wrapped form first, then the raw single-byte fallback.
            async Task SessionAttempt(bool singleByteVersion)
            {
                // Recomputed on every attempt, so a name changed by ApplyIdentityAsync takes
                // effect on the retry.
                var login = WinMX.Core.ChatUsername.ForLogin(screenName.Trim());
                // A pending identity is used by exactly one attempt, then cleared.
                var startupIdentity = identityDuringJoin ?? getNetworkIdentity();
                identityDuringJoin = null;
                loginIdentity = startupIdentity?.Name ?? login;
                // Each attempt gets a new session and cipher, so no framing state carries over
                // from a failed attempt.
                session = new RoomSession(new WinMxChatCipher(), "ElleTix v1.0 Preview 23");
                await session.RunAsync(endpoint, roomName, login,
                    item =>
                    {
                        roomReplied = true;
                        // Only type 210/211 text that arrives while the join waits for acceptance
                        // counts as an admission notice. After a part during that wait, the finally
                        // block shows it in place of "Disconnected."
                        if (phase == "Waiting for the room to accept the join" &&
                            item.Type is 210 or 211)
                        {
                            var notice = string.Concat(ChatColours.Parse(item.Text)
                                .Select(run => run.Text)).Trim();
                            if (notice.Length > 0) admissionNotice = notice;
                        }
                        // Once the room accepts the join, the wait and its notice are over.
                        if (item.Type == 102) { phase = "Joined room"; admissionNotice = null; }
                        OnMessage(item);
                        // Acceptance actions run only for type 102 and only while the view is
                        // open: a rename queued during the join is applied, then the caller is
                        // told.
                        if (!closing && item.Type == 102)
                        {
                            if (identityDuringJoin is { } requestedIdentity)
                            {
                                identityDuringJoin = null;
                                _ = ApplyIdentityAsync(screenName, requestedIdentity);
                            }
                            accepted?.Invoke();
                        }
                    }, stop.Token, lineSpeed,
                    step => { phase = step; if (!closing) status.Text = $"{step}…"; }, startupIdentity,
                    announcedFileCount, singleByteVersion, startupPassword);
            }

            // The first attempt tries the wrapped form, then the single-byte form. Retries use the
            // single-byte form, bounded by the count of alternate endpoints. With two alternates
            // this makes six attempts; the last FormatException then reaches the outer catch.
            async Task ConnectAttempt(int numericRetry)
            {
                try { await SessionAttempt(numericRetry > 0); }
                catch (FormatException)
                {
                    try { await SessionAttempt(true); }
                    catch (FormatException) when (!roomReplied && numericRetry < RoomAddress.AlternateEndpoints(roomAddress).Count)
                    {
                        await ConnectAttempt(numericRetry + 1);
                    }
                }
            }

            // A SocketException from any attempt is reported here with the endpoint. Other listed
            // failures go to the outer catch.
            try { await ConnectAttempt(0); }
            catch (SocketException)
            {
                failed = true;
                if (!closing)
                {
                    JoinEndpointUnreachable = true;
                    status.Text = $"Unable to reach {roomName} at {endpoint.Address}:{endpoint.Port}.";
                    Append(status.Text, 0xff0000);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or FormatException or ArgumentOutOfRangeException)
        {
            failed = true;
            if (!closing)
            {
                // Both flags come from the exception text. The caller reads them after
                // ConnectAsync returns.
                JoinNameInUse = exception.Message.Contains("already entered", StringComparison.OrdinalIgnoreCase);
                JoinEndpointUnreachable = exception.Message.Contains("Unable to reach", StringComparison.OrdinalIgnoreCase);
                status.Text = exception.Message;
                Append(exception.Message, 0xff0000);
            }
        }
        finally
        {
            // The session is over here. A part shows that the room was left; a failed join, or a
            // failed send that ended the session, keeps its error for the caller to read.
            if (!closing && connection is not null && !failed && disconnectCompleted is not null)
                status.Text = admissionNotice ?? "Disconnected.";
            // Cleared so RejoinAsync, the menus and the music properties all see the view as
            // disconnected.
            connection = null;
            session = null;
            // Releases a RejoinAsync waiting on this session's end.
            disconnectCompleted?.TrySetResult();
            disconnectCompleted = null;
            if (!closing)
            {
                message.Enabled = false;
            }
        }
    }

    /// <summary>
    /// Handles every room message. Any message carrying a user first updates the roster, departures
    /// and typing marks, then the message type selects the transcript or UI action.
    /// </summary>
    private void OnMessage(RoomMessage item)
    {
        if (closing) return;
        if (item.User is { } user)
        {
            // PreviousUser marks a rename or update: the old identity is removed and the new one
            // added.
            var replaced = item.PreviousUser ?? user;
            // Follows a rename of this client so OwnRank keeps finding it.
            if (item.PreviousUser?.Name == loginIdentity) loginIdentity = user.Name;
            var alreadyPresent = users.FirstOrDefault(person => person.SameIdentity(replaced));
            // The removal count shows whether the user was already listed; a user who was not
            // listed is treated as a new arrival.
            var removedPresence = users.RemoveWhere(person => person.SameIdentity(replaced)) > 0;
            // A departure (type 115) is held for one timer interval (250 ms). A matching "has left
            // the room." notice arriving in that window is shown in its place, with the
            // participant attached.
            if (item.Type == 115)
            {
                // Matching /part notices use the final Disconnect packet as an exit witness.
                var participant = alreadyPresent ?? user;
                var key = PlainName(participant);
                // A name already recorded keeps its original record and time.
                if (!departed.ContainsKey(key))
                {
                    RememberDeparture(key, new(participant, Environment.TickCount64 + departureTimer.Interval, false));
                    departureTimer.Start();
                }
            }
            else if (!removedPresence) departed.Remove(PlainName(user));
            // Entry lines are made up from join packets only on servers not known to send their
            // own entry notices, and only for users not already listed.
            if (!hosted && !elleTixServer && !serverSendsEntryNotices && !removedPresence && item.Type is 111 or 114 or 118)
            {
                var name = string.Concat(ChatColours.Parse(user.Name).Select(run => run.Text));
                var text = $"{name} ({ConnectionTypes.DisplayName(user.Speed)} {user.Files} files) has entered";
                AppendParticipantNotice(text, user, name.Length, 0x00ff00);
                logJoin($"Displayed room entry from join packet {item.Type}.");
            }
            // Any non-departure update clears that user's typing mark, except a rename that keeps
            // the same name.
            if (item.Type != 115 && item.PreviousUser?.Name != user.Name)
                typingUntil.Remove(replaced.Name);
            if (!hosted && !elleTixServer && !serverSendsEntryNotices && item.PreviousUser is { } previous && previous.Name != user.Name)
            {
                var old = string.Concat(ChatColours.Parse(previous.Name).Select(run => run.Text));
                var current = string.Concat(ChatColours.Parse(user.Name).Select(run => run.Text));
                Append($"{ChatUsername.ScreenName(old)} has changed their username to {ChatUsername.ScreenName(current)}.", 0x00ff00);
            }
            // Departed users are not added back; everyone else is added under their new identity.
            if (item.Type != 115) users.Add(user);
            // While a rebuild is queued the list is stale, so the pending selection is the current
            // one.
            var selected = rosterRefreshQueued ? pendingRosterSelection : SelectedParticipant;
            // The selection follows an updated user to the new entry; a selected user who leaves
            // is deselected.
            if (selected?.SameIdentity(replaced) == true)
                selected = item.Type == 115 ? null : user;
            QueueRosterRefresh(selected);
        }
        switch (item.Type)
        {
            // A redirect is honoured only if a handler exists and the target is a public room. It
            // is posted to run outside this callback and checks closing again before running.
            case 400 when RedirectRequested is { } redirect && RoomAddress.IsPublicRoom(item.Text):
                status.Text = $"Redirecting to {item.Text[..item.Text.LastIndexOf('_')]}…";
                BeginInvoke(() => { if (!closing) redirect(item.Text); });
                return;
            // The join is accepted: sending is enabled.
            case 102:
                status.Text = "Joined room.";
                message.Enabled = true;
                return;
            // Typing notices refresh a six-second deadline, or clear it. The speaker is matched by
            // FindTypingParticipant, which ignores ambiguous names.
            case 32320 when item.Speaker is not null && item.Typing is { } typing && FindTypingParticipant(item.Speaker) is { } speaker:
                if (typing) typingUntil[speaker.Name] = Environment.TickCount64 + 6000;
                else typingUntil.Remove(speaker.Name);
                RefreshTypingLabels();
                return;
            // The chat text is the speaker name, two separator characters, then the body.
            case 201 when item.Speaker is { } speakerName:
            {
            var speaker = ChatUsername.ScreenName(speakerName);
            // For servers whose host notice starts with this prefix, the full speaker name is
            // shown; otherwise only the screen name.
            var displayed = roomServer?.StartsWith("Raps MX Server - RMXS ", StringComparison.Ordinal) == true
                ? speakerName : speaker;
            var body = item.Text.Substring(speakerName.Length + 2);
            var runs = ChatColours.Parse(body).ToArray();
            var prose = string.Concat(runs.Select(run => run.Text));
            // WinMXv2's Music Plugin feature sends this exact prose as ordinary chat.
            if (runs.FirstOrDefault()?.Rgb == 0x00FF00 &&
                    (prose.StartsWith("Now playing: ", StringComparison.Ordinal) ||
                    prose.Equals($"{speaker} has enabled ElleTix Music Plugin.", StringComparison.Ordinal) ||
                    prose.Equals("has enabled ElleTix Music Plugin.", StringComparison.Ordinal)))
            {
                if (runs[0].Text.StartsWith("Now playing: ", StringComparison.Ordinal))
                    runs[0] = runs[0] with { Text = runs[0].Text["Now playing: ".Length..] };
                else if (prose == "has enabled ElleTix Music Plugin.")
                    runs[0] = runs[0] with { Text = $"{speaker} {runs[0].Text}" };
                transcript.AppendLine(Timestamp().Concat(runs));
            }
            else transcript.AppendLine(Timestamp()
                .Concat(ChatColours.Parse(displayed, 0xffff00))
                .Concat(ChatColours.Parse(item.Text[speakerName.Length..])));
            // When mention sounds are on, plays a sound if someone else's message body contains
            // this user's entered name, compared case-insensitively.
            var entered = ChatUsername.EnteredScreenName(screenName);
            if (notifyMentions && entered.Length > 0 && !speaker.Equals(entered, StringComparison.OrdinalIgnoreCase)
                && string.Concat(ChatColours.Parse(item.Text[(speakerName.Length + 2)..]).Select(run => run.Text))
                    .Contains(entered, StringComparison.OrdinalIgnoreCase))
                System.Media.SystemSounds.Asterisk.Play();
            return;
            }
            case 203:
                Append(item.Text, 0xff00ff);
                return;
            case 210: case 211:
            {
                var notice = string.Concat(ChatColours.Parse(item.Text).Select(run => run.Text));
                // A rename that only changes the id suffix is not shown.
                if (IsIdOnlyRenameNotice(notice)) return;
                if (notice.StartsWith("This channel is hosted on ", StringComparison.OrdinalIgnoreCase))
                {
                    ShowHostNotice(notice["This channel is hosted on ".Length..]);
                    return;
                }
                // ElleTix's versioned welcome handshake may use either opcode.
                if (notice.StartsWith("ElleTix Chat Server - ", StringComparison.Ordinal))
                    elleTixServer = true;
                // Entry and leave notices for a known participant are linked to that user;
                // anything else is appended as plain text.
                if (TryAppendParticipantNotice(item.Text, notice)) return;
                Append(item.Text); return;
            }
            // Rebuilds the topic run by run. Runs with a luma of 140 or more get a black
            // background to stay readable on the pale bar. For example, (255, 255, 0) gives
            // (299·255 + 587·255) / 1000 = 225, so it gets black.
            case 300:
                topic.Clear();
                var topicRuns = ChatColours.Parse(item.Text).ToArray();
                foreach (var run in topicRuns)
                {
                    topic.SelectionColor = run.Rgb is { } colour ? Color.FromArgb(unchecked((int)(0xff000000u | colour))) : topic.ForeColor;
                    var brightness = (299 * topic.SelectionColor.R + 587 * topic.SelectionColor.G + 114 * topic.SelectionColor.B) / 1000;
                    topic.SelectionBackColor = brightness >= 140 ? Color.Black : topic.BackColor;
                    topic.SelectedText = run.Text;
                }
                // Moves the caret back to the start so the topic is not left selected.
                topic.Select(0, 0);
                // The first topic after each connect is copied to the transcript. Runs with no
                // colour or with 0x000080 take the label's colour.
                if (initialTopic && topicRuns.Length > 0)
                {
                    // The transcript supplies the persistent label; the Topic bar remains its mutable source.
                    transcript.AppendLine(Timestamp().Append(new("Topic: ", 0x0000ff))
                        .Concat(topicRuns.Select(run => run.Rgb is null or 0x000080 ? run with { Rgb = 0x0000ff } : run)));
                }
                initialTopic = false;
                return;
            // A server room rename changes only the title; roomAddress stays as it was.
            case 301:
                roomTitle.Text = OnPeerNetwork(RoomDisplayName(item.Text));
                return;
            // Another form of host notice; blank text is ignored.
            case 39173:
                if (!string.IsNullOrWhiteSpace(item.Text)) ShowHostNotice(item.Text);
                return;
        }
    }

    /// <summary>
    /// Detects a rename notice whose old and new names share the same
    /// screen name and differ only in their id suffix.
    /// </summary>
    private static bool IsIdOnlyRenameNotice(string notice)
    {
        // Each separator is tried in turn; either one matching is enough.
        return IsIdOnlyRenameNotice(notice, " is now known as ")
            || IsIdOnlyRenameNotice(notice, " has changed their username to ");
    }

    private static bool IsIdOnlyRenameNotice(string notice, string separator)
    {
        // A separator that is missing, or at the very start, means the notice is not a rename.
        var separatorIndex = notice.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
        if (separatorIndex <= 0) return false;
        var oldName = notice[..separatorIndex];
        var currentName = notice[(separatorIndex + separator.Length)..];
        // The notice's closing period is not part of the new name.
        if (currentName.EndsWith('.')) currentName = currentName[..^1];
        var oldScreen = ChatUsername.ScreenName(oldName);
        var currentScreen = ChatUsername.ScreenName(currentName);

        // Each side must be its screen name plus exactly nine more characters, with the same
        // non-empty screen name. For example, "bob" followed by nine suffix characters has length
        // 12 on both sides.
        return oldName.Length == oldScreen.Length + 9
            && currentName.Length == currentScreen.Length + 9
            && oldScreen.Length > 0
            && oldScreen.Equals(currentScreen, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs on each typing-timer tick. It first expires remote typing marks, then decides whether
    /// to send this user's own typing state.
    /// </summary>
    private async Task UpdateTypingAsync()
    {
        var now = Environment.TickCount64;
        if (typingUntil.Count > 0)
        {
            foreach (var expired in typingUntil.Where(entry => entry.Value <= now).Select(entry => entry.Key).ToArray())
                typingUntil.Remove(expired);
            RefreshTypingLabels();
        }
        if (!message.Enabled || typingWritePending || session is not { } active || connection is not { } stop) return;
        var text = message.Text.TrimStart();
        // Typing means non-empty text that is not a command and was edited less than 3.5 seconds
        // ago. A zero lastEdit, set by NavigateHistory, never counts.
        var typing = text.Length > 0 && text[0] != '/' && lastEdit != 0 && now - lastEdit < 3500;
        // Sends on the first tick, on a change, or every two seconds while typing. For example, an
        // edit at 10000 with the last send at 10500: at tick 12600 it resends, since 2100 ≥ 2000;
        // at 13600 it sends "not typing" once, then stays quiet.
        if (typingRegistered && typing == typingSent && (!typing || now - lastTypingSend < 2000)) return;
        typingWritePending = true;
        try
        {
            await active.SendTypingAsync(typing, stop.Token);
            // Old writes can complete after a rejoin or close.
            if (session != active || closing) return;
            typingRegistered = true;
            typingSent = typing;
            lastTypingSend = now;
        }
        catch (Exception exception) when (exception is IOException or SocketException or InvalidOperationException or OperationCanceledException)
        {
            // The timer stays stopped after a failure, so neither side's typing state updates
            // until ShowHostNotice starts it again.
            if (session == active && !closing)
            {
                // Do not leave a stale indicator behind after a failed write.
                typingTimer.Stop();
                typingUntil.Clear();
                RefreshTypingLabels();
            }
        }
        finally { typingWritePending = false; }
    }

    /// <summary>
    /// Records the server name, turns on typing for recognised servers, and notes whether the
    /// server sends its own entry notices. The host line is written only once.
    /// </summary>
    private void ShowHostNotice(string server)
    {
        server = server.Trim();
        roomServer = server;
        if (server.StartsWith("Raps MX Server - RMXS", StringComparison.OrdinalIgnoreCase)
            || server.StartsWith("ElleTix Chat Server", StringComparison.OrdinalIgnoreCase)
            || server.Equals("RapsMX Server native demo", StringComparison.OrdinalIgnoreCase))
            typingTimer.Start();
        // RMXS/RWCS do not send structured arrival frames; their MOTD describes the room's general behaviour.
        if (server.StartsWith("Raps MX Server - RMXS ", StringComparison.Ordinal)
            || server.StartsWith("Raps WinMX Chat Server - RWCS ", StringComparison.Ordinal))
            serverSendsEntryNotices = true;
        if (server.StartsWith("ElleTix Chat Server ", StringComparison.Ordinal)) elleTixServer = true;
        if (hostNoticeShown) return;
        hostNoticeShown = true;
        transcript.AppendLine(Timestamp().Append(new("This channel is hosted on " + server, 0xff0000)));
    }

    /// <summary>
    /// Collapses many roster changes into one rebuild posted to the UI thread. Before the window
    /// handle exists, BeginInvoke cannot post, so it rebuilds at once.
    /// </summary>
    private void QueueRosterRefresh(Participant? selected)
    {
        pendingRosterSelection = selected;
        if (rosterRefreshQueued) return;
        if (!IsHandleCreated) { RefreshRoster(); return; }
        rosterRefreshQueued = true;
        BeginInvoke(RefreshRoster);
    }

    /// <summary>
    /// Rebuilds every row, ordered by rank (Co, Operator, Voice, everyone else), then by name
    /// case-insensitively. It keeps the scroll position and restores the pending selection.
    /// </summary>
    private void RefreshRoster()
    {
        rosterRefreshQueued = false;
        if (closing || IsDisposed) return;
        var selected = pendingRosterSelection;
        // The old top row index is clamped below, in case the list has shrunk.
        var topIndex = participants.Items.Count > 0 ? participants.TopItem?.Index ?? 0 : 0;
        participants.BeginUpdate();
        participants.Items.Clear();
        foreach (var person in users.OrderBy(person => person.Rank switch
        {
            RoomRank.Co => 0,
            RoomRank.Operator => 1,
            RoomRank.Voice => 2,
            _ => 3,
        }).ThenBy(person => person.Name, StringComparer.OrdinalIgnoreCase))
        {
            var speed = ConnectionTypes.DisplayName(person.Speed);
            var item = new ListViewItem([ParticipantLabel(person), person.Files.ToString("N0"), speed])
            {
                Tag = person,
                UseItemStyleForSubItems = false,
            };
            // DrawParticipant paints the Speed column with this ForeColor.
            item.SubItems[2].ForeColor = speed == "Unknown" ? FileListTheme.ShareRed : Color.LimeGreen;
            participants.Items.Add(item);
            if (person == selected) item.Selected = true;
        }
        if (participants.Items.Count > 0)
            participants.TopItem = participants.Items[Math.Min(topIndex, participants.Items.Count - 1)];
        participants.EndUpdate();
        // Lets the host update its hotlist from the new roster.
        HotlistRefreshRequested?.Invoke();
    }

    /// <summary>
    /// Tries the full name first. Otherwise it matches the plain name, but only if exactly one user
    /// has it; Take(2) is enough to detect a duplicate.
    /// </summary>
    private Participant? FindTypingParticipant(string name)
    {
        if (users.FirstOrDefault(person => person.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } exact)
            return exact;
        // Raps 0xfc can whisper only the screen name; never guess between duplicates.
        var plainName = string.Concat(ChatColours.Parse(name).Select(run => run.Text));
        var matches = users.Where(person => PlainName(person).Equals(plainName, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    /// <summary>
    /// Plain-text form of what DrawParticipant paints. RefreshTypingLabels compares it against
    /// item.Text to find changed rows.
    /// </summary>
    private string ParticipantLabel(Participant person)
    {
        var prefix = person.IsAdmin ? "@ " : "";
        if (typingUntil.ContainsKey(person.Name)) prefix += "Typing…  ";
        return prefix + LegacyRoomText.Display(PlainName(person));
    }

    /// <summary>
    /// Updates only the labels that changed, then invalidates the list so the flashing typing
    /// colour repaints.
    /// </summary>
    private void RefreshTypingLabels()
    {
        foreach (ListViewItem item in participants.Items)
            if (item.Tag is Participant person && item.Text != ParticipantLabel(person))
                item.Text = ParticipantLabel(person);
        participants.Invalidate();
    }

    private static string PlainName(Participant person) =>
        string.Concat(ChatColours.Parse(person.Name).Select(run => run.Text));

    /// <summary>
    /// Keeps at most 256 records. When full and the name is new, the first entry the dictionary
    /// enumerates is dropped, and its leave line is written first if it had not been shown.
    /// </summary>
    private void RememberDeparture(string name, Departure departure)
    {
        if (departed.Count >= 256 && !departed.ContainsKey(name))
        {
            var first = departed.First();
            if (!first.Value.Shown) AppendParticipantNotice(first.Key + " has left the room.", first.Value.Participant, first.Key.Length);
            departed.Remove(first.Key);
        }
        departed[name] = departure;
    }

    /// <summary>Reveals observed exits if no matching room line substantiates them first.</summary>
    private void ShowPendingDepartures()
    {
        // Called by the 250 ms departure timer.
        var now = Environment.TickCount64;
        // Snapshots the due entries with ToArray because the loop writes back into the dictionary.
        foreach (var (name, departure) in departed.Where(item => !item.Value.Shown && item.Value.ShowAfter <= now).ToArray())
        {
            AppendParticipantNotice(name + " has left the room.", departure.Participant, name.Length);
            departed[name] = departure with { Shown = true };
        }
        // Stops the timer when nothing is pending; this includes an empty dictionary.
        if (departed.Values.All(departure => departure.Shown)) departureTimer.Stop();
    }

    /// <summary>
    /// Parses a leave or entry notice to link it to a participant. For example, "bob has left the
    /// room." gives a name length of 3, and "bob (… files) has entered" gives the index of its last
    /// " (", also 3. Returns false to let the caller append it as plain text.
    /// </summary>
    private bool TryAppendParticipantNotice(string text, string plain)
    {
        var leftSuffix = " has left the room.";
        var nameLength = plain.EndsWith(leftSuffix, StringComparison.Ordinal) ? plain.Length - leftSuffix.Length
            : plain.EndsWith(") has entered", StringComparison.Ordinal) ? plain.LastIndexOf(" (", StringComparison.Ordinal) : -1;
        if (nameLength <= 0) return false;
        var name = plain[..nameLength];
        var leaving = plain.EndsWith(leftSuffix, StringComparison.Ordinal);
        var pendingDeparture = leaving ? departed.GetValueOrDefault(name) : null;
        // The timer already showed this exit, so the server's own notice is dropped as a
        // duplicate.
        if (pendingDeparture?.Shown == true) return true;
        var user = pendingDeparture?.Participant ?? users.FirstOrDefault(user => PlainName(user).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (user is null) return false;
        var prefix = Timestamp().ToArray();
        // The name's offset is the total length of the timestamp prefix, so the transcript can map
        // that character range to the user.
        transcript.AppendNotice(prefix.Concat(ChatColours.Parse(text)), user, prefix.Sum(run => run.Text.Length), nameLength);
        // Marks the exit as shown so a later departure packet or timer tick adds no second line.
        if (leaving) RememberDeparture(name, new(user, 0, true));
        return true;
    }

    private void AppendParticipantNotice(string text, Participant user, int nameLength, uint? colour = null)
    {
        // The whole text is one run; nameLength marks how much of it is the clickable name.
        var prefix = Timestamp().ToArray();
        transcript.AppendNotice(prefix.Append(new(text, colour)), user, prefix.Sum(run => run.Text.Length), nameLength);
    }
    private void RequestLookup(bool browse)
    {
        // Lookups need a known address and port, the same as private messages.
        if (MenuParticipant is not { } person || person.PrimaryAddress == 0 || person.PrimaryPort == 0) return;
        LookupRequested?.Invoke(new(PlainName(person), person.PrimaryAddress, person.PrimaryPort), browse);
    }

    /// <summary>
    /// Stores the name and file count first, so even while disconnected the next join uses them.
    /// While the join is pending, the identity is kept in identityDuringJoin and applied on
    /// acceptance.
    /// </summary>
    public async Task ApplyIdentityAsync(string screenName, WpnRecipient identity, uint? sharedFileCount = null)
    {
        if (closing) return; this.screenName = screenName;
        if (sharedFileCount is { } count) announcedFileCount = count;
        if (connection is not { } cancellation) return;
        if (!message.Enabled || session is not { } active) { identityDuringJoin = identity; return; }
        try
        {
            await active.RenameAsync(identity, lineSpeed, cancellation.Token, announcedFileCount);
            if (!closing) status.Text = sharedFileCount is null ? "Name update sent to the room." : "Shared file count updated.";
        }
        catch (Exception exception) when (exception is IOException or SocketException or ArgumentException or InvalidOperationException or OperationCanceledException) { if (!closing) status.Text = "Could not update your name in this room. " + exception.Message; }
    }

    /// <summary>
    /// initial is the starting colour passed to ChatColours.Parse for text before any colour code.
    /// </summary>
    private void Append(string text, uint? initial = null) =>
        transcript.AppendLine(Timestamp().Concat(ChatColours.Parse(text, initial)));

    /// <summary>WinMX 3.54 timestamp: grey prefix ending in one space.</summary>
    private IEnumerable<ChatColourRun> Timestamp()
    {
        // Yields nothing when timestamps are off, so callers can always concatenate the result.
        if (ChatTimestamps.GetFormat(this) is { } format)
            yield return ChatTimestamps.MarkPrefix(new ChatColourRun("[" + DateTime.Now.ToString(format) + "] ", 0xc0c0c0));
    }

    /// <summary>
    /// Builds the Commands menu. Most items only prefill the composer through PrepareCommand; a few
    /// send at once. Opening recalculates which items apply.
    /// </summary>
    private ContextMenuStrip BuildCommands()
    {
        var menu = new ContextMenuStrip();
        var action = menu.Items.Add("Send an action", null, (_, _) => PrepareCommand("/me "));
        var shareName = menu.Items.Add("Post current room address", null, async (_, _) => await SendCommandAsync("/channelname"));
        menu.Items.Add(new ToolStripSeparator());
        var room = new ToolStripMenuItem("Room settings");
        var access = new ToolStripMenuItem("Room access and roles");
        var moderation = new ToolStripMenuItem("Kick and ban");
        var admin = new ToolStripMenuItem("Room admin");
        admin.DropDownItems.Add("Redirect whole room…", null, (_, _) => PrepareCommand("/redirect "));
        menu.Items.AddRange([room, access, moderation, admin]);
        var topicCommand = room.DropDownItems.Add("Change room topic", null, (_, _) => PrepareCommand("/topic "));
        var rename = room.DropDownItems.Add("Change room name", null, (_, _) => PrepareCommand("/setchannelname "));
        rename.Visible = !hosted;
        var welcome = room.DropDownItems.Add("Set welcome message", null, (_, _) => PrepareCommand("/motd "));
        var setPassword = room.DropDownItems.Add("Set room password", null, (_, _) => PrepareCommand("/setpassword "));
        var removePassword = room.DropDownItems.Add("Remove room password", null, async (_, _) => await SendCommandAsync("/rempassword"));
        access.DropDownItems.Add("Sign in to room", null, (_, _) => PrepareCommand("/login "));
        access.DropDownItems.Add("Sign out of room role", null, (_, _) => PrepareCommand("/logout"));
        var messageAdmins = access.DropDownItems.Add("Message room admins", null, (_, _) => PrepareCommand("/opmsg "));
        // make-admin and remove-admin go under "Room access and roles", while kick, ban and
        // redirect go under "Kick and ban". Their target is the roster selection.
        var refreshAdmin = AddParticipantActions(moderation.DropDownItems, access.DropDownItems);
        moderation.DropDownItems.Add(new ToolStripSeparator());
        moderation.DropDownItems.Add("List bans", null, async (_, _) => await SendCommandAsync("/listbans"));
        moderation.DropDownItems.Add("Remove a ban", null, (_, _) => PrepareCommand("/unban "));
        menu.Items.Add(new ToolStripSeparator());
        var keepOpen = new ToolStripMenuItem("Keep tab open when leaving") { CheckOnClick = true, Enabled = !hosted };
        menu.Items.Add(keepOpen);
        var reconnect = menu.Items.Add("Join channel", null, async (_, _) => await RejoinAsync());
        var part = menu.Items.Add("Part channel", null, (_, _) =>
        {
            // With "Keep tab open when leaving" checked, Disconnect leaves the tab ready for "Join
            // channel"; otherwise the host is asked to close it.
            if (!hosted && keepOpen.Checked) Disconnect(); else ExitRequested?.Invoke();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Add channel to favourites", null, (_, _) => FavouriteRequested?.Invoke(new(roomAddress, (uint)users.Count, 0, topic.Text)));
        if (!hosted)
            menu.Items.Add("Add Room to Join on Startup", null, (_, _) =>
            { if (StartupRoomRequested is { } request) status.Text = request(roomAddress); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Clear chat history", null, (_, _) => transcript.ResetConversation());
        var timestamps = new ToolStripMenuItem("Timestamps");
        ChatTimestamps.WireMenu(timestamps);
        // Each format is a DateTime.ToString pattern; null turns timestamps off.
        foreach (var (label, format) in new (string, string?)[] {
            ("Off", null), ("24-hour time (hours and minutes)", "HH:mm"),
            ("24-hour time (with seconds)", "HH:mm:ss"), ("12-hour time", "h:mm tt") })
        {
            var item = new ToolStripMenuItem(label) { Checked = format is null };
            item.Click += (_, _) =>
            {
                ChatTimestamps.SetFormat(this, format);
                foreach (ToolStripMenuItem sibling in timestamps.DropDownItems) sibling.Checked = sibling == item;
            };
            timestamps.DropDownItems.Add(item);
        }
        menu.Items.Add(timestamps);
        var backscroll = new ToolStripMenuItem("Backscroll limit");
        // 0 is shown as "Automatic".
        foreach (var lines in new[] { 0, 100, 500, 2000 })
        {
            var item = new ToolStripMenuItem(lines == 0 ? "Automatic" : $"{lines:N0} lines")
            { Checked = lines == 0 };
            item.Click += (_, _) =>
            {
                transcript.SetBackscrollLimit(lines);
                foreach (ToolStripMenuItem sibling in backscroll.DropDownItems) sibling.Checked = sibling == item;
            };
            backscroll.DropDownItems.Add(item);
        }
        menu.Items.Add(backscroll);
        var notifications = new ToolStripMenuItem("Play a sound for mentions") { CheckOnClick = true };
        notifications.CheckedChanged += (_, _) => notifyMentions = notifications.Checked;
        menu.Items.Add(notifications);
        var palette = new ToolStripMenuItem("Insert colour");
        palette.DropDownItems.Add("Reset colour", null, (_, _) => InsertColour(0));
        foreach (var code in ChatColours.PaletteCodes)
        {
            var swatch = new Bitmap(16, 16);
            // Each swatch bitmap is disposed along with its menu item.
            using (var graphics = Graphics.FromImage(swatch)) graphics.Clear(Color.FromArgb(unchecked((int)(0xff000000u | ChatColours.RgbForCode(code)!.Value))));
            palette.DropDownItems.Add($"#c{code}#", swatch, (_, _) => InsertColour(code))
                .Disposed += (_, _) => swatch.Dispose();
        }
        menu.Items.Add(palette);
        menu.Items.Add(new ToolStripSeparator());
        var roomHelp = menu.Items.Add("Room help…", null, (_, _) => { if (hosted || elleTixServer) PrepareCommand("/help"); else MessageBox.Show(this, "Use Commands to prepare a chat command. Part channel leaves the room. Enable Keep tab open when leaving to rejoin from the same tab.", "Room help", MessageBoxButtons.OK, MessageBoxIcon.Information); });
        menu.Opening += (_, _) =>
        {
            reconnect.Enabled = connection is null && !closing;
            part.Enabled = connection is not null && !closing;
            action.Enabled = rename.Enabled = palette.Enabled = message.Enabled;
            shareName.Enabled = message.Enabled;
            roomHelp.Enabled = !closing;
            // && binds tighter than ||. Ordinary rooms let anyone try /topic, while hosted and
            // ElleTix rooms require an admin.
            topicCommand.Enabled = message.Enabled && (!hosted && !elleTixServer || CanAdminister);
            // Password items need Co rank; the other admin items accept Co or Operator.
            welcome.Enabled = messageAdmins.Enabled = moderation.Enabled = CanAdminister;
            setPassword.Enabled = removePassword.Enabled = CanAdminister && OwnRank == RoomRank.Co;
            access.Enabled = message.Enabled;
            admin.Visible = hosted || elleTixServer;
            admin.Enabled = CanAdminister;
            refreshAdmin();
        };
        Disposed += (_, _) => menu.Dispose();
        return menu;
    }

    /// <summary>
    /// Adds make-admin, remove-admin, kick, ban and redirect items that act on target(). It returns
    /// a refresh function that sets their state and reports whether make-admin, remove-admin or
    /// kick is usable. Commands carry the target's plain name.
    /// </summary>
    private Func<bool> AddParticipantActions(
        ToolStripItemCollection items,
        ToolStripItemCollection? roles = null,
        Func<Participant?>? target = null)
    {
        target ??= () => SelectedParticipant;
        async Task RunParticipantCommand(string command)
        {
            // Rights and target are checked again at click time, since they may have changed while
            // the menu was open.
            if (CanAdminister && target() is { } person)
            {
                var name = string.Concat(ChatColours.Parse(person.Name).Select(run => run.Text));
                await SendCommandAsync(command + " " + name);
            }
        }
        var grant = (roles ?? items).Add("Make selected user admin", null, async (_, _) => await RunParticipantCommand("/op"));
        var revoke = (roles ?? items).Add("Remove selected user's admin privileges", null, async (_, _) => await RunParticipantCommand("/deop"));
        var kick = items.Add("Kick selected user", null, async (_, _) => await RunParticipantCommand("/kick"));
        var ban = items.Add("Ban selected user", null, async (_, _) => await RunParticipantCommand("/ban"));
        var redirect = items.Add("Redirect this guest…", null, (_, _) =>
        {
            // Only non-admins can be redirected; the composer is prefilled with the quoted name
            // for the user to complete.
            if (CanAdminister && target() is { } person && !person.IsAdmin)
            {
                var quoted = string.Concat(ChatColours.Parse(person.Name).Select(run => run.Text));
                message.Text = $"/redirectuser \"{quoted}\" ";
                message.SelectionStart = message.TextLength; message.FocusMessage();
            }
        });
        return () =>
        {
            var person = target();
            var isCo = OwnRank == RoomRank.Co;
            // Granting and revoking are shown only to Co. Revoking applies only to Operators.
            grant.Visible = revoke.Visible = isCo;
            grant.Enabled = isCo && person is not null && !person.IsAdmin;
            revoke.Enabled = isCo && person?.Rank == RoomRank.Operator;
            kick.Enabled = ban.Enabled = redirect.Enabled = person is not null && !person.IsAdmin;
            return grant.Enabled || revoke.Enabled || kick.Enabled;
        };
    }

    /// <summary>
    /// Inserts a colour tag at the caret only if the result fits in 230 characters. For example,
    /// 226 characters plus "#c3#" (4) is allowed. Code 0 resets the colour.
    /// </summary>
    private void InsertColour(int code)
    {
        string tag = $"#c{code}#";
        if (message.TextLength + tag.Length > 230) return;
        var caret = message.SelectionStart;
        message.Text = message.Text.Insert(caret, tag);
        message.SelectionStart = caret + tag.Length;
        message.FocusMessage();
    }

    private void PrepareCommand(string command)
    {
        if (!message.Enabled) return;
        // Puts the command in front of the current text, cut to fit. For example, "/topic " is 7
        // characters, so at most 223 existing characters are kept.
        message.Text = command + message.Text[..Math.Min(message.TextLength, 230 - command.Length)];
        message.SelectionStart = message.TextLength;
        message.FocusMessage();
    }

    /// <summary>Keeps a renamed room title that is a full room address;
    /// otherwise appends this room's own id suffix.</summary>
    private string RoomDisplayName(string renamed)
    {
        var visible = string.Concat(ChatColours.Parse(renamed).Select(run => run.Text)).Trim();
        // With no visible text, the title falls back to the full room address.
        if (visible.Length == 0) return roomAddress;
        // Endpoint parsing serves as the test for whether the new name is already a full room
        // address.
        try { RoomAddress.Endpoint(visible); return visible; }
        catch (FormatException) { return visible + roomAddress[roomAddress.LastIndexOf('_')..]; }
    }

    /// <summary>
    /// Drops a suffix of exactly 12 hexadecimal digits after the last underscore. For example,
    /// "Room_0A1B2C3D4E5F" shows as "Room on WinMX Peer Network".
    /// </summary>
    private static string OnPeerNetwork(string name)
    {
        var separator = name.LastIndexOf('_');
        if (separator > 0 && name.Length - separator == 13 && name[(separator + 1)..].All(Uri.IsHexDigit))
            name = name[..separator];
        return $"{LegacyRoomText.Display(name)} on WinMX Peer Network";
    }

    private async Task SendAsync()
    {
        // Normalises the text, then cuts it to 230 characters and trims the end, writing the
        // result back so the user sees what is sent.
        var text = RoomSession.PrepareChatText(message.Text);
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.Length > 230) text = text[..230].TrimEnd();
        if (message.Text != text)
        {
            message.Text = text;
            message.SelectionStart = message.TextLength;
        }
        // A failed send leaves the text in the composer and history unchanged.
        if (!await SendCommandAsync(text)) return;
        if (!text.StartsWith('/'))
        {
            // History holds 50 entries, dropping the oldest; commands are never recorded.
            if (messageHistory.Count == 50) messageHistory.RemoveAt(0);
            messageHistory.Add(text);
        }
        historyPosition = -1;
        historyDraft = "";
        // The composer is cleared only if it was not edited while the send was in flight.
        if (message.Text == text)
        {
            message.Clear();
            status.Text = "Joined room.";
        }
    }

    /// <summary>
    /// Up moves to older entries. The first step saves the current draft and starts just past the
    /// newest entry, and it stops at the oldest. Down past the newest restores the draft.
    /// </summary>
    private bool NavigateHistory(bool older)
    {
        if (messageHistory.Count == 0) return false;
        if (older)
        {
            if (historyPosition < 0)
            {
                historyDraft = message.Text;
                historyPosition = messageHistory.Count;
            }
            historyPosition = Math.Max(0, historyPosition - 1);
        }
        else
        {
            if (historyPosition < 0) return false;
            if (++historyPosition == messageHistory.Count) historyPosition = -1;
        }
        message.Text = historyPosition < 0 ? historyDraft : messageHistory[historyPosition];
        message.SelectionStart = message.TextLength;
        // Recalled text must not be reported as typing.
        lastEdit = 0;
        return true;
    }

    internal Guid MusicRoomId { get; private set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string? ShareableRoomAddress { get; set; }
    internal string MusicRoomAddress => roomAddress;
    internal string MusicRoomName => roomTitle.Text;
    /// <summary>
    /// Null unless the view is joined, open and its connection is not cancelling.
    /// </summary>
    internal CancellationTokenSource? MusicRoomConnection =>
        closing || !message.Enabled || connection is not { IsCancellationRequested: false }
            ? null : connection;
    /// <summary>
    /// Returns false without sending while the composer holds text or was edited within two
    /// seconds. The text is stripped of colour codes and has whitespace collapsed, then gets the
    /// prefix OnMessage recognises for music lines.
    /// </summary>
    internal Task<bool> SendMusicAnnouncementAsync(MusicPluginRequest request)
    {
        if (message.TextLength > 0 || Environment.TickCount64 - lastEdit < 2000) return Task.FromResult(false);
        var name = ChatUsername.EnteredScreenName(screenName);
        var source = request.Enable ? name + " has enabled ElleTix Music Plugin." : request.Track ?? "";
        var plain = string.Concat(ChatColours.Parse(source).Select(run => run.Text));
        plain = string.Join(' ', plain.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (plain.Length == 0) return Task.FromResult(false);
        var text = RoomSession.PrepareChatText("#c3#" + (request.Enable ? "" : "Now playing: ") + plain);
        return SendCommandAsync(text[..Math.Min(text.Length, 230)].TrimEnd());
    }

    internal Task<bool> SendStartupGreetingAsync(string text) => SendCommandAsync(text);

    /// <summary>
    /// Returns true only when the text was written and the view is still open. "/channelname" is
    /// replaced by the room address.
    /// </summary>
    private async Task<bool> SendCommandAsync(string text)
    {
        if (!message.Enabled || sending || session is not { } current || connection is not { } stop) return false;
        sending = true;
        try
        {
            // Room command only: this is not the WPN recipient address.
            if (text.Trim().Equals("/channelname", StringComparison.OrdinalIgnoreCase))
                text = ShareableRoomAddress ?? roomAddress;
            await current.SendTextAsync(text, stop.Token);
            return !closing;
        }
        catch (ArgumentException exception) { if (!closing) status.Text = exception.Message; }
        catch (Exception exception) when (exception is IOException or SocketException or InvalidOperationException or OperationCanceledException)
        {
            // A transport failure cancels the connection, which ends ConnectAsync and disables
            // sending. Errors from an older session only change nothing.
            if (!closing && session == current) { status.Text = exception.Message; stop.Cancel(); }
        }
        finally { sending = false; }
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        // closing is set first so callbacks still running leave the UI alone. Cancelling the
        // connection then ends the session.
        if (disposing) { closing = true; typingTimer.Dispose(); departureTimer.Dispose(); connection?.Cancel(); }
        base.Dispose(disposing);
    }
}
