/*
 * A search tab control that turns the two query boxes and the file-type choice into a network
 * search, and gathers the results that arrive into one list row per distinct file. A search runs
 * either on the primary connection, cancelled through primarySearch, or through a session whose
 * SearchResult event is subscribed in searching. Every result goes through OnResult, which filters
 * it, keys it into groups and calls RenderGroup to show a parent row with optional child rows per
 * source. Download, resume and context-menu actions turn the selected row into lookups. Stop,
 * timeout, close and disposal all go through Detach, so late results are dropped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// Independent source-search tab that can share the primary Connection or open its
/// own search connection.
/// </summary>
internal sealed partial class SearchView : UserControl
{
    /// <summary>
    /// Shown in the status bar when the tab is idle, and again after Close resets it.
    /// </summary>
    private const string SearchPrompt = "Enter an artist, title, or filename.";

    /// <summary>
    /// One distinct file. Sources holds each user offering it, in arrival order, and Children[i] is
    /// the list row for Sources[i] while the group is expanded. Children is empty when collapsed.
    /// </summary>
    private sealed class ResultGroup(ListViewItem parent)
    {
        public ListViewItem Parent { get; } = parent;
        public List<WpnSearchResult> Sources { get; } = [];
        public List<ListViewItem> Children { get; } = [];
        public bool Expanded { get; set; }
    }

    /// <summary>
    /// Stored in each row's Tag. A null Source marks the group's parent row, and a non-null Source
    /// marks a child row for that one user.
    /// </summary>
    private sealed record SearchRow(ResultGroup Group, WpnSearchResult? Source);

    /// <summary>
    /// Callbacks supplied by the host window. The view reaches sessions, downloads, lookups and
    /// other windows only through these.
    /// </summary>
    private readonly Func<WpnSession?> getSession;
    private readonly Func<WpnPrimaryConnection?> getPrimary;
    private readonly Func<IReadOnlyList<WpnLookup>, Task> download;
    private readonly Func<WpnRecipient, bool, Task> lookup;
    private readonly Func<IReadOnlyList<WpnLookup>, IWin32Window, Task<string>> resumeDownload;
    private readonly Action<WpnRecipient> message;
    private readonly Action<string, string, int, bool> openSearch;
    private readonly Action? closeWindow;
    private readonly Action<string> diagnostic;
    private readonly TextBox query;
    private readonly TextBox title;
    private readonly ComboBox type;
    private readonly Button start, stop, fetch, resume;
    private readonly CheckBox paths;
    private readonly CheckBox availableFirst;
    private readonly Label status;
    private readonly ListView results;
    /// <summary>
    /// Groups are keyed by hash (or a per-user fallback key, see OnResult) together with
    /// File.Number, which is shown in the Bytes column. Equal hashes with different numbers form
    /// separate groups.
    /// </summary>
    private readonly Dictionary<(string Hash, uint Number), ResultGroup> groups = [];
    private readonly System.Windows.Forms.Timer timeout;
    /// <summary>
    /// Static, so it is shared by every SearchView instance, and it starts at a random value.
    /// </summary>
    private static int nextSearchId = Random.Shared.Next();
    /// <summary>
    /// A search counts as active while either searching or primarySearch is non-null. OnResult and
    /// StopAsync both test the pair.
    /// </summary>
    private WpnSession? searching;
    private CancellationTokenSource? primarySearch;
    /// <summary>
    /// Results whose SearchId differs from this value are ignored by OnResult.
    /// </summary>
    private uint searchId;
    /// <summary>
    /// count is the total number of sources added across all groups. OnResult stops accepting
    /// results once it reaches 2500.
    /// </summary>
    private int count, searchRevision;
    /// <summary>
    /// Stopwatch timestamp, read by OnResult to log how long the first result took.
    /// </summary>
    private long searchStarted;
    /// <summary>
    /// While set, SearchForFileAsync returns without starting anything.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Initial Expanded state for newly created groups. It is hidden from designer serialization.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool ExpandResults { get; set; }

    internal SearchView(
        Func<WpnSession?> getSession,
        Func<WpnPrimaryConnection?> getPrimary,
        Func<IReadOnlyList<WpnLookup>, Task> download,
        Func<WpnRecipient, bool, Task> lookup,
        Action<WpnRecipient> message,
        Action<WpnRecipient> addContact,
        Action<string> toggleIgnore,
        Func<string, bool> isIgnored,
        Action<string> diagnostic,
        Func<IReadOnlyList<WpnLookup>, IWin32Window, Task<string>> resumeDownload,
        Action<string, string, int, bool> openSearch,
        Func<ClientPreferences> readPreferences,
        Action<int, int> setTransferOptions,
        Action? closeWindow = null)
    {
        this.getSession = getSession;
        this.getPrimary = getPrimary;
        this.download = download;
        this.lookup = lookup;
        this.message = message;
        this.diagnostic = diagnostic;
        this.resumeDownload = resumeDownload;
        this.openSearch = openSearch;
        this.closeWindow = closeWindow;
        Dock = DockStyle.Fill;
        // SearchForFileAsync truncates its text to this MaxLength of 200.
        query = new TextBox { Width = 215, MaxLength = 200, PlaceholderText = "Artist, title, or filename", AccessibleName = "Artist, title, or filename" };
        this.title = new TextBox { Width = 215, MaxLength = 200, PlaceholderText = "Title", AccessibleName = "Title" };
        type = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
        // Index order matters: OnResult filters by extension when index 3 (Pictures) or 4 (Audio)
        // is selected, and the category buttons select items by their text.
        type.Items.AddRange(["Any file type", "MP3 Audio", "Video", "Pictures", "Audio"]);
        type.SelectedIndex = 0;
        // Only used while DrawMode is owner-drawn, which ApplyListColours sets when native
        // controls are off.
        type.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            using var background = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? FileListTheme.Selection : FileListTheme.Header);
            e.Graphics.FillRectangle(background, e.Bounds);
            TextRenderer.DrawText(e.Graphics, type.GetItemText(type.Items[e.Index]), type.Font,
                Rectangle.Inflate(e.Bounds, -3, 0), FileListTheme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        };
        start = new Button { Text = "Search", AutoSize = true };
        stop = new Button { Text = "Stop", AutoSize = true, Enabled = false };
        fetch = new Button { Text = "Download", AutoSize = true, Enabled = false };
        resume = new Button { Text = "Manually Resume…", AutoSize = true, Enabled = false };
        paths = new CheckBox { Text = "Show Full Paths", AutoSize = true };
        availableFirst = new CheckBox { Text = "Available files on top", AutoSize = true };
        status = new Label { Dock = DockStyle.Bottom, Height = 23, Text = SearchPrompt };
        results = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BackColor = Color.Black, ForeColor = Color.WhiteSmoke, ShowItemToolTips = true };
        FlowLayoutPanel search = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3) };
        Button close = new() { Text = "Close", AutoSize = true };
        FlowLayoutPanel controls = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3, 0, 3, 0) };
        Label heading = new() { Text = "Artist and/or Title", Dock = DockStyle.Top, Height = 20, Padding = new Padding(6, 0, 0, 0) };
        Button clear = new() { Text = "Clear", AutoSize = true };
        Button newSearch = new() { Text = "Open New Search", AutoSize = true };
        Button separateSearch = new() { Text = "Search In New Window", AutoSize = true };
        // Opens an empty search window without running it.
        newSearch.Click += (_, _) => openSearch("", "", 0, false);
        separateSearch.Click += (_, _) =>
        {
            // Uses the combined trimmed terms, so "a" in one box and nothing in the other is
            // refused.
            if (SearchTerms.Length < 2)
            {
                status.Text = "Enter at least two characters.";
                return;
            }
            openSearch(query.Text, this.title.Text, type.SelectedIndex, true);
        };
        clear.Click += (_, _) =>
        {
            query.Clear();
            this.title.Clear();
            query.Focus();
        };
        search.Controls.AddRange([query, this.title, start, fetch, resume, stop, close, clear]);
        foreach (string category in new[] { "Audio", "Video", "Pictures" })
        {
            Button button = new() { Text = category, AutoSize = true };
            button.Click += (_, _) => type.SelectedItem = category;
            controls.Controls.Add(button);
        }
        controls.Controls.AddRange([type, paths, availableFirst]);
        FlowLayoutPanel tools = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3, 0, 3, 3) };
        tools.Controls.AddRange([newSearch, separateSearch]);

        // Builds a button that drops down a menu of choices. Each item's Tag holds its value, so
        // Opening can tick the current one. read() is called on every opening, so the tick follows
        // the saved preferences.
        void AddDelayChoices(string label, (string Text, int Value)[] choices,
            Func<int> read, Action<int> write)
        {
            Button button = new() { Text = label, AutoSize = true, AccessibleName = label };
            ContextMenuStrip options = new();
            foreach (var choice in choices)
            {
                ToolStripMenuItem item = new(choice.Text);
                item.Click += (_, _) => write(choice.Value);
                item.Tag = choice.Value;
                options.Items.Add(item);
            }
            options.Opening += (_, _) =>
            {
                foreach (ToolStripMenuItem item in options.Items)
                    item.Checked = item.Tag is int value && value == read();
            };
            button.Click += (_, _) => options.Show(button, new Point(0, button.Height));
            tools.Controls.Add(button);
            Disposed += (_, _) => options.Dispose();
        }

        // setTransferOptions always takes both settings, so each writer rereads the other
        // preference to keep it unchanged. Here -1 means automatic and 0 means never.
        AddDelayChoices("Auto Find Sources",
        [
            ("Automatic backoff", -1), ("Never", 0), ("5 minutes", 5),
            ("10 minutes", 10), ("15 minutes", 15), ("30 minutes", 30)
        ], () => readPreferences().AutoFindSourcesMinutes,
        value => setTransferOptions(value, readPreferences().AutoEnterQueueLimit));
        AddDelayChoices("Auto Enter Queue",
        [
            ("Any position", -1), ("Never wait", 0), ("Up to 10", 10),
            ("Up to 25", 25), ("Up to 50", 50), ("Up to 100", 100)
        ], () => readPreferences().AutoEnterQueueLimit,
        value => setTransferOptions(readPreferences().AutoFindSourcesMinutes, value));
        availableFirst.CheckedChanged += (_, _) => ReorderResults();
        resume.Click += async (_, _) =>
        {
            // Needs both a selection and a hosting form to own any dialog. The returned text
            // becomes the status line.
            if (Selected() is SearchRow selection && FindForm() is Form owner)
            {
                status.Text = await resumeDownload(DownloadSources(selection), owner);
            }
        };
        results.DrawColumnHeader += FileListTheme.DrawHeader;
        results.DrawSubItem += FileListTheme.DrawCell;
        // The image list holds no images. Its 26-pixel height only sets the row height.
        var rowHeight = new ImageList { ImageSize = new(16, 26) };
        results.SmallImageList = rowHeight;
        Disposed += (_, _) => rowHeight.Dispose();
        results.Columns.Add("File", 480);
        results.Columns.Add("Bytes", 135, HorizontalAlignment.Right);
        results.Columns.Add("User", 160);
        results.Columns.Add("Status / Server", 235);
        Controls.AddRange([results, status, tools, controls, search, heading]);
        // The File column takes whatever width the other columns leave, with a minimum of 240. For
        // example, a client width of 1000 minus 135+160+235 gives 470.
        results.Resize += (_, _) => results.Columns[0].Width = Math.Max(240,
            results.ClientSize.Width - results.Columns.Cast<ColumnHeader>().Skip(1).Sum(column => column.Width));
        start.Click += async (_, _) => await StartAsync();
        stop.Click += async (_, _) => await StopAsync();
        close.Click += async (_, _) => await CloseSearchAsync();
        fetch.Click += async (_, _) => await DownloadSelectedAsync();
        // When it ticks, the search is stopped through StopAsync, the same path as the Stop
        // button.
        timeout = new System.Windows.Forms.Timer { Interval = 25_000 };
        timeout.Tick += async (_, _) => await StopAsync();
        query.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Stops the Enter key from also being handled as a keystroke by the text box.
            e.SuppressKeyPress = true;
            await StartAsync();
        };
        this.title.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await StartAsync();
        };
        // Re-renders the parent rows and rewrites each child's text. The eight-space indent
        // matches the one RenderGroup uses for children.
        paths.CheckedChanged += (_, _) =>
        {
            results.BeginUpdate();
            try
            {
                foreach (ResultGroup group in groups.Values)
                {
                    RenderGroup(group);
                    for (int i = 0; i < group.Children.Count; i++)
                        group.Children[i].Text = "        " + DisplayFileName(group.Sources[i]);
                }
            }
            finally { results.EndUpdate(); }
        };
        // Download and resume stay disabled until a row is selected.
        results.SelectedIndexChanged += (_, _) => resume.Enabled = fetch.Enabled = Selected() is not null;
        results.MouseDown += (_, e) =>
        {
            if (results.GetItemAt(e.X, e.Y) is not { } item) return;
            // Right-click selects the row under the pointer before the context menu opens, so menu
            // actions act on that row.
            if (e.Button == MouseButtons.Right) item.Selected = true;
            // A left click in the first 20 pixels of a parent row, where the ⊞/⊟ glyph is drawn,
            // expands or collapses it.
            if (e.Button == MouseButtons.Left && e.X < 20 && item.Tag is SearchRow { Source: null } group)
                Toggle(group.Group);
        };
        results.DoubleClick += async (_, _) => await DownloadSelectedAsync();
        ContextMenuStrip menu = new();
        menu.Items.Add("Download", null, async (_, _) => await DownloadSelectedAsync());
        var sources = menu.Items.Add("Show / hide sources", null, (_, _) =>
        {
            if (Selected() is SearchRow selection) Toggle(selection.Group);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Browse", null, async (_, _) =>
        {
            if (SelectedFile() is { } file) await lookup(file.Recipient, true);
        });
        menu.Items.Add("Send Message", null, (_, _) =>
        {
            if (SelectedFile() is { } file) message(file.Recipient);
        });
        menu.Items.Add("Whois", null, async (_, _) =>
        {
            if (SelectedFile() is { } file) await lookup(file.Recipient, false);
        });
        var addToHotlist = menu.Items.Add("Add to Hotlist", null, (_, _) =>
        {
            if (SelectedUser() is { } user) addContact(user);
        });
        var ignore = menu.Items.Add("Ignore", null, (_, _) =>
        {
            if (SelectedUser() is { } user) toggleIgnore(user.Name);
        });
        // The menu does not open without a selection. Show/hide needs more than one source, and
        // Hotlist/Ignore need a single identifiable user.
        menu.Opening += (_, e) =>
        {
            var selection = Selected();
            e.Cancel = selection is null;
            sources.Enabled = selection?.Group.Sources.Count > 1;
            var user = SelectedUser();
            addToHotlist.Enabled = ignore.Enabled = user is not null;
            ignore.Text = user is not null && isIgnored(user.Name) ? "Stop ignoring" : "Ignore";
        };
        results.ContextMenuStrip = menu;
        // Stopping the timer and calling Detach on disposal ensures that no late results reach a
        // disposed control.
        Disposed += (_, _) =>
        {
            timeout.Dispose();
            menu.Dispose();
            Detach();
        };
    }

    /// <summary>
    /// Applies the shared list theme and falls back to the theme background unless high contrast is
    /// on or the user chose a background. The combo box is owner-drawn only when native controls
    /// are off. Existing child rows are recoloured, because their colour depends on the background.
    /// </summary>
    internal void ApplyListColours(ClientPreferences preferences)
    {
        FileListTheme.ApplyControls(this);
        FileListTheme.Apply(results, preferences);
        if (!SystemInformation.HighContrast && preferences.ListBackground is null)
            results.BackColor = FileListTheme.Background;
        type.DrawMode = FileListTheme.NativeControls
            ? DrawMode.Normal : DrawMode.OwnerDrawFixed;
        type.FlatStyle = FileListTheme.NativeControls
            ? FlatStyle.System : FlatStyle.Flat;
        Color sourceColour = SourceColour();
        foreach (var group in groups.Values)
            foreach (var child in group.Children)
                child.ForeColor = sourceColour;
    }

    /// <summary>
    /// On dark backgrounds (brightness 0.5 or below) child rows are LightCyan, to stand apart from
    /// parent rows. Otherwise, and in high contrast, they use the list's normal fore colour.
    /// </summary>
    private Color SourceColour() => !SystemInformation.HighContrast &&
        results.BackColor.GetBrightness() <= 0.5
            ? Color.LightCyan : results.ForeColor;

    private SearchRow? Selected() => results.SelectedItems.Count == 0 ? null
        : results.SelectedItems[0].Tag as SearchRow;

    /// <summary>
    /// A parent row stands for the file, so its first source supplies the lookup.
    /// </summary>
    private WpnLookup? SelectedFile()
    {
        if (Selected() is not { } selected) return null;
        return (selected.Source ?? selected.Group.Sources[0]).File;
    }

    /// <summary>
    /// A parent row with several sources names no single user, so it yields null, which disables
    /// Hotlist and Ignore.
    /// </summary>
    private WpnRecipient? SelectedUser()
    {
        if (Selected() is not { } selected) return null;
        return (selected.Source ??
            (selected.Group.Sources.Count == 1 ? selected.Group.Sources[0] : null))?.File.Recipient;
    }

    /// <summary>
    /// The chosen source goes first, then every other source in the group, for fallback. A child
    /// row for B in [A, B, C] gives [B, A, C]. A parent row where only B is available also gives
    /// [B, A, C], and when none is available A leads.
    /// </summary>
    private static WpnLookup[] DownloadSources(SearchRow selection)
    {
        WpnSearchResult preferred = selection.Source ??
            selection.Group.Sources.FirstOrDefault(IsAvailable) ?? selection.Group.Sources[0];
        return [preferred.File,
            .. selection.Group.Sources.Where(source => source != preferred).Select(source => source.File)];
    }

    /// <summary>
    /// Matches a status starting with "Available", or with a positive count, optionally "of N",
    /// followed by "free" or "available", ignoring case. "3 of 5 free" matches, while "0 free" does
    /// not.
    /// </summary>
    private static bool IsAvailable(WpnSearchResult source) =>
        Regex.IsMatch(source.Status, @"^(?:Available\b|[1-9]\d*\s+(?:of\s+\d+\s+)?(?:free|available)\b)",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Rebuilds the whole list from the groups. OrderByDescending on a bool is stable, so groups
    /// with an available source move up and the rest keep their relative order. When the box is
    /// unchecked, every key is false and nothing moves. The previously selected row object is
    /// reselected.
    /// </summary>
    private void ReorderResults()
    {
        var focused = results.SelectedItems.Count == 0 ? null : results.SelectedItems[0];
        results.BeginUpdate();
        try
        {
            results.Items.Clear();
            foreach (var group in groups.Values.OrderByDescending(group =>
                availableFirst.Checked && group.Sources.Any(IsAvailable)))
            {
                results.Items.Add(group.Parent);
                results.Items.AddRange(group.Children.ToArray());
            }
            if (focused is not null) focused.Selected = true;
        }
        finally { results.EndUpdate(); }
    }

    /// <summary>
    /// Trimmed boxes are joined with a space and empty ones are dropped, so "  Artist " plus an
    /// empty title gives "Artist".
    /// </summary>
    private string SearchTerms => string.Join(" ",
        new[] { query.Text.Trim(), title.Text.Trim() }.Where(term => term.Length != 0));

    /// <summary>
    /// Fills the fields from another window's request. run decides whether the search starts at
    /// once.
    /// </summary>
    internal Task BeginSeparateSearch(string artist, string name, int category,
        bool run)
    {
        query.Text = artist;
        title.Text = name;
        type.SelectedIndex = category;
        query.Focus();
        return run ? StartAsync() : Task.CompletedTask;
    }

    internal Task StopSeparateSearch() => StopAsync();

    private Task DownloadSelectedAsync()
    {
        return Selected() is { } selection ? download(DownloadSources(selection))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Searches on the file name without its extension. A stem shorter than two characters falls
    /// back to the full name, so "a.mp3" searches "a.mp3". The text is cut to the query box's
    /// 200-character limit.
    /// </summary>
    internal Task SearchForFileAsync(string path)
    {
        if (busy) return Task.CompletedTask;
        string text = Path.GetFileNameWithoutExtension(path).Trim();
        if (text.Length < 2) text = Path.GetFileName(path);
        type.SelectedIndex = 0;
        title.Clear();
        query.Text = text[..Math.Min(text.Length, query.MaxLength)];
        query.SelectAll();
        query.Focus();
        return StartAsync();
    }

    /// <summary>
    /// In a separate window, the search is stopped and then the window closes. Otherwise the stop
    /// starts first, the tab resets at once while it runs, and the stop is awaited last.
    /// </summary>
    private async Task CloseSearchAsync()
    {
        searchRevision++;
        if (closeWindow is not null)
        {
            await StopAsync();
            closeWindow();
            return;
        }
        var stopping = StopAsync();
        groups.Clear();
        results.Items.Clear();
        count = 0;
        fetch.Enabled = false;
        query.Clear();
        title.Clear();
        type.SelectedIndex = 0;
        paths.Checked = false;
        status.Text = SearchPrompt;
        query.Focus();
        await stopping;
    }

    /// <summary>
    /// Streams results into OnResult until the search ends or the token is cancelled. Cancellation
    /// is silent, and the listed I/O and argument errors become the status text. The finally block
    /// updates the UI only if pending is still the current search, because Detach or a newer search
    /// replacing primarySearch means someone else owns the display. pending is always disposed
    /// here.
    /// </summary>
    private async Task RunPrimarySearchAsync(WpnPrimaryConnection connection,
        CancellationTokenSource pending, uint id, string text, WpnSearchMode mode)
    {
        string? failure = null;
        try
        {
            await connection.SearchAsync(id, text, mode, OnResult, pending.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is ArgumentException or IOException or
            System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            failure = exception.Message;
        }
        finally
        {
            if (ReferenceEquals(primarySearch, pending))
            {
                primarySearch = null;
                if (!IsDisposed) ShowSearchFinished(failure);
            }
            pending.Dispose();
        }
    }

    /// <summary>
    /// Re-enables the type choice and shows either the failure text or the totals, for example "12
    /// files · 30 sources".
    /// </summary>
    private void ShowSearchFinished(string? failure = null)
    {
        stop.Enabled = false;
        type.Enabled = true;
        status.Text = failure ?? $"{groups.Count:N0} files · {count:N0} sources";
    }

    /// <summary>
    /// Does nothing when no search is active. Detach runs before the network stop, so results
    /// arriving during the await are dropped. Errors from stopping the session search are ignored,
    /// because the UI has already been reset.
    /// </summary>
    private async Task StopAsync()
    {
        timeout.Stop();
        var connection = searching;
        if (connection is null && primarySearch is null) return;
        Detach();
        ShowSearchFinished();
        if (connection is null) return;
        try { await connection.StopSearchAsync(searchId); }
        catch (Exception exception) when (exception is IOException or
            System.Net.Sockets.SocketException or OperationCanceledException or
            ObjectDisposedException) { }
    }

    private void Detach()
    {
        // primarySearch is cleared before Cancel, so the finally in RunPrimarySearchAsync sees
        // that it is no longer current and leaves the status to the caller.
        var pending = primarySearch;
        primarySearch = null;
        pending?.Cancel();
        if (searching is { } session)
        {
            session.SearchResult -= OnResult;
            searching = null;
        }
    }

    /// <summary>
    /// Drops results after disposal, when no search is active, from another search id, or past the
    /// 2500-source cap. Pictures and Audio are filtered here by extension; the other types are not.
    /// </summary>
    private void OnResult(WpnSearchResult result)
    {
        if (IsDisposed || (searching is null && primarySearch is null) ||
            result.SearchId != searchId || count >= 2500) return;
        if (type.SelectedIndex == 3 && !new[] { ".jpg", ".png", ".gif", ".bmp", ".tif", ".jpeg", ".webp", ".tiff", ".heic" }
            .Contains(Path.GetExtension(result.File.Text).ToLowerInvariant())) return;
        if (type.SelectedIndex == 4 && !new[] { ".mp3", ".wav", ".aac", ".m4a", ".ogg", ".wma", ".aif", ".flac", ".opus", ".alac" }
            .Contains(Path.GetExtension(result.File.Text).ToLowerInvariant())) return;
        string hash = result.File.FileHash;
        // When the first 32 hash characters are all '0', the hash cannot tell files apart, so the
        // user handle, user name and path form the key instead.
        string key = hash[..32].All(c => c == '0')
            ? $"{result.File.Recipient.Handle}|{result.File.Recipient.Name}|{result.File.Text}" : hash;
        if (!groups.TryGetValue((key, result.File.Number), out var group))
        {
            ListViewItem parent = new(["", "", "", ""]);
            group = new ResultGroup(parent) { Expanded = ExpandResults };
            parent.Tag = new SearchRow(group, null);
            groups.Add((key, result.File.Number), group);
            results.Items.Add(parent);
        }
        // A user who already offers this file is not added a second time.
        if (group.Sources.Any(source => source.File.Recipient == result.File.Recipient)) return;
        // A reorder is needed only when this result is the group's first available source, because
        // only then can the group move up.
        bool reorder = availableFirst.Checked && IsAvailable(result) &&
            !group.Sources.Any(IsAvailable);
        group.Sources.Add(result);
        count++;
        RenderGroup(group);
        if (reorder) ReorderResults();
        // The diagnostic is written once per search, on the first accepted source.
        if (count == 1)
            diagnostic($"First WinMX search result shown in {Stopwatch.GetElapsedTime(searchStarted).TotalMilliseconds:F0} ms.");
        status.Text = $"Searching… {groups.Count:N0} files · {count:N0} sources";
    }

    /// <summary>
    /// Single-source groups have no child rows to show.
    /// </summary>
    private void Toggle(ResultGroup group)
    {
        if (group.Sources.Count < 2) return;
        group.Expanded = !group.Expanded;
        RenderGroup(group);
    }

    /// <summary>
    /// The parent row shows the first source's name and number. The user and status columns show
    /// that source alone, or a user count and a blank status for several sources. A collapsed or
    /// single-source group loses all child rows. An expanded group only appends rows for sources it
    /// lacks, placing source i at parent index + i + 1. With three sources and no children, rows
    /// are inserted at +1, +2 and +3, and a fourth source later goes at +4.
    /// </summary>
    private void RenderGroup(ResultGroup group)
    {
        WpnSearchResult representative = group.Sources[0];
        group.Parent.Text = (group.Sources.Count > 1 ? group.Expanded ? "⊟ " : "⊞ " : "    ")
            + DisplayFileName(representative);
        group.Parent.SubItems[1].Text = $"{representative.File.Number:N0}";
        group.Parent.SubItems[2].Text = group.Sources.Count == 1 ? representative.File.Recipient.Name : $"{group.Sources.Count} users";
        group.Parent.SubItems[3].Text = group.Sources.Count == 1 ? representative.Status : "";
        group.Parent.ToolTipText = representative.File.Text;
        if (!group.Expanded || group.Sources.Count < 2)
        {
            foreach (var child in group.Children) results.Items.Remove(child);
            group.Children.Clear();
            return;
        }
        for (int index = group.Children.Count; index < group.Sources.Count; index++)
        {
            var source = group.Sources[index];
            ListViewItem child = new(["        " + DisplayFileName(source), "", source.File.Recipient.Name, source.Status]) { Tag = new SearchRow(group, source), ToolTipText = source.File.Text, ForeColor = SourceColour() };
            group.Children.Add(child);
            results.Items.Insert(group.Parent.Index + index + 1, child);
        }
    }

    /// <summary>
    /// Shows the full path when "Show Full Paths" is checked, otherwise only the file name.
    /// </summary>
    private string DisplayFileName(WpnSearchResult result) =>
        paths.Checked ? result.File.Text : Path.GetFileName(result.File.Text);
}
