/*
 * Keeps a saved list of folder and file rules, scans them on a worker thread, decides which found
 * files may be shared, shows them as an expandable folder tree, and hands the shareable set to the
 * Secondary session or the Primary connection through the delegates passed to the constructor. The
 * first call to GetFileCountAsync starts the only load task; it reads three JSON files and then
 * runs ScanAsync. Each later rule change goes through SaveAndScanAsync, which saves the rules,
 * narrows uploads at once and rescans. A scan runs ApplyShareState, BuildLibraryTree and
 * RenderLibrary, then queues SynchronizePublicationAsync. The scanning and publishing flags keep
 * scans, publication passes and download-triggered refreshes from overlapping.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed class SharedLibraryView : UserControl
{
    /// <summary>
    /// Holds the serialized Selection array. Its directory also holds the expanded-folder and
    /// private-file JSON files, so all three sit side by side.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinMX Community", "File Sharing Preview", "folders.json");
    private static readonly string ExpansionPath = Path.Combine(Path.GetDirectoryName(SettingsPath)!, "expanded-folders.json");
    /// <summary>
    /// The order matters. DefaultIncludes takes the first two groups, the defaults table and the
    /// "index &lt; 3" pre-check in ChooseMediaFilters line up with these entries by index, and that
    /// dialog maps grid rows back here by row index. Extensions are space-separated patterns in
    /// which '#' matches a digit or a literal '#' (see ExtensionMatches).
    /// </summary>
    private static readonly (string Name, string Extensions)[] FileTypes =
    [
        ("Audio", ".mp3 .ogg"),
        ("Video", ".asf .avi .mpg .mpeg"),
        ("Pictures", ".png .jpg .jpeg .gif"),
        ("Text", ".txt .rtf"),
        ("HTML", ".htm .html"),
        ("Archive", ".zip .iso .rar .r##"),
        ("Executable", ".exe"),
        ("Other Audio", ".mpc .au .aif .wav .midi"),
        ("Servers", ".wsx"),
        ("Colour Schemes", ".clr")
    ];
    /// <summary>
    /// The Audio and Video groups only: .mp3 .ogg .asf .avi .mpg .mpeg. This include list is used
    /// when neither a new folder nor the defaults editor has a global rule to inherit from.
    /// </summary>
    private static readonly string[] DefaultIncludes =
        [.. FileTypes.Take(2).SelectMany(type => type.Extensions.Split(' '))];
    /// <summary>
    /// Every built-in pattern except the Executable group. It is the default share list when no
    /// global rule supplies one.
    /// </summary>
    private static readonly string[] DefaultPublish =
        [.. FileTypes.Where(type => type.Name != "Executable").SelectMany(type => type.Extensions.Split(' '))];
    private static readonly Color LibraryBackground = FileListTheme.Background;
    private static readonly Color LibraryHeader = FileListTheme.Header;
    private static readonly Color LibrarySelection = FileListTheme.Selection;

    /// <summary>
    /// Files the user turned off one by one, compared case-insensitively. They are saved to
    /// PrivateFilesPath and applied on top of the folder rules by CanShareFile, so a private file
    /// stays in the library but drops out of indexedFiles.
    /// </summary>
    private readonly HashSet<string> privateFiles = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string PrivateFilesPath = Path.Combine(
        Path.GetDirectoryName(SettingsPath)!, "private-files.json");
    /// <summary>
    /// The current rule list. Only SaveAndScanAsync (after a successful save) and LoadLibraryAsync
    /// replace it, always as a whole array. Roots() returns it directly.
    /// </summary>
    private Selection[] selections = [];
    /// <summary>
    /// Paths of tree folders whose rows are expanded. The set survives restarts through
    /// ExpansionPath.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One saved rule. Excluded removes a path and everything under it. Global marks the defaults
    /// rule, which the settings page creates with an empty path. Extensions is the include list and
    /// PublishExtensions the share list; either may be null, and a null list matches every
    /// extension. CustomExtensions is kept only on the global rule. Identity is the display name.
    /// </summary>
    private sealed record Selection(string Path, string[]? Extensions, bool Excluded = false,
        bool Global = false, bool IncludeSubfolders = true, string? Identity = null,
        string[]? PublishExtensions = null, string[]? CustomExtensions = null)
    {
        public override string ToString() => Path;
    }
    /// <summary>
    /// Tag for folder rows. HasChildren comes from the subtree file count, so a folder can be
    /// expanded as soon as any file lies below it, even if it has no subfolders.
    /// </summary>
    private sealed record FolderRow(string Path, bool HasChildren);
    /// <summary>
    /// A tree node built by BuildLibraryTree. Rule is set only on top-level nodes. Children are
    /// keyed by a single path segment and sorted case-insensitively. Files holds only the files
    /// directly inside this folder, while the four counters add up the whole subtree.
    /// </summary>
    private sealed class LibraryFolder(string path, Selection? rule)
    {
        public string Path { get; } = path;
        public Selection? Rule { get; } = rule;
        public SortedDictionary<string, LibraryFolder> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<SharedFile> Files { get; } = [];
        public int TotalCount { get; set; }
        public int SharedCount { get; set; }
        public long TotalBytes { get; set; }
        public long SharedBytes { get; set; }
    }
    private readonly ListView files = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        AccessibleName = "Indexed files"
    };
    private readonly FlowLayoutPanel actions = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new(8, 5, 8, 5)
    };
    private readonly Label status = new() { AutoSize = true, Margin = new(8) };
    private readonly Button add = new() { Text = "Add Folder", AutoSize = true };
    private readonly Button addFiles = new() { Text = "Share Files…", AutoSize = true };
    private readonly Button editTypes = new() { Text = "Settings", AutoSize = true };
    /// <summary>
    /// Starts disabled. UpdateSelectionActions turns it on once ConfiguredFolders finds at least
    /// one folder that can be removed.
    /// </summary>
    private readonly Button remove = new() { Text = "Remove Folder", AutoSize = true, Enabled = false };
    private readonly Button refresh = new() { Text = "Refresh All", AutoSize = true };
    private readonly Button scan;
    /// <summary>
    /// Every file the last scan kept, shareable or not. indexedFiles is the shareable subset, and
    /// sharedPaths is the same subset as a path set for quick lookups while drawing rows.
    /// </summary>
    private SharedFile[] libraryFiles = [];
    private HashSet<string> sharedPaths = new(StringComparer.OrdinalIgnoreCase);
    private LibraryFolder[] libraryTree = [];
    /// <summary>
    /// May return null when there is no Secondary session. When a session is present, publication
    /// prefers it over the Primary connection.
    /// </summary>
    private readonly Func<WpnSession?> getSecondary;
    private readonly Func<IReadOnlyList<SharedFile>, Task<string>> publishPrimary;
    /// <summary>
    /// Receives the full shareable list whenever it changes, including before a rescan that follows
    /// a rule change that removes files.
    /// </summary>
    private readonly Action<IReadOnlyList<SharedFile>> restrictPrimary;
    private readonly Func<bool> primaryConnected;
    private readonly Func<string[]> getPrimaryPublishedPaths;
    private readonly Func<WpnSession, Task> reconnectSecondary;
    private bool publishing;
    /// <summary>
    /// The Secondary session that last received a full publication. Later changes on the same
    /// session are appended instead of republished; a new or missing session resets this.
    /// </summary>
    private WpnSession? publishedSession;
    /// <summary>
    /// Set whenever the published set may be out of date. SynchronizePublicationAsync clears it at
    /// the start of each pass, so a request that arrives during a pass causes one more pass.
    /// </summary>
    private bool publicationQueued;
    /// <summary>
    /// Paths the active connection reports as published. RenderLibrary reads these only indirectly,
    /// and they are refreshed after each publication pass.
    /// </summary>
    private HashSet<string> publishedPaths = new(StringComparer.OrdinalIgnoreCase);
    private bool scanning;
    /// <summary>
    /// Cancelled and disposed when the control is disposed, which ends any waiting
    /// RefreshAfterDownloadAsync.
    /// </summary>
    private readonly CancellationTokenSource libraryLifetime = new();
    /// <summary>
    /// Ensures at most one download-triggered rescan waits at a time. Further completed downloads
    /// that arrive while one is pending are covered by that same rescan.
    /// </summary>
    private bool downloadRefreshQueued;
    /// <summary>
    /// The single load task. It is created lazily by GetFileCountAsync, and every caller awaits
    /// this same instance.
    /// </summary>
    private Task? initialization;
    private IReadOnlyList<SharedFile> indexedFiles = [];
    /// <summary>
    /// Count of entries the last scan could not read. It is reported by ShowLibraryTotals only when
    /// it is above zero.
    /// </summary>
    private int unavailableEntries;
    internal event Action? LibrarySettingsRequested;
    internal event Action? SearchNetworkRequested;
    /// <summary>
    /// Awaited with the full local path of the selected file.
    /// </summary>
    internal event Func<string, Task>? SearchForFileRequested;

    /// <summary>Re-colours the library's list, action bar and status text.</summary>
    internal void ApplyListColours(ClientPreferences preferences)
    {
        // High contrast always uses system colours. Otherwise a saved preference, stored as an
        // ARGB integer, wins over the theme default.
        bool highContrast = SystemInformation.HighContrast;
        // With native controls the list is not owner-drawn, so DrawSubItem does not run. The
        // checkbox hit test in MouseDown then relies on the state-image location instead of
        // computed coordinates.
        files.OwnerDraw = !FileListTheme.NativeControls;
        files.BackColor = highContrast ? SystemColors.Window
            : preferences.ListBackground is { } background
                ? Color.FromArgb(background) : FileListTheme.Background;
        files.ForeColor = highContrast ? SystemColors.WindowText
            : preferences.ListForeground is { } foreground
                ? Color.FromArgb(foreground) : FileListTheme.Text;
        // Assigns the control and the action bar in one statement, so both share the same
        // background.
        BackColor = actions.BackColor = FileListTheme.NativeControls
            ? SystemColors.Control : LibraryBackground;
        status.ForeColor = FileListTheme.NativeControls
            ? SystemColors.ControlText : FileListTheme.Status;
        foreach (var button in actions.Controls.OfType<Button>()) FileListTheme.StyleButton(button);
        files.Invalidate();
    }

    /// <summary>
    /// The first call starts loading and scanning; later calls wait for the same task. The count
    /// returned is the shareable subset (indexedFiles), not every file in the library.
    /// </summary>
    public async Task<uint> GetFileCountAsync()
    {
        initialization ??= LoadLibraryAsync();
        await initialization;
        return (uint)indexedFiles.Count;
    }

    public SharedLibraryView(Func<WpnSession?> getSecondary, Func<IReadOnlyList<SharedFile>, Task<string>> publishPrimary,
        Action<IReadOnlyList<SharedFile>> restrictPrimary, Func<bool> primaryConnected,
        Func<string[]> getPrimaryPublishedPaths, Func<WpnSession, Task> reconnectSecondary)
    {
        this.getSecondary = getSecondary;
        this.publishPrimary = publishPrimary;
        this.restrictPrimary = restrictPrimary;
        this.primaryConnected = primaryConnected;
        this.getPrimaryPublishedPaths = getPrimaryPublishedPaths;
        this.reconnectSecondary = reconnectSecondary;
        // Cancels first so a pending download refresh observes cancellation before the token
        // source is disposed.
        Disposed += (_, _) =>
        {
            libraryLifetime.Cancel();
            libraryLifetime.Dispose();
        };
        Dock = DockStyle.Fill;
        // Three 19 px state images. Index 0 is drawn from Normal as a red cross and means
        // shareable but private. Index 1 is drawn from Checked as a green tick and means shared.
        // Index 2 is drawn from Flat as a plain checkbox and means the folder's type rules forbid
        // sharing. FileRow picks these indexes.
        ImageList shareChecks = new() { ImageSize = new(19, 19), ColorDepth = ColorDepth.Depth32Bit };
        foreach (var state in new[] { ButtonState.Normal, ButtonState.Checked, ButtonState.Flat })
        {
            using Bitmap image = new(19, 19);
            using Graphics graphics = Graphics.FromImage(image);
            // In high contrast all three images fall back to the system checkbox glyph. The Flat
            // image always does.
            if (SystemInformation.HighContrast || state.HasFlag(ButtonState.Flat))
                ControlPaint.DrawCheckBox(graphics, new Rectangle(2, 2, 15, 15), state);
            else
            {
                bool positive = state == ButtonState.Checked;
                using SolidBrush fill = new(positive ? FileListTheme.ShareGreen : FileListTheme.ShareRed);
                using Pen cross = new(Color.Black, 2);
                graphics.FillRectangle(fill, 2, 2, 15, 15);
                if (positive)
                {
                    Point[] mark = [new(5, 9), new(8, 12), new(13, 6)];
                    graphics.DrawLines(cross, mark);
                }
                else
                {
                    graphics.DrawLine(cross, 6, 6, 12, 12);
                    graphics.DrawLine(cross, 12, 6, 6, 12);
                }
            }
            // A clone is added because the using declarations dispose the drawn bitmap at the end
            // of each loop pass.
            shareChecks.Images.Add((Image)image.Clone());
        }
        files.StateImageList = shareChecks;
        // The extra height is normally invisible beneath the 19 px share
        // checkbox. In high contrast it expands the highlighted row enough to
        // make the tree connectors readable without requiring app-rendered rows.
        ImageList rowHeight = new() { ImageSize = new(16, 26), ColorDepth = ColorDepth.Depth32Bit };
        // Only the image size matters here. It sets the row height to 26 px.
        rowHeight.Images.Add(new Bitmap(16, 26));
        files.SmallImageList = rowHeight;
        Disposed += (_, _) => rowHeight.Dispose();
        // Paints headers with the theme's header colour and light text, and cuts long titles with
        // an ellipsis.
        files.DrawColumnHeader += (_, args) =>
        {
            using SolidBrush background = new(LibraryHeader);
            args.Graphics.FillRectangle(background, args.Bounds);
            TextRenderer.DrawText(args.Graphics, args.Header?.Text ?? "", files.Font,
                Rectangle.Inflate(args.Bounds, -8, 0), Color.WhiteSmoke,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        // Draws each cell by hand. Selected rows get the selection colour, and odd rows are shaded
        // 3.5% lighter than the list background.
        files.DrawSubItem += (_, args) =>
        {
            if (args.Item is not { } row || args.SubItem is not { } cell) return;
            bool selected = row.Selected;
            Color back = selected ? LibrarySelection : args.ItemIndex % 2 == 0 ? files.BackColor
                : ControlPaint.Light(files.BackColor, 0.035f);
            using (SolidBrush background = new(back)) args.Graphics.FillRectangle(background, args.Bounds);
            Rectangle text = Rectangle.Inflate(args.Bounds, -8, 0);
            string value = cell.Text;
            // The first column's text starts with 4 spaces per indent level (see Indent) for
            // unowned drawing. Here those spaces are cut off and the text is moved by pixels
            // instead. For example, at depth 2 the first 8 characters are removed and the text
            // starts 8 + 46 px from the cell's left edge.
            if (args.ColumnIndex == 0)
            {
                int indent = row.IndentCount;
                int prefix = Math.Min(indent * 4, value.Length);
                value = value[prefix..];
                int left = LibraryItemLeft(args.Bounds.Left, indent);
                // Only file rows draw a share checkbox. The text then moves 25 px, the 19 px image
                // plus a 6 px gap, and the checkbox is centred vertically.
                if (row.Tag is SharedFile && row.StateImageIndex >= 0)
                {
                    shareChecks.Draw(args.Graphics, left, args.Bounds.Top + (args.Bounds.Height - 19) / 2, row.StateImageIndex);
                    left += 25;
                }
                // Math.Max keeps the text rectangle from getting a negative width when the column
                // is narrower than the indent.
                text = Rectangle.FromLTRB(left, text.Top, Math.Max(left, text.Right), text.Bottom);
            }
            // Column 6 is Share. Its tick and cross text is coloured green or red only on dark row
            // backgrounds, where those colours stay readable.
            bool colourShareText = args.ColumnIndex == 6 && back.GetBrightness() < .5f;
            Color foreground = colourShareText && value.StartsWith('✓') ? FileListTheme.ShareGreen
                : colourShareText && value.StartsWith('×') ? FileListTheme.ShareRed
                : selected ? Color.White : files.ForeColor;
            // NoPrefix stops an '&' in a file name from being drawn as a mnemonic underline.
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
            if (args.Header?.TextAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
            TextRenderer.DrawText(args.Graphics, value, files.Font, text, foreground, flags);
            // Draws the focus frame once per row, on the first column, and only while the list
            // itself has focus.
            if (args.ColumnIndex == 0 && selected && row.Focused && files.Focused)
                ControlPaint.DrawFocusRectangle(args.Graphics, Rectangle.Inflate(args.Bounds, -2, -2), foreground, back);
        };
        Disposed += (_, _) => shareChecks.Dispose();
        // Column indexes matter: 0 is the tree name, 5 the file count for folder rows and 6 the
        // share state. Bitrate, Time and Freq are left empty by FileRow and passed to
        // SharedMediaColumns.Fill.
        files.Columns.Add("Name", 650);
        files.Columns.Add("Size", 125, HorizontalAlignment.Right);
        files.Columns.Add("Bitrate", 70, HorizontalAlignment.Right);
        files.Columns.Add("Time", 65, HorizontalAlignment.Right);
        files.Columns.Add("Freq", 70, HorizontalAlignment.Right);
        files.Columns.Add("Files", 65, HorizontalAlignment.Right);
        files.Columns.Add("Share", 85);
        files.MultiSelect = false;
        files.HideSelection = false;
        files.ShowItemToolTips = true;
        files.Resize += (_, _) =>
        {
            // The Name column takes the remaining width, with at least 300 px, after the other
            // columns and room for a vertical scroll bar. For a client width of 1200 the other
            // columns total 480, so with a 17 px scroll bar Name becomes 703.
            files.Columns[0].Width = Math.Max(300,
                files.ClientSize.Width - files.Columns.Cast<ColumnHeader>().Skip(1)
                    .Sum(column => column.Width) - SystemInformation.VerticalScrollBarWidth);
        };
        var fileMenu = new ContextMenuStrip();
        var expand = fileMenu.Items.Add("Expand", null, (_, _) =>
        {
            if (SelectedRow() is { Tag: FolderRow } row) Toggle(row);
        });
        var open = fileMenu.Items.Add("Open Folder", null, (_, _) => OpenSelectedFolder());
        var unshare = fileMenu.Items.Add("Unshare", null, async (_, _) => await UnshareSelectedAsync());
        var typeMenu = fileMenu.Items.Add("File Types for This Folder…", null, async (_, _) =>
        {
            // Only a folder row that is exactly a configured, non-excluded, non-global root has
            // editable type settings. Subfolder rows do nothing here.
            if (SelectedRow()?.Tag is not FolderRow folder ||
                Roots().FirstOrDefault(item => !item.Excluded && !item.Global && SamePath(item.Path, folder.Path)) is not { } root) return;
            if (ChooseFolderOptions(root, false) is { } updated) await SaveSelectionAsync(updated);
        });
        var searchForFile = fileMenu.Items.Add("Search for this file", null, async (_, _) =>
        {
            if (SelectedRow()?.Tag is SharedFile file && SearchForFileRequested is { } search)
                await search(file.Path);
        });
        var copyHash = fileMenu.Items.Add("Copy WinMX hash", null, async (_, _) => await CopyFileHashAsync());
        // The menu is suppressed when no row is selected. Rows for missing entries carry a
        // Selection tag, so the menu still opens for them and offers Unshare Folder.
        fileMenu.Opening += (_, canceled) =>
        {
            object? tag = SelectedRow()?.Tag;
            canceled.Cancel = tag is null;
            expand.Visible = tag is FolderRow { HasChildren: true };
            expand.Text = tag is FolderRow { Path: var path } && expanded.Contains(path) ? "Collapse" : "Expand";
            open.Enabled = SelectedFolder() is { } folder && Directory.Exists(folder);
            copyHash.Visible = searchForFile.Visible = tag is SharedFile;
            // Three labels share one item. A private file offers "Share File", a shared file "Make
            // File Private", and any other row "Unshare Folder". The action itself is chosen in
            // UnshareSelectedAsync.
            unshare.Text = tag is SharedFile sharedFile ? privateFiles.Contains(sharedFile.Path) ? "Share File" : "Make File Private" : "Unshare Folder";
            // Disabled while scanning, and for files the folder rules do not allow to share.
            // ToggleFileShare would ignore such files anyway.
            unshare.Enabled = !scanning && (tag is not SharedFile sharedKnown || IsShared(sharedKnown.Path, Roots()));
            typeMenu.Enabled = !scanning;
            typeMenu.Visible = tag is FolderRow configured && Roots().Any(root =>
                !root.Global && !root.Excluded && SamePath(root.Path, configured.Path));
        };
        // A right-click first selects the hit row so the context menu acts on it. The owner-drawn
        // checkbox test uses the same LibraryItemLeft offset and 19 px width that DrawSubItem
        // paints with. Single left-clicks in the first 20 px at a folder's indent toggle
        // expansion.
        files.MouseDown += (_, args) =>
        {
            var hit = files.HitTest(args.Location);
            if (hit.Item is not { } row) return;
            if (args.Button == MouseButtons.Right) row.Selected = true;
            int itemLeft = LibraryItemLeft(row.SubItems[0].Bounds.Left, row.IndentCount);
            bool onCheckbox = files.OwnerDraw ? args.X >= itemLeft && args.X < itemLeft + 19
                : (hit.Location & ListViewHitTestLocations.StateImage) != 0;
            if (args.Button == MouseButtons.Left && args.Clicks == 1 && row.Tag is SharedFile file && onCheckbox)
                ToggleFileShare(file);
            if (args.Button == MouseButtons.Left && args.Clicks == 1 &&
                row.Tag is FolderRow && args.X >= itemLeft && args.X < itemLeft + 20) Toggle(row);
        };
        files.KeyDown += (_, args) =>
        {
            // Space toggles the selected file's share state. SuppressKeyPress stops the key from
            // also reaching the ListView.
            if (args.KeyCode != Keys.Space || SelectedRow()?.Tag is not SharedFile file) return;
            args.SuppressKeyPress = true;
            ToggleFileShare(file);
        };
        files.DoubleClick += (_, _) =>
        {
            if (SelectedRow() is { Tag: FolderRow } row) Toggle(row);
        };
        files.ContextMenuStrip = fileMenu;
        Disposed += (_, _) => fileMenu.Dispose();
        scan = new Button
        {
            Text = "Scan For Media…",
            AutoSize = true
        };
        scan.Click += async (_, _) => await ScanForMediaAsync();
        var searchNetwork = new Button { Text = "Search Network…", AutoSize = true };
        searchNetwork.Click += (_, _) => SearchNetworkRequested?.Invoke();
        // The toolbar's buttons, listed left to right in the order they appear.
        actions.Controls.AddRange([add, remove, refresh, editTypes, scan, searchNetwork, addFiles]);
        // Three rows: the toolbar and the status line size to their content, and the list takes
        // the rest.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        content.RowStyles.Add(new(SizeType.AutoSize));
        content.RowStyles.Add(new(SizeType.Percent, 100));
        content.RowStyles.Add(new(SizeType.AutoSize));
        content.Controls.Add(actions, 0, 0);
        content.Controls.Add(files, 0, 1);
        content.Controls.Add(status, 0, 2);
        Controls.Add(content);
        add.Click += async (_, _) =>
        {
            using FolderBrowserDialog picker = new()
            {
                Description = "Choose a folder to add to the library",
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // A trailing separator is removed so later SamePath and IsWithin checks compare the
            // same form. If this folder is already a non-excluded rule, its settings open for
            // editing. Otherwise a new rule with subfolders on is offered, with isNew set so it
            // inherits the global defaults.
            string path = Path.TrimEndingDirectorySeparator(picker.SelectedPath);
            var existing = Roots().FirstOrDefault(root => !root.Excluded && SamePath(root.Path, path));
            if (ChooseFolderOptions(
                existing ?? new(path, null, false, false, true), existing is null) is { } updated)
                await SaveSelectionAsync(updated);
        };
        addFiles.Click += async (_, _) =>
        {
            using OpenFileDialog picker = new()
            {
                Title = "Choose files to index",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Multiselect = true,
                Filter = "All files (*.*)|*.*|" + string.Join("|", FileTypes.Select(group =>
                    group.Name + "|" + string.Join(";",
                        group.Extensions.Split(' ').Select(extension => "*" + extension))))
            };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // Each chosen file becomes its own rule that matches every type, replacing any rule
            // with exactly that path. BuildLibraryTree keeps directories only, so these files
            // appear as top-level rows in RenderLibrary.
            await SaveAndScanAsync(Roots().Where(root => !picker.FileNames.Contains(root.Path, StringComparer.OrdinalIgnoreCase))
                .Concat(picker.FileNames.Select(path => new Selection(path, null, false, false, true))));
        };
        editTypes.Click += (_, _) => LibrarySettingsRequested?.Invoke();
        // Rebuilt on each Remove Folder click from the current ConfiguredFolders, then shown under
        // the button.
        var folderMenu = new ContextMenuStrip();
        Disposed += (_, _) => folderMenu.Dispose();
        remove.Click += async (_, _) =>
        {
            if (scanning) return;
            // Old items are removed and disposed one by one, so the handlers from the previous
            // build do not pile up.
            while (folderMenu.Items.Count > 0)
            {
                var item = folderMenu.Items[0];
                folderMenu.Items.RemoveAt(0);
                item.Dispose();
            }
            foreach (var option in ConfiguredFolders())
            {
                // The label shows the identity, or the folder name if there is none, followed by
                // the full path. '&' is doubled so the menu shows it literally instead of as a
                // mnemonic.
                string label = (option.Identity ?? Path.GetFileName(option.Path)) + " (" + option.Path + ")";
                folderMenu.Items.Add(label.Replace("&", "&&"), null, async (_, _) =>
                {
                    if (scanning) return;
                    // Deletes every rule whose path matches instead of adding an exclusion, then
                    // saves and rescans. The scanning check is repeated because a scan may have
                    // started after the menu opened.
                    await SaveAndScanAsync(Roots().Where(item => !SamePath(item.Path, option.Path)));
                });
            }
            if (folderMenu.Items.Count > 0) folderMenu.Show(remove, new Point(0, remove.Height));
        };
        refresh.Click += async (_, _) => await ScanAsync();
        // Showing the control starts the lazy load if nothing else has.
        Load += async (_, _) => await GetFileCountAsync();
    }
    private Selection[] Roots()
    {
        return selections;
    }
    private ListViewItem? SelectedRow()
    {
        return files.SelectedItems.Count == 0 ? null : files.SelectedItems[0];
    }
    /// <summary>
    /// Compares case-insensitively and ignores one trailing separator, so "C:\Music\" equals
    /// "c:\music". It does not resolve relative segments or mixed separators.
    /// </summary>
    private static bool SamePath(string first, string second)
    {
        return string.Equals(Path.TrimEndingDirectorySeparator(first),
            Path.TrimEndingDirectorySeparator(second), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A separator is added before the prefix test so that "C:\Music2\a.mp3" is not treated as
    /// inside "C:\Music". A path equal to the root also counts as within it.
    /// </summary>
    private static bool IsWithin(string file, string root)
    {
        return SamePath(file, root) || file.StartsWith(
            Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }
    private string? SelectedFolder()
    {
        object? tag = SelectedRow()?.Tag;
        // A folder row gives its own path and a file row the file's folder. A missing-entry row
        // gives its path if that exists as a directory, otherwise its parent directory.
        return tag is FolderRow folder ? folder.Path : tag is SharedFile file ? Path.GetDirectoryName(file.Path) :
            tag is Selection root ? (Directory.Exists(root.Path) ? root.Path : Path.GetDirectoryName(root.Path)) : null;
    }
    private void OpenSelectedFolder()
    {
        string? folder = SelectedFolder();
        if (folder is null || !Directory.Exists(folder)) return;
        // Shell execution opens the folder in the system file browser. A launch failure is shown
        // in the status line instead of being thrown.
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Win32Exception ex) { status.Text = ex.Message; }
    }
    /// <summary>
    /// A file row toggles its private flag. A folder or missing-entry row saves an Excluded rule
    /// for that path. Because SaveSelectionAsync replaces any rule with the same path, unsharing a
    /// root's own row turns that root's rule into the exclusion.
    /// </summary>
    private async Task UnshareSelectedAsync()
    {
        if (scanning) return;
        if (SelectedRow()?.Tag is SharedFile file)
        {
            ToggleFileShare(file);
            return;
        }
        string? path = SelectedRow()?.Tag switch
        {
            FolderRow folder => folder.Path,
            Selection root => root.Path,
            _ => null
        };
        if (path is null) return;
        await SaveSelectionAsync(new(path, null, true));
    }
    private IEnumerable<Selection> ConfiguredFolders()
    {
        // Lists the folders the Remove Folder menu offers. An entry without an identity must exist
        // as a directory, so single-file rules from Share Files, which have no identity, are not
        // listed.
        return Roots().Where(root => !root.Global && !root.Excluded && (root.Identity is not null || Directory.Exists(root.Path)));
    }
    private void UpdateSelectionActions()
    {
        // Remove is enabled only when not scanning and at least one folder can be removed.
        remove.Enabled = !scanning && ConfiguredFolders().Any();
        editTypes.Enabled = !scanning;
    }
    private void ToggleFileShare(SharedFile file)
    {
        // Ignores files that folder rules already block. Making those private or public would
        // change nothing that is shared.
        if (scanning || !IsShared(file.Path, Roots())) return;
        // Works on a copy and saves it first. The in-memory set changes only after a successful
        // save, so a failed write leaves the view and the saved state in agreement.
        var changed = new HashSet<string>(privateFiles, StringComparer.OrdinalIgnoreCase);
        if (!changed.Remove(file.Path)) changed.Add(file.Path);
        try { SaveJson(PrivateFilesPath, changed); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save file sharing. " + ex.Message;
            return;
        }
        privateFiles.Clear();
        privateFiles.UnionWith(changed);
        // Recomputes the shareable set and restricts uploads. The view is then redrawn with the
        // file still selected, and the new set is queued for publication.
        ApplyShareState(Roots());
        RenderLibrary(file.Path);
        ShowLibraryTotals();
        QueuePublication();
    }
    internal void RefreshPublicationIndicators()
    {
        if (IsDisposed) return;
        // Reads the published paths from the Secondary session when there is one, otherwise from
        // the Primary side. The tree is then rebuilt so folder counts show the change.
        publishedPaths = new(getSecondary()?.GetPublishedLocalFiles() ?? getPrimaryPublishedPaths(), StringComparer.OrdinalIgnoreCase);
        BuildLibraryTree(Roots());
        RenderLibrary();
        ShowLibraryTotals();
    }
    private bool CanShareFile(string path, Selection[] roots)
    {
        // The folder rules decide whether a path may be shared, and the private set can still veto
        // it.
        return !privateFiles.Contains(path) && IsShared(path, roots);
    }
    private ListViewItem FileRow(SharedFile file, int depth)
    {
        bool shared = sharedPaths.Contains(file.Path);
        var row = new ListViewItem([Indent(depth) + Path.GetFileName(file.Path), file.Size.ToString("N0"), "", "", "", "", shared ? "✓ Yes" : "× No"])
        {
            Tag = file,
            ToolTipText = IsShared(file.Path, Roots()) ? file.Path : file.Path + " · Sharing disabled by the folder's file-type settings",
            UseItemStyleForSubItems = false,
            IndentCount = depth,
            StateImageIndex = shared ? 1 : IsShared(file.Path, Roots()) ? 0 : 2
        };
        // Native drawing needs per-cell colour here, which UseItemStyleForSubItems = false allows.
        // Green or red is used only on dark list backgrounds below 0.35 brightness.
        if (!SystemInformation.HighContrast && files.BackColor.GetBrightness() < .35f)
            row.SubItems[6].ForeColor = shared ? FileListTheme.ShareGreen : FileListTheme.ShareRed;
        return ElleTix.MediaDetails.SharedMediaColumns.Fill(row, file.Path);
    }
    private static int LibraryItemLeft(int left, int depth)
    {
        // 8 px padding plus 23 px per indent level. DrawSubItem and MouseDown both rely on this,
        // so the drawn checkbox and its click area stay aligned.
        return left + 8 + depth * 23;
    }
    private static string Indent(int depth)
    {
        // 4 spaces per level. DrawSubItem cuts off exactly depth * 4 characters, so the two must
        // change together.
        return new string(' ', depth * 4);
    }
    private void Toggle(ListViewItem row)
    {
        // Files and folders with no files below them cannot be expanded. Remove and Add flip the
        // folder's membership in one step.
        if (row.Tag is not FolderRow folder || !folder.HasChildren) return;
        if (!expanded.Remove(folder.Path)) expanded.Add(folder.Path);
        // The view redraws before the save, so a failed save still leaves the new expansion
        // visible and reports only a status message.
        RenderLibrary(folder.Path);
        try { SaveJson(ExpansionPath, expanded); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save expanded folders. " + ex.Message;
        }
    }
    private void BuildLibraryTree(Selection[] roots)
    {
        // Only existing directories become tree roots, sorted by path. Excluded, global and
        // single-file rules are left out.
        libraryTree = roots
            .Where(root => !root.Global && !root.Excluded && Directory.Exists(root.Path))
            .OrderBy(root => root.Path, StringComparer.OrdinalIgnoreCase)
            .Select(root => new LibraryFolder(root.Path, root)).ToArray();
        foreach (var file in libraryFiles)
        {
            // Each file goes to the deepest root that contains it, the one with the longest path.
            // A root nested inside another therefore owns its own files.
            var root = libraryTree.Where(root => IsWithin(file.Path, root.Path))
                .MaxBy(root => root.Path.Length);
            if (root is null) continue;
            // Gives "." for a file directly in the root. For root C:\M and file C:\M\A\B\x.mp3 it
            // gives "A\B", so nodes A and B are created or reused, all three nodes get the counts,
            // and x.mp3 is added to B's Files.
            string relative = Path.GetRelativePath(root.Path, Path.GetDirectoryName(file.Path)!);
            var folders = new List<LibraryFolder> { root };
            if (relative != ".")
            {
                foreach (string part in relative.Split(Path.DirectorySeparatorChar))
                {
                    if (!root.Children.TryGetValue(part, out var child))
                        root.Children.Add(part, child = new(Path.Combine(root.Path, part), null));
                    // The variable now walks down the chain. After the loop it is the file's own
                    // folder, which receives the file.
                    root = child;
                    folders.Add(root);
                }
            }
            // Bytes and counts are added to every folder on the chain, so each node totals its
            // whole subtree. Shared totals follow sharedPaths, so ApplyShareState must run first.
            bool shared = sharedPaths.Contains(file.Path);
            foreach (var folder in folders)
            {
                folder.TotalCount++;
                folder.TotalBytes += file.Size;
                if (shared)
                {
                    folder.SharedCount++;
                    folder.SharedBytes += file.Size;
                }
            }
            root.Files.Add(file);
        }
    }
    /// <summary>
    /// Rows are built depth-first. Each folder row is followed, only when expanded, by its
    /// subfolders and then its own files. Next come library files outside every tree root, then a
    /// plain "Unavailable" row for each configured entry that exists neither as a folder nor as a
    /// file.
    /// </summary>
    private void RenderLibrary(string? selectedFolder = null)
    {
        // The top visible folder of a scrolled list is remembered so the scroll position survives
        // the rebuild; an unscrolled list stays at its start (Mono's ListView throws when TopItem
        // is set to a lower row of a list with nothing to scroll).
        var topFolder = files.TopItem is { Index: > 0 } top ? top.Tag as FolderRow : null;
        var rows = new List<ListViewItem>();

        void Add(LibraryFolder folder, int depth)
        {
            bool isExpanded = expanded.Contains(folder.Path);
            // Folder rows reuse the Size and Files columns for subtree totals. The Share column
            // reads like "3 shared · 5 here", where the second part counts files directly inside
            // the folder.
            rows.Add(new([Indent(depth) + Path.GetFileName(folder.Path),
                folder.TotalBytes.ToString("N0"), "", "", "", folder.TotalCount.ToString("N0"),
                folder.SharedCount + " shared" + (folder.Files.Count == 0 ? "" : $" · {folder.Files.Count:N0} here")])
            { Tag = new FolderRow(folder.Path, folder.TotalCount > 0), IndentCount = depth, StateImageIndex = 2 });
            if (isExpanded) foreach (var child in folder.Children.Values) Add(child, depth + 1);
            if (isExpanded) foreach (var file in folder.Files) rows.Add(FileRow(file, depth + 1));
        }

        foreach (var root in libraryTree) Add(root, 0);
        foreach (var file in libraryFiles.Where(file => !libraryTree.Any(root => IsWithin(file.Path, root.Path))))
            rows.Add(FileRow(file, 0));
        foreach (var missing in Roots().Where(item => !item.Excluded && !item.Global &&
            !Directory.Exists(item.Path) && !File.Exists(item.Path)))
            rows.Add(new(missing.Path) { Tag = missing, ToolTipText = "Unavailable" });

        files.BeginUpdate();
        try
        {
            files.Items.Clear();
            files.Items.AddRange(rows.ToArray());
            if (topFolder is not null && rows.FirstOrDefault(row => row.Tag is FolderRow folder &&
                SamePath(folder.Path, topFolder.Path)) is { } topRow) files.TopItem = topRow;
            // Matches a folder row or a file row. && binds tighter than ||, so each path test
            // applies to its own tag type. ToggleFileShare passes a file path here to keep that
            // file selected.
            if (selectedFolder is not null && rows.FirstOrDefault(row => row.Tag is FolderRow folder &&
                SamePath(folder.Path, selectedFolder) || row.Tag is SharedFile file &&
                SamePath(file.Path, selectedFolder)) is { } selectedRow)
            {
                selectedRow.Selected = true;
                selectedRow.EnsureVisible();
            }
        }
        finally { files.EndUpdate(); }
    }
    private async Task ScanForMediaAsync()
    {
        // Runs in order: choose the type filters, choose a folder, run a recursive scan on a
        // worker thread, then pick from the folders that qualify. The filter dialog must return at
        // least one filter.
        if (scanning || ChooseMediaFilters() is not { Length: > 0 } filters) return;
        using FolderBrowserDialog picker = new()
        {
            Description = "Choose a folder to scan for media",
            SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        // The busy state is cleared in finally, even if the scan throws, so the toolbar buttons
        // come back.
        SetScanBusy(true);
        status.Text = "Looking for media…";
        Selection[] found;
        try
        {
            string path = picker.SelectedPath;
            found = await Task.Run(() =>
            {
                // Files are grouped by their directory. A filter applies to a folder when enough
                // of its files are both large enough and of a matching type. For example, with
                // Audio at 3 files and 200 KB, a folder holding four 300 KB .mp3 files gets the
                // extensions .mp3 .ogg.
                var candidates = SharedLibrary.Scan([path], true).Files.GroupBy(file => Path.GetDirectoryName(file.Path)!,
                    StringComparer.OrdinalIgnoreCase)
                    .Select(folder => new Selection(folder.Key, filters.Where(filter =>
                        folder.Count(file => file.Size >= filter.MinimumBytes && MatchesFileTypes(Path.GetExtension(file.Path),
                            filter.Extensions)) >= filter.MinimumFiles).SelectMany(filter => filter.Extensions).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        false, false, false, Path.GetFileName(folder.Key)));
                // Folders where no filter qualified are dropped.
                return candidates.Where(folder => folder.Extensions is { Length: > 0 }).ToArray();
            });
        }
        finally { SetScanBusy(false); }
        if (IsDisposed) return;
        // Drops folders that already have a rule with the same path, or that lie inside an
        // excluded path. A folder inside an existing root is still offered.
        found = found.Where(folder => !Roots().Any(root =>
            SamePath(folder.Path, root.Path) || root.Excluded && IsWithin(folder.Path, root.Path))).ToArray();
        if (found.Length == 0)
        {
            status.Text = "No new folders met the scan criteria.";
            return;
        }
        using var dialog = new InsetDialog
        {
            Text = "Add folders from scan",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(620, 340),
            MinimizeBox = false,
            MaximizeBox = false
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            HorizontalScrollbar = true
        };
        foreach (var folder in found)
            list.Items.Add(folder.Path + " (" + string.Join(" ", folder.Extensions!) + ")");
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true
        };
        var apply = new Button
        {
            Text = "Add selected folders",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel
        };
        buttons.Controls.AddRange([apply, cancel]);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = apply;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK || list.CheckedIndices.Count == 0)
        {
            status.Text = "Scan complete. No folders added.";
            return;
        }
        // Added rules share exactly the types they were detected for. IsShared still requires
        // those types to pass the global share list.
        await SaveAndScanAsync(Roots().Concat(list.CheckedIndices.Cast<int>().Select(index =>
            found[index] with { PublishExtensions = found[index].Extensions })));
    }

    /// <summary>Asks which file types to scan for, each with its own
    /// minimum file count and minimum file size.</summary>
    private MediaFilter[]? ChooseMediaFilters()
    {
        // One pair per FileTypes entry, in the same order: the minimum file count and the minimum
        // size in kilobytes shown as each row's default.
        var defaults = new (int Files, int Kilobytes)[] {
            (3,200), (3,700), (3,30), (8,5), (8,5), (5,1000), (10,2000), (5,60), (3,2), (3,1) };
        using var dialog = new InsetDialog
        {
            Text = "Scan For Media",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(595, 400), MinimizeBox = false,
            MaximizeBox = false, ShowInTaskbar = false
        };
        using Icon icon = NavigationIcons.CreateWindowIcon('\uE721');
        dialog.Icon = icon;
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Scan", FillWeight = 14 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "File type", ReadOnly = true, FillWeight = 54, SortMode = DataGridViewColumnSortMode.NotSortable
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "Min files", FillWeight = 16, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "Min KB", FillWeight = 16, SortMode = DataGridViewColumnSortMode.NotSortable });
        for (int index = 0; index < FileTypes.Length; index++)
        {
            var type = FileTypes[index];
            // The first three types, Audio, Video and Pictures, start checked.
            grid.Rows.Add(index < 3, type.Name + " (" + type.Extensions + ")",
                defaults[index].Files, defaults[index].Kilobytes);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new(0, 8, 0, 0) };
        var choose = new Button { Text = "Choose folder…", AutoSize = true,  MinimumSize = new(112, 32) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, MinimumSize = new(88, 32) };
        MediaFilter[]? result = null;
        choose.Click += (_, _) =>
        {
            // Commits a cell still being edited. If the edit is rejected, the dialog stays open.
            if (!grid.EndEdit()) return;
            var filters = new List<MediaFilter>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Cells[0].Value is not true) continue;
                // Each checked row needs a file count of at least 1 and a size of at least 0. One
                // bad row stops the whole dialog with a message.
                if (!int.TryParse(row.Cells[2].Value?.ToString(), out int files) ||
                    files < 1 || !int.TryParse(row.Cells[3].Value?.ToString(), out int kilobytes) || kilobytes < 0)
                {
                    MessageBox.Show(dialog, "Enter a positive file count and a non-negative file size.");
                    return;
                }
                // The size is stored in bytes as a long. For example, 200 KB becomes 204,800.
                filters.Add(new(FileTypes[row.Index].Extensions.Split(' '), files, kilobytes * 1024L));
            }
            // With nothing checked the button does nothing and the dialog stays open.
            if (filters.Count == 0) return;
            result = filters.ToArray();
            // Setting DialogResult closes the modal dialog, so ShowDialog below returns OK.
            dialog.DialogResult = DialogResult.OK;
        };
        buttons.Controls.AddRange([choose, cancel]);
        dialog.Controls.Add(grid);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = choose;
        dialog.CancelButton = cancel;
        FileListTheme.ApplyControls(dialog);
        dialog.BackColor = SystemColors.Control;
        if (!FileListTheme.NativeControls)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = FileListTheme.Background;
            grid.GridColor = FileListTheme.Border;
            grid.ColumnHeadersDefaultCellStyle.BackColor = FileListTheme.Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = FileListTheme.Text;
            grid.DefaultCellStyle.BackColor = FileListTheme.Background;
            grid.DefaultCellStyle.ForeColor = FileListTheme.Text;
            grid.DefaultCellStyle.SelectionBackColor = FileListTheme.Selection;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(25, 36, 50);
        }
        return dialog.ShowDialog(this) == DialogResult.OK ? result : null;
    }
    /// <summary>Builds the settings page: the list of available file types
    /// and a button for the defaults applied to new folders.</summary>
    internal Control CreateLibrarySettingsPage()
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        var available = new ListBox { Width = 345, Height = 164, AccessibleName = "Available file types" };
        var newFolderDefaults = new Button { Text = "New folder defaults…", AutoSize = true };
        panel.Controls.AddRange([new Label { Text = "Available file types", AutoSize = true }, available, newFolderDefaults]);
        // The list loads again each time the page is shown. It first waits for the library load so
        // that any saved global rule and its custom extensions are present.
        panel.VisibleChanged += async (_, _) =>
        {
            if (!panel.Visible) return;
            await GetFileCountAsync();
            if (!panel.IsDisposed) load();
        };
        // Built-in groups come first, then the global rule's custom extensions as bare entries.
        void load()
        {
            available.Items.Clear();
            available.Items.AddRange([.. FileTypes.Select(type => $"{type.Name} ({type.Extensions})")]);
            var rule = Roots().FirstOrDefault(root => root.Global);
            available.Items.AddRange(rule?.CustomExtensions ?? []);
        }
        newFolderDefaults.Click += async (_, _) =>
        {
            await GetFileCountAsync();
            if (panel.IsDisposed || scanning) return;
            // With no global rule yet, a new one is offered with an empty path and the default
            // include and share lists. Saving it creates the global rule.
            var rule = Roots().FirstOrDefault(root => root.Global) ?? new("", DefaultIncludes,
                false, true, true, null, DefaultPublish);
            if (ChooseFolderOptions(rule, false, panel.FindForm()) is { } updated)
            {
                await SaveSelectionAsync(updated);
                if (!panel.IsDisposed) load();
            }
        };
        load();
        return panel;
    }
    private Task SaveSelectionAsync(Selection selection)
    {
        // Removes any rule with the same path and appends the new one. The global rule's path is
        // empty, so saving defaults replaces the previous global rule.
        return SaveAndScanAsync(Roots().Where(item => !SamePath(item.Path, selection.Path)).Append(selection));
    }
    /// <summary>Asks for a folder's library identity and the file types it
    /// includes and shares.</summary>
    private Selection? ChooseFolderOptions(Selection selection, bool isNew, IWin32Window? owner = null)
    {
        // The global rule, if any, supplies the starting state for new folders and for types that
        // have no explicit share list.
        var fallback = Roots().FirstOrDefault(root => root.Global);
        // A new folder inherits the global include list, or DefaultIncludes. An existing one shows
        // its own list, where null checks every row because MatchesFileTypes treats null as
        // matching everything.
        var include = isNew ? fallback?.Extensions ?? DefaultIncludes : selection.Extensions;
        // An explicit share list always wins. Otherwise the global editor and new folders use the
        // global share list, then the global include list, then DefaultPublish. An existing folder
        // without its own list shows the global include list, or every built-in type.
        var share = selection.PublishExtensions ?? (selection.Global || isNew
            ? fallback?.PublishExtensions ?? fallback?.Extensions ?? DefaultPublish
            : fallback?.Extensions ?? FileTypes.SelectMany(type => type.Extensions.Split(' ')).ToArray());
        using InsetDialog dialog = new()
        {
            Text = selection.Global ? "Shared File Types" : isNew ? "Add Library Folder" : "Library Folder Settings",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(560, 465), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, Font = Font
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(12)
        };
        string folderName = Path.GetFileName(selection.Path);
        // A drive root such as "C:\" or the global rule's empty path has no file name, so the full
        // path is used instead.
        if (folderName.Length == 0) folderName = selection.Path;
        var identity = new TextBox { Dock = DockStyle.Top, Text = selection.Identity ?? folderName };
        // The path and identity fields exist only for folder rules. The global editor shows the
        // type grid and the custom-extension box.
        if (!selection.Global)
        {
            layout.Controls.Add(new Label { Text = "Local Folder Path", AutoSize = true });
            layout.Controls.Add(new Label { Text = selection.Path, AutoEllipsis = true, Dock = DockStyle.Top });
            layout.Controls.Add(new Label { Text = "Library Identity", AutoSize = true });
            layout.Controls.Add(identity);
        }
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, MultiSelect = false, RowHeadersVisible = false,
            AccessibleName = "Included and shared file types",
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
        };
        grid.DefaultCellStyle.Padding = new(3);
        if (!SystemInformation.HighContrast)
        {
            grid.BackgroundColor = Color.FromArgb(24, 30, 39);
            grid.GridColor = Color.FromArgb(59, 70, 87);
            grid.DefaultCellStyle.BackColor = grid.BackgroundColor;
            grid.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 75, 106);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(32, 40, 51);
        }
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Include", FillWeight = 18 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "File type", ReadOnly = true, FillWeight = 64, SortMode = DataGridViewColumnSortMode.NotSortable
        });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Share", FillWeight = 18 });
        // Checkbox edits are committed at once. CellValueChanged then fires immediately and
        // redraws the row, so the Share box's colour, which depends on Include, follows each
        // click.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        grid.CellValueChanged += (_, cell) =>
        {
            if (cell.RowIndex >= 0) grid.InvalidateRow(cell.RowIndex);
        };
        grid.CellPainting += PaintTypeCheckbox;
        // Extensions in any of the lists that are not built in get their own rows, named by the
        // bare extension. Each row's Tag holds its pattern array, and a box starts checked only
        // when every pattern in the row matches the list.
        var known = FileTypes.SelectMany(type => type.Extensions.Split(' ')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var type in FileTypes.Concat(
            (include ?? []).Concat(share).Concat(fallback?.Extensions ?? [])
                .Concat(fallback?.PublishExtensions ?? [])
                .Concat(fallback?.CustomExtensions ?? [])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(extension => !known.Contains(extension))
                .Select(extension => (extension, extension))))
        {
            string name = type.Item1;
            string extensions = type.Item2;
            string[] activeExtensions = extensions.Split(' ');
            grid.Rows[grid.Rows.Add(
                activeExtensions.All(item => MatchesFileTypes(item, include)),
                name == extensions ? name : name + " (" + extensions + ")",
                activeExtensions.All(item => MatchesFileTypes(item, share)))].Tag = activeExtensions;
        }
        layout.Controls.Add(grid);
        // Every control added before the grid gets an AutoSize row, then the grid's row takes all
        // remaining height.
        for (int index = layout.Controls.GetChildIndex(grid); index-- > 0;) layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        var includeSubfolders = new CheckBox { Text = "Include Sub-Folders", Checked = selection.IncludeSubfolders, AutoSize = true };
        if (!selection.Global) layout.Controls.Add(includeSubfolders);
        if (selection.Global)
        {
            var custom = new TextBox { Width = 130, AccessibleName = "Custom extension" };
            var addExtension = new Button { Text = "Add extension", AutoSize = true };
            layout.Controls.Add(new FlowLayoutPanel { Controls = { custom, addExtension }, AutoSize = true });
            addExtension.Click += (_, _) =>
            {
                // The input is trimmed and given exactly one leading dot, so " .FLAC " becomes
                // ".FLAC". It must start with a letter, digit or '#', and may then contain
                // letters, digits, '_', '+', '#' and '-'.
                string extension = "." + custom.Text.Trim().TrimStart('.');
                if (!Regex.IsMatch(extension, @"^\.[a-zA-Z0-9#][a-zA-Z0-9_+#-]*$") ||
                    grid.Rows.Cast<DataGridViewRow>().Any(row =>
                        ((string[])row.Tag!).Contains(extension, StringComparer.OrdinalIgnoreCase))) return;
                grid.Rows[grid.Rows.Add(false, extension, false)].Tag = new[] { extension };
                custom.Clear();
            };
        }
        var buttons = new FlowLayoutPanel { Controls = { new Button { Text = "OK", DialogResult = DialogResult.OK },
            new Button { Text = "Cancel", DialogResult = DialogResult.Cancel } }, AutoSize = true };
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = (Button)buttons.Controls[0];
        dialog.CancelButton = (Button)buttons.Controls[1];
        if (dialog.ShowDialog(owner ?? this) != DialogResult.OK) return null;
        // Commits a pending checkbox edit so the final click is counted.
        grid.EndEdit();
        // Flattens the pattern arrays of rows checked in one column: 0 for Include, 2 for Share.
        string[] Selected(int column) => grid.Rows.Cast<DataGridViewRow>()
            .Where(row => row.Cells[column].Value is true)
            .SelectMany(row => (string[])row.Tag!).ToArray();
        // After the dialog both lists are explicit arrays, never null, even when every box is
        // checked.
        return selection with
        {
            Extensions = Selected(0),
            PublishExtensions = Selected(2),
            IncludeSubfolders = includeSubfolders.Checked,
            CustomExtensions = selection.Global
                ? [.. grid.Rows.Cast<DataGridViewRow>().SelectMany(row => (string[])row.Tag!)
                    .Where(extension => !known.Contains(extension))] : null,
            Identity = selection.Global ? null : string.IsNullOrWhiteSpace(identity.Text) ? folderName : identity.Text.Trim()
        };
    }
    /// <summary>
    /// Paints the Include (column 0) and Share (column 2) boxes itself. Include is sky blue when
    /// checked and slate when not. Share is slate when its row is not included, otherwise green
    /// when checked and salmon when not. A checked box gets a tick, an unchecked Share box a cross,
    /// and an unchecked Include box stays empty.
    /// </summary>
    private static void PaintTypeCheckbox(object? sender, DataGridViewCellPaintingEventArgs args)
    {
        if (SystemInformation.HighContrast || args.RowIndex < 0 ||
            args.ColumnIndex is not 0 and not 2 || args.Graphics is null) return;
        var grid = (DataGridView)sender!;
        bool include = args.Value is true;
        bool includeColumn = args.ColumnIndex == 0;
        bool rowIncluded = grid.Rows[args.RowIndex].Cells[0].Value is true;
        Color color = includeColumn ? include ? Color.LightSkyBlue : Color.LightSlateGray :
            !rowIncluded ? Color.LightSlateGray : include ? Color.MediumSpringGreen : Color.LightSalmon;
        // Paints background, borders and selection but not the stock glyph, which is replaced
        // below.
        args.Paint(args.ClipBounds, args.PaintParts &
            ~DataGridViewPaintParts.ContentForeground);
        // The box is 16 px scaled by vertical DPI, at least 12, but no taller than the cell minus
        // 4. At 144 DPI in a 30 px cell it is 24. Below 8 px the stock glyph is drawn instead.
        int size = Math.Min(args.CellBounds.Height - 4, Math.Max(12, (int)(16 * args.Graphics.DpiY / 96)));
        if (size < 8)
        {
            args.Paint(args.ClipBounds, DataGridViewPaintParts.ContentForeground);
            args.Handled = true;
            return;
        }
        var box = new Rectangle(args.CellBounds.X + (args.CellBounds.Width - size) / 2,
            args.CellBounds.Y + (args.CellBounds.Height - size) / 2, size, size);
        using Pen pen = new(color, Math.Max(1, args.Graphics.DpiX / 96));
        args.Graphics.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
        int inset = size / 4;
        if (include)
        {
            Point[] mark = [new(box.Left + inset, box.Top + size / 2),
                new(box.Left + size / 2 - 1, box.Bottom - inset - 1), new(box.Right - inset, box.Top + inset)];
            args.Graphics.DrawLines(pen, mark);
        }
        else if (!includeColumn)
        {
            args.Graphics.DrawLine(pen, box.Left + inset, box.Top + inset, box.Right - inset - 1, box.Bottom - inset - 1);
            args.Graphics.DrawLine(pen, box.Right - inset - 1, box.Top + inset, box.Left + inset, box.Bottom - inset - 1);
        }
        args.Handled = true;
    }
    /// <summary>
    /// Runs on a worker thread and builds the library, the files shown in the list. Sharing is
    /// decided later by IsShared. A file is kept when its extension passes the rule's include list
    /// and, unless the rule has its own share list, the global include list, and when it is not
    /// under any excluded path.
    /// </summary>
    private static WinMX.Core.SharedLibrarySnapshot ScanSelections(Selection[] locations)
    {
        var files = new Dictionary<string, SharedFile>(StringComparer.OrdinalIgnoreCase);
        int unavailable = 0;
        string[] excluded = [.. locations.Where(item => item.Excluded).Select(item => item.Path)];
        string[]? defaults = locations.FirstOrDefault(item => item.Global)?.Extensions;
        foreach (var location in locations.Where(item => !item.Excluded && !item.Global))
        {
            var snapshot = SharedLibrary.Scan([location.Path], location.IncludeSubfolders);
            unavailable += snapshot.UnavailableEntries;
            foreach (var file in snapshot.Files)
            {
                string extension = Path.GetExtension(file.Path);
                if (MatchesFileTypes(extension, location.Extensions) &&
                    (location.PublishExtensions is not null || MatchesFileTypes(extension, defaults)) &&
                    !excluded.Any(path => IsWithin(file.Path, path))) files.TryAdd(file.Path, file);
            }
        }
        return new(files.Values.OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray(), unavailable);
    }
    private async Task SaveAndScanAsync(IEnumerable<Selection> roots)
    {
        // Duplicate paths are dropped by case-insensitive string comparison, keeping the first.
        // The rules are saved before the in-memory list changes, and a failed save leaves
        // everything as it was.
        var updated = roots.DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        try { SaveJson(SettingsPath, updated); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save selected locations. " + ex.Message;
            return;
        }
        selections = updated;
        // Files that would stop being shareable under the new rules, or because they are private,
        // are withdrawn from uploads before the slower rescan finishes.
        var surviving = indexedFiles.Where(file => CanShareFile(file.Path, updated)).ToArray();
        if (surviving.Length != indexedFiles.Count)
        {
            // Policy tightening may exclude a file after a previous scan.
            // Restricting before the library finishes rescanning immediately
            // removes that file from both Primary and legacy Secondary sends.
            getSecondary()?.RestrictUploadsTo(surviving);
            restrictPrimary(surviving);
        }
        await ScanAsync();
    }
    private static void SaveJson<T>(string path, T value)
    {
        // Writes to a uniquely named temporary file and then moves it over the target, so an
        // interrupted write leaves the previous file whole. After a successful move the temporary
        // file no longer exists, and File.Delete does not throw for a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value));
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Computes the WinMX hash of the selected indexed file and
    /// copies it to the clipboard.</summary>
    private async Task CopyFileHashAsync()
    {
        // Acts only on exactly one selected file row.
        if (files.SelectedItems.Count != 1 ||
            files.SelectedItems[0].Tag is not SharedFile file) return;
        try
        {
            string hash = await Task.Run(() =>
            {
                using FileStream content = File.Open(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return WinMX.Core.WpnFileHash.Compute(content);
            });
            // The control may have closed while the hash was computed, so nothing is touched then.
            if (IsDisposed) return;
            Clipboard.SetText(hash);
            status.Text = "WinMX hash copied for " + Path.GetFileName(file.Path) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
            if (!IsDisposed) status.Text = "Could not copy the file hash. " + ex.Message;
        }
    }
    private void SetScanBusy(bool busy)
    {
        // The flag is set before the IsDisposed check, so pending work still sees scanning end
        // after disposal.
        scanning = busy;
        if (IsDisposed) return;
        add.Enabled = addFiles.Enabled = refresh.Enabled = scan.Enabled = !busy;
        UpdateSelectionActions();
    }
    private sealed record MediaFilter(string[] Extensions, int MinimumFiles, long MinimumBytes);

    /// <summary>Matches extension patterns case-insensitively: # matches a
    /// decimal digit or a literal #.</summary>
    internal static bool ExtensionMatches(string extension, string pattern)
    {
        // Patterns include the leading dot and must match the extension's length exactly. '#' in
        // the pattern accepts a digit or a literal '#', and other characters compare
        // case-insensitively. ".R07" matches ".r##", while ".r7" and ".rar" do not.
        if (extension.Length != pattern.Length) return false;
        for (int index = 0; index < pattern.Length; index++)
            if (pattern[index] == '#' ? extension[index] != '#' && extension[index] is < '0' or > '9' :
                char.ToUpperInvariant(extension[index]) != char.ToUpperInvariant(pattern[index]))
                return false;
        return true;
    }
    internal void NotifyDownloadCompleted(string path)
    {
        // Ignored until the library has started loading.
        if (IsDisposed || initialization is null) return;
        var roots = Roots();
        // Rescans only for a path the current rules and private set would share, and only if no
        // refresh is already waiting.
        if (!CanShareFile(path, roots) || downloadRefreshQueued) return;
        downloadRefreshQueued = true;
        _ = RefreshAfterDownloadAsync(libraryLifetime.Token);
    }
    private async Task RefreshAfterDownloadAsync(CancellationToken token)
    {
        // Waits 350 ms, then keeps waiting in 350 ms steps while a scan or publication runs. The
        // flag is cleared in finally so a later download can queue again. Disposal cancels the
        // wait and ends the refresh.
        try { do await Task.Delay(350, token); while (scanning || publishing); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        finally { downloadRefreshQueued = false; }
        if (IsDisposed || token.IsCancellationRequested) return;
        await ScanAsync();
    }
    private static bool MatchesFileTypes(string extension, string[]? patterns)
    {
        // A null list means no restriction and matches everything. An empty array matches nothing.
        return patterns is null || patterns.Any(pattern => ExtensionMatches(extension, pattern));
    }

    /// <summary>
    /// A path is shared when no Excluded rule covers it and some folder rule does. A rule covers
    /// the path when the path is the rule itself, lies under it when subfolders are included, or
    /// sits directly in it when they are not. The extension must also pass that rule's include
    /// list, the global share list, and the rule's share list, or the global include list when the
    /// rule has no share list. For example, with subfolders off, a file in a subfolder is not
    /// shared.
    /// </summary>
    private static bool IsShared(string path, Selection[] roots)
    {
        string extension = Path.GetExtension(path);
        var defaults = roots.FirstOrDefault(root => root.Global);
        return !roots.Any(root => root.Excluded && IsWithin(path, root.Path)) && roots.Any(root =>
            !root.Excluded && !root.Global && (SamePath(path, root.Path) || (root.IncludeSubfolders
                ? IsWithin(path, root.Path) : SamePath(Path.GetDirectoryName(path) ?? "", root.Path))) &&
            // A local rule narrows what a configured folder may contribute,
            // but cannot override current global policy and publish files whose
            // global type was later disabled. Rules without PublishExtensions
            // continue to use the current global selection.
            MatchesFileTypes(extension, root.Extensions) &&
            MatchesFileTypes(extension, defaults?.PublishExtensions) &&
            (root.PublishExtensions is not null
                ? MatchesFileTypes(extension, root.PublishExtensions)
                : MatchesFileTypes(extension, defaults?.Extensions)));
    }
    private void ApplyShareState(Selection[] roots)
    {
        // Must run before RenderLibrary, because rows and folder counts read sharedPaths and the
        // rebuilt tree. Both connections are narrowed to the new set at once.
        indexedFiles = libraryFiles.Where(file => CanShareFile(file.Path, roots)).ToArray();
        sharedPaths = indexedFiles.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        getSecondary()?.RestrictUploadsTo(indexedFiles);
        restrictPrimary(indexedFiles);
        BuildLibraryTree(roots);
    }

    private void ShowLibraryTotals()
    {
        status.Text = $"Library: {libraryFiles.Length:N0} files · {indexedFiles.Count:N0} marked for sharing · {libraryFiles.Sum(file => file.Size):N0} bytes total · {indexedFiles.Sum(file => file.Size):N0} bytes selected";
        // Skipped entries are mentioned only when there are any.
        if (unavailableEntries > 0) status.Text += $" · {unavailableEntries:N0} unavailable entries skipped";
    }
    internal void QueuePublication()
    {
        if (IsDisposed) return;
        publicationQueued = true;
        // Starts a pass only when none is running and no scan is active. Otherwise the running
        // loop, or the scan's finally, picks up the queued flag.
        if (!scanning && !publishing) _ = SynchronizePublicationAsync();
    }
    private async Task SynchronizePublicationAsync()
    {
        publishing = true;
        try
        {
            // Yields so QueuePublication returns to its caller before any publication work runs.
            await Task.Yield();
            // Ensures the library has loaded before anything is published.
            await GetFileCountAsync();
            while (publicationQueued && !IsDisposed && !scanning)
            {
                publicationQueued = false;
                var files = indexedFiles;
                var desired = files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (getSecondary() is { } secondary && !secondary.IsClosed)
                {
                    var current = secondary.GetPublishedLocalFiles();
                    // A path still published but no longer wanted can only be withdrawn by
                    // reconnecting. The continue goes back to the loop test, so another pass runs
                    // only if publication was queued again meanwhile.
                    if (current.Any(path => !desired.Contains(path)))
                    {
                        // Replacing the Secondary connection withdraws files
                        // that are no longer shared.
                        status.Text = "Refreshing the Secondary connection to withdraw private files…";
                        publishedPaths.Clear();
                        RenderLibrary();
                        await reconnectSecondary(secondary);
                        continue;
                    }
                    // Nothing is sent for an empty list or an unchanged set. The same session gets
                    // an append, and any other session gets a full publication.
                    if (files.Count > 0 && !desired.SetEquals(current))
                    {
                        status.Text = "Updating shared files…";
                        if (publishedSession == secondary) await secondary.AppendSharedFilesAsync(files);
                        else await secondary.PublishSharedFilesAsync(files);
                        publishedSession = secondary;
                    }
                    // If the session changed during the awaits, nothing is counted as published
                    // for the old one.
                    publishedPaths = new(getSecondary() == secondary ? secondary.GetPublishedLocalFiles() : [], StringComparer.OrdinalIgnoreCase);
                }
                else if (primaryConnected())
                {
                    // Primary file publication is a snapshot, not an append.
                    if (files.Count > 0 || publishedPaths.Count > 0)
                    {
                        status.Text = "Updating shared files…";
                        string summary = await publishPrimary(files);
                        // A summary that mentions unavailable files is shown as the status and the
                        // redraw below is skipped. It is kept only if no newer request arrived
                        // during the await.
                        if (!IsDisposed && !publicationQueued &&
                            summary.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
                        {
                            publishedPaths = new(getPrimaryPublishedPaths(), StringComparer.OrdinalIgnoreCase);
                            status.Text = summary;
                            continue;
                        }
                    }
                    publishedPaths = new(getPrimaryPublishedPaths(), StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // Without a connection nothing is published; the next
                    // Secondary session starts with a full publication.
                    publishedSession = null;
                    publishedPaths.Clear();
                }
                if (IsDisposed) return;
                BuildLibraryTree(Roots());
                RenderLibrary();
                ShowLibraryTotals();
            }
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or
            OperationCanceledException or InvalidOperationException)
        {
            // The error is shown only if no newer request is waiting to replace it.
            if (!IsDisposed && !publicationQueued) status.Text = "Could not update shared files. " + ex.Message;
        }
        finally
        {
            publishing = false;
            // A request that arrived as the loop ended starts a new pass, unless a scan will queue
            // one itself.
            if (!IsDisposed && publicationQueued && !scanning) QueuePublication();
        }
    }
    private async Task LoadLibraryAsync()
    {
        try
        {
            // Private files load first, then rules. Any read or parse failure in this block shows
            // a status message and returns without scanning, so the library stays empty until a
            // later rescan such as Refresh All.
            if (File.Exists(PrivateFilesPath))
            {
                var loaded = JsonSerializer.Deserialize<string[]>(File.ReadAllText(PrivateFilesPath))
                    ?? throw new JsonException("Expected a list of private files.");
                privateFiles.UnionWith(loaded.Where(path => !string.IsNullOrWhiteSpace(path)));
            }
            if (File.Exists(SettingsPath))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    throw new JsonException("Expected a list of saved locations.");
                // An array element may be a bare string, read as a folder rule with all types and
                // subfolders on. Entries with a blank path are dropped unless they are global, and
                // duplicate paths keep the first.
                selections = document.RootElement.EnumerateArray().Select(item =>
                    item.ValueKind == JsonValueKind.String
                        ? new Selection(item.GetString() ?? "", null, false, false)
                        : JsonSerializer.Deserialize<Selection>(item))
                    .OfType<Selection>().Where(item => item.Global || !string.IsNullOrWhiteSpace(item.Path))
                    .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            status.Text = "Could not load saved locations. " + ex.Message;
            return;
        }
        try
        {
            // A broken expansion file does not block loading. The library is still scanned and a
            // note is added to the status.
            if (File.Exists(ExpansionPath))
            {
                string[] loadedExpansion = JsonSerializer.Deserialize<string[]>(File.ReadAllText(ExpansionPath)) ?? [];
                expanded.UnionWith(loadedExpansion.Where(path => !string.IsNullOrWhiteSpace(path)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            await ScanAsync();
            if (!IsDisposed) status.Text += " · Could not restore expanded folders.";
            return;
        }
        await ScanAsync();
    }
    /// <summary>Rescans the configured folders off the UI thread, then
    /// applies the snapshot, refreshes the view and queues publication.</summary>
    private async Task ScanAsync()
    {
        // The busy state is set first, so toolbar buttons and context actions are off while the
        // worker runs.
        SetScanBusy(true);
        status.Text = "Scanning selected locations…";
        try
        {
            // The rules are captured before the worker starts. ApplyShareState then judges the
            // snapshot with the same rules it was scanned with.
            Selection[] roots = Roots();
            var snapshot = await Task.Run(() => ScanSelections(roots));
            if (IsDisposed) return;
            libraryFiles = snapshot.Files.ToArray();
            unavailableEntries = snapshot.UnavailableEntries;
            ApplyShareState(roots);
            RenderLibrary();
            ShowLibraryTotals();
            // Set inside try so the finally block queues publication after the busy flag is
            // cleared. While scanning was true, QueuePublication would only have set the flag.
            publicationQueued = true;
        }
        finally
        {
            SetScanBusy(false);
            if (publicationQueued) QueuePublication();
        }
    }
}
