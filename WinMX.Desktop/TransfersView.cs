/*
 * Shows live downloads and uploads in two owner-drawn list views, one above the other, each with
 * button bars and a summary line. The owner pushes state in through ShowTransfer and UpdateSource,
 * keyed by transfer id. Each id maps to a TransferRow whose ListViewItem points back to it through
 * Tag, so selection, drawing and colouring all read state from the Tag. Download rows can be
 * expanded to show per-user source rows placed directly beneath them. Most user actions are raised
 * as events carrying an id or user rather than carried out here, and each pane's refresh delegate,
 * stored in its SplitterPanel Tag, is re-invoked after changes to keep buttons and summary
 * current.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms.Layout;
using System.Linq;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>Live download and upload queues.</summary>
internal sealed class TransfersView : UserControl
{
	/// <summary>
	/// State for one transfer: its list item, flags, callbacks and speed-sampling baseline. File is
	/// captured from the item text at construction, so it stays free of the expand glyph that
	/// RenderSources later prepends to the item.
	/// </summary>
	private sealed class TransferRow(Guid id, ListViewItem item)
	{
		public Guid Id { get; } = id;
		public string File { get; } = item.Text;
		public bool Expanded { get; set; }
		public WpnRecipient? Recipient { get; set; }
		/// <summary>
		/// Holds one source per user; a repeat update for an equal WpnRecipient reuses its entry
		/// instead of adding a row.
		/// </summary>
		public Dictionary<WpnRecipient, TransferSource> Sources { get; } = new();
		public ListViewItem Item { get; } = item;
		public bool Active { get; set; }
		public bool Queued { get; set; }
		public bool Complete { get; set; }
		public Action? Cancel { get; set; }
		public Func<Task>? Retry { get; set; }
		/// <summary>
		/// SampleTime and SampleBytes are the baseline the next speed is measured from; Measuring
		/// records whether the previous update was a live transfer.
		/// </summary>
		public long SampleTime { get; set; } = Stopwatch.GetTimestamp();
		public ulong SampleBytes { get; set; }
		public double Speed { get; set; }
		public bool Measuring { get; set; }
		/// <summary>
		/// Null means the status cell is drawn as plain text rather than as a progress bar.
		/// </summary>
		public double? Progress { get; set; }
		public ulong Bytes { get; set; }
		public ulong Size { get; set; }
	}

	/// <summary>
	/// A child row for one user offering a download. Hidden marks a source the user cleared, so
	/// RenderSources keeps it out of the list until UpdateSource reports it active again.
	/// </summary>
	private sealed class TransferSource(TransfersView.TransferRow parent, WpnRecipient user)
	{
		public TransfersView.TransferRow Parent { get; } = parent;
		public WpnRecipient User { get; } = user;
		public ListViewItem Item { get; } = new(new[] { "    ↳", user.Name, "", "", "", "" });
		public bool Active { get; set; }
		public bool Hidden { get; set; }
		public Action? Cancel { get; set; }
		public Func<Task>? Retry { get; set; }
	}

	private readonly ListView downloads = CreateList(), uploads = CreateList();
	/// <summary>
	/// Holds every shown transfer from both lists in one map, so upload and download ids share a
	/// single key space.
	/// </summary>
	private readonly Dictionary<Guid, TransferRow> rows = new();
	private readonly List<Button> transferButtons = [];
	internal event Action? LoadIncompleteRequested;
	internal event Action<Guid>? DownloadCleared;
	internal event Action<Guid>? DownloadRemovalRequested;
	internal event Action<Guid>? DownloadDeletionRequested;
	internal event Action<Guid>? FindSourcesRequested;
	internal event Action<Guid>? PrioritizeDownloadRequested;
	internal event Action? OptionsRequested;
	internal event Action? IncomingFolderRequested;
	internal bool Contains(Guid id) => this.rows.ContainsKey(id);
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal bool ExpandNewDownloads { get; set; }
	internal event Func<WpnRecipient, bool, Task>? LookupRequested;
	internal event Action<WpnRecipient>? MessageRequested;
	internal event Action<WpnRecipient>? HotlistRequested;
	internal event Action<string>? IgnoreRequested;
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal Func<string, bool>? IsIgnored { get; set; }

	public TransfersView()
	{
		Dock = DockStyle.Fill;
		SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
		ConfigurePane(split.Panel1, this.downloads, "Downloads");
		ConfigurePane(split.Panel2, this.uploads, "Uploads");
		ConfigureDownloadMenu();
		ConfigureUploadMenu();
		Controls.Add(split);
		// Set once the handle exists so the split starts at half of its actual height rather than
		// its construction-time height.
		split.HandleCreated += (_, _) => split.SplitterDistance = split.Height / 2;
	}

	internal void ApplyListColours(ClientPreferences preferences)
	{
		FileListTheme.ApplyControls(this);
		foreach(Button button in this.transferButtons) StyleTransferButton(button);
		FileListTheme.Apply(this.downloads, preferences);
		FileListTheme.Apply(this.uploads, preferences);
		// The theme background applies only when high contrast is off and the user chose no list
		// background.
		if(!SystemInformation.HighContrast && !preferences.ListBackground.HasValue)
			this.downloads.BackColor = this.uploads.BackColor = FileListTheme.Background;
		// Status colours depend on the list background's brightness, so every item is recoloured
		// after the lists are re-themed.
		foreach(ListView list in new[] { this.downloads, this.uploads })
			foreach(ListViewItem item in list.Items) UpdateStateColour(item);
	}

	private static void StyleTransferButton(Button button)
	{
		// With native controls the buttons keep their system look.
		if(FileListTheme.NativeControls) return;
		button.BackColor = button.Enabled ? Color.FromArgb(212, 226, 237) : Color.FromArgb(150, 160, 170);
		button.ForeColor = button.Enabled ? Color.FromArgb(20, 31, 44) : Color.Silver;
		button.FlatAppearance.BorderColor = button.Enabled ? Color.FromArgb(122, 154, 182) : Color.FromArgb(105, 113, 123);
		button.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 248, 255);
	}

	/// <summary>Identifies transfer states with explicit text and readable-in-both-themes colours.</summary>
	private static void UpdateStateColour(ListViewItem item)
	{
		// A list background below half brightness counts as dark; an item not in a list falls back
		// to black and so to the dark palette.
		Color text = item.ListView?.ForeColor ?? SystemColors.WindowText;
		bool dark = (item.ListView?.BackColor ?? Color.Black).GetBrightness() < .5f;
		item.ForeColor = text;
		// Turned off so only the status column (sub-item 3) takes the state colour while the other
		// cells keep the list text colour.
		item.UseItemStyleForSubItems = false;
		item.SubItems[3].ForeColor = SystemInformation.HighContrast
			? text : StateColour(item.Tag, item.SubItems[3].Text, dark, text);
	}

	/// <summary>
	/// For transfer rows the arm order sets precedence: Complete beats Active, which beats Queued,
	/// and any other row gets the problem colour. Sources are judged partly by their status text.
	/// </summary>
	private static Color StateColour(object? state, string status, bool dark, Color text)
	{
		Color complete = dark ? Color.FromArgb(113, 184, 255) : Color.FromArgb(0, 79, 155);
		Color active = dark ? FileListTheme.ShareGreen : Color.FromArgb(20, 108, 47);
		Color problem = dark ? FileListTheme.ShareRed : Color.FromArgb(166, 32, 40);
		return state switch
		{
			TransferRow { Complete: true } => complete,
			TransferRow { Active: true } => active,
			TransferRow { Queued: true } => dark ? Color.Khaki : Color.FromArgb(119, 83, 0),
			TransferRow => problem,
			TransferSource when status == "Complete" => complete,
			TransferSource { Active: true } => active,
			TransferSource when status is "Available" or "Saved source" => text,
			TransferSource => problem,
			_ => text
		};
	}

	/// <summary>
	/// Other code addresses the columns by index: 2 bytes, 3 status, 4 K/s, 5 time left.
	/// </summary>
	private static ListView CreateList()
	{
		ListView list = new() {
			Dock = DockStyle.Fill,
			View = View.Details,
			FullRowSelect = true,
			MultiSelect = false,
			HideSelection = false,
			BackColor = Color.Black,
			OwnerDraw = true,
			ShowItemToolTips = true,
			ForeColor = Color.Lime,
			Font = new("Segoe UI", 9F)
		};
		list.Columns.Add("File", 380);
		list.Columns.Add("User", 145);
		list.Columns.Add("Bytes", 240, HorizontalAlignment.Right);
		list.Columns.Add("Status", 200);
		list.Columns.Add("K/s", 65, HorizontalAlignment.Right);
		list.Columns.Add("Time Left", 80, HorizontalAlignment.Right);
		// The File column absorbs whatever width the other columns and a scrollbar leave, with a
		// floor of 190. With a client width of 1000, the other columns sum to 730, so File gets
		// 270 less the scrollbar width.
		list.Resize += (_, _) => list.Columns[0].Width = Math.Max(190, list.ClientSize.Width -
			list.Columns.Cast<ColumnHeader>().Skip(1).Sum(column => column.Width) -
			SystemInformation.VerticalScrollBarWidth);
		list.DrawColumnHeader += FileListTheme.DrawHeader;
		// Carries no images; its 26-pixel height only makes the rows taller.
		ImageList rowHeight = new() { ImageSize = new(16, 26) };
		list.SmallImageList = rowHeight;
		Font statusFont = new(list.Font.FontFamily, 8.5F, FontStyle.Bold);
		// Both objects belong to this list, so they are disposed along with it.
		list.Disposed += (_, _) => { rowHeight.Dispose(); statusFont.Dispose(); };
		list.DrawSubItem += (sender, args) => DrawTransferCell(sender, args, statusFont);
		return list;
	}

	private static void DrawTransferCell(object? sender, DrawListViewSubItemEventArgs args, Font statusFont)
	{
		// A progress bar is drawn only in the status column of a transfer row that has Progress;
		// every other cell goes to the theme's drawing, with the bold font for the status column.
		if(args.ColumnIndex != 3 || args.Item?.Tag is not TransferRow { Progress: { } progress } || args.SubItem is null)
		{ FileListTheme.DrawCell(sender, args, args.ColumnIndex == 3, args.ColumnIndex == 3 ? statusFont : null); return; }
		if(sender is not ListView list) return;
		using SolidBrush fill = new(FileListTheme.Fill(list, args));
		args.Graphics.FillRectangle(fill, args.Bounds);
		Rectangle barBounds = Rectangle.Inflate(args.Bounds, -4, -3);
		if(barBounds.Width <= 0 || barBounds.Height <= 0) return;
		using SolidBrush progressFill = new(Color.FromArgb(31, 86, 72));
		args.Graphics.FillRectangle(Brushes.DarkSlateGray, barBounds);
		// Ceiling makes any nonzero progress visible. At 192 pixels and 0.5 progress the fill is
		// 96 wide.
		int width = (int)Math.Ceiling(barBounds.Width * progress);
		args.Graphics.FillRectangle(progressFill, barBounds.X, barBounds.Y, width, barBounds.Height);
		args.Graphics.DrawRectangle(Pens.SeaGreen, barBounds.X, barBounds.Y, barBounds.Width - 1, barBounds.Height - 1);
		TextRenderer.DrawText(args.Graphics, args.SubItem.Text, statusFont, barBounds, Color.White,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}

	/// <summary>
	/// Builds one pane. isDownloads selects which buttons appear, and download actions get a second
	/// bar of their own.
	/// </summary>
	private void ConfigurePane(SplitterPanel pane, ListView list, string label)
	{
		Label summary = new() { Dock = DockStyle.Bottom, Height = 22, Text = $"0 active {label.ToLowerInvariant()}" };
		Button cancel = new() { Text = "Cancel", AutoSize = true, Enabled = false };
		Button retry = new() { Text = "Retry", AutoSize = true, Enabled = false }, clear = new() { Text = "Clear", AutoSize = true, Enabled = false };
		bool isDownloads = list == this.downloads;
		Button delete = new() { Text = "Delete File…", AutoSize = true, Enabled = false };
		Button findSources = new() { Text = "Find Sources Now", AutoSize = true, Enabled = false };
		Button clearComplete = new() { Text = "Clear Complete", AutoSize = true };
		// A selected source row resolves to its parent, so the pane buttons always act on the
		// file.
		TransferRow? SelectedRow() => list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag switch
		{
			TransferRow selectedRow => selectedRow,
			TransferSource selectedSource => selectedSource.Parent,
			_ => null
		};
		// This refresh closure is kept in pane.Tag. RemoveRow and ShowTransfer reach it through
		// list.Parent, which is this pane once the list is added below.
		pane.Tag = (Action)(() => {
			TransferRow? selected = SelectedRow();
			cancel.Enabled = selected?.Cancel is not null;
			retry.Enabled = selected is { Active: false, Queued: false, Complete: false, Retry: not null };
			// A download can be cleared at any time because the owner decides; an upload only when
			// it is neither active nor queued.
			clear.Enabled = isDownloads ? selected is not null : selected is { Active: false, Queued: false };
			delete.Enabled = isDownloads && selected is not null && !selected.Complete;
			findSources.Enabled = isDownloads && selected is { Complete: false, Active: false };
			int active = list.Items.Cast<ListViewItem>().Count(item => item.Tag is TransferRow { Active: true });
			int queued = list.Items.Cast<ListViewItem>().Count(item => item.Tag is TransferRow { Queued: true });
			// The singular form drops the label's last letter: "1 active download", "2 active
			// uploads · 3 queued".
			summary.Text = $"{active} active {(active == 1 ? label.ToLowerInvariant()[..^1] : label.ToLowerInvariant())}" +
				(queued > 0 ? $" · {queued} queued" : "");
		});
		list.SelectedIndexChanged += (_, _) => ((Action?)pane.Tag)?.Invoke();
		cancel.Click += (_, _) => SelectedRow()?.Cancel?.Invoke();
		// The state is checked again at click time because the row may have changed since the
		// button was enabled.
		retry.Click += async (_, _) => { TransferRow? row = SelectedRow(); if(row is { Active: false, Queued: false, Complete: false }) await (row.Retry?.Invoke() ?? Task.CompletedTask); };
		clear.Click += (_, _) => {
			TransferRow? row = SelectedRow();
			if(row is null) return;
			// A download row is not removed here: the owner is asked, and the row goes only when
			// it calls RemoveDownloadRow. Upload rows are removed directly.
			if(isDownloads) DownloadRemovalRequested?.Invoke(row.Id);
			else if(!row.Active && !row.Queued) RemoveRow(list, row);
		};
		delete.Click += (_, _) => {
			TransferRow? row = SelectedRow();
			if(row is { Complete: false }) DownloadDeletionRequested?.Invoke(row.Id);
		};
		findSources.Click += (_, _) => {
			TransferRow? row = SelectedRow();
			if(row is { Complete: false, Active: false }) FindSourcesRequested?.Invoke(row.Id);
		};
		list.KeyDown += (_, args) => {
			// Delete on the downloads list is the same as Clear.
			if(!isDownloads || args.KeyCode != Keys.Delete || SelectedRow() is not { } row) return;
			args.SuppressKeyPress = true;
			DownloadRemovalRequested?.Invoke(row.Id);
		};
		// Complete rows are disposable, so expire them explicitly without
		// disturbing vital transfers waiting for attention.
		clearComplete.Click += (_, _) => {
			// ToArray snapshots the rows first because RemoveRow changes Items during the loop.
			foreach(TransferRow row in list.Items.Cast<ListViewItem>().Select(item => item.Tag)
				.OfType<TransferRow>().Where(row => row.Complete).ToArray()) RemoveRow(list, row);
		};
		FlowLayoutPanel primaryBar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
		FlowLayoutPanel downloadActionsBar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
		Button loadIncomplete = new() { Text = "Load Incomplete", AutoSize = true }, options = new() { Text = "Options…", AutoSize = true },
			openIncoming = new() { Text = "Open Incoming Files Folder", AutoSize = true },
			clearIncomplete = new() { Text = "Clear Incomplete", AutoSize = true };
		loadIncomplete.Click += (_, _) => LoadIncompleteRequested?.Invoke();
		options.Click += (_, _) => OptionsRequested?.Invoke();
		openIncoming.Click += (_, _) => IncomingFolderRequested?.Invoke();
		// This button is placed only on the upload bar. It removes rows that are neither complete,
		// active nor queued.
		clearIncomplete.Click += (_, _) => {
			foreach(TransferRow row in list.Items.Cast<ListViewItem>().Select(item => item.Tag)
				.OfType<TransferRow>().Where(row => !row.Complete && !row.Active && !row.Queued).ToArray())
				RemoveRow(list, row);
		};
		if(isDownloads)
		{
			primaryBar.Controls.AddRange([clearComplete, loadIncomplete, options, openIncoming]);
			downloadActionsBar.Controls.AddRange([cancel, clear, retry, delete, findSources]);
		}
		else primaryBar.Controls.AddRange([clearComplete, clearIncomplete, cancel, clear, options]);
		// The Fill list is added first so it takes whatever space the later top and bottom docked
		// bars leave. primaryBar, added last, sits above downloadActionsBar.
		pane.Controls.Add(list); pane.Controls.Add(summary);
		if(isDownloads) pane.Controls.Add(downloadActionsBar);
		pane.Controls.Add(primaryBar);
		// Registers every button for restyling by ApplyListColours and on each enable change. On
		// the upload pane downloadActionsBar is empty, and cancel and clear sit on primaryBar.
		foreach(Button button in primaryBar.Controls.OfType<Button>().Concat(downloadActionsBar.Controls.OfType<Button>()))
		{
			this.transferButtons.Add(button);
			button.EnabledChanged += (_, _) => StyleTransferButton(button);
		}
	}
	/// <summary>
	/// Unknown ids and ids belonging to upload rows are ignored.
	/// </summary>
	internal void RemoveDownloadRow(Guid id)
	{
		if(this.rows.TryGetValue(id, out TransferRow? row) && row.Item.ListView == this.downloads)
			RemoveRow(this.downloads, row);
	}

	/// <summary>
	/// Removes the source items first, raises DownloadCleared for download rows before dropping the
	/// id from rows, then refreshes the pane.
	/// </summary>
	private void RemoveRow(ListView list, TransferRow row)
	{
		foreach(TransferSource source in row.Sources.Values) list.Items.Remove(source.Item);
		if(list == this.downloads) DownloadCleared?.Invoke(row.Id);
		this.rows.Remove(row.Id);
		list.Items.Remove(row.Item);
		((Action?)list.Parent?.Tag)?.Invoke();
	}

	/// <summary>
	/// A selected source row yields null here, which lets the menu tell file selections from source
	/// selections.
	/// </summary>
	private TransferRow? SelectedDownload() =>
		this.downloads.SelectedItems.Count == 1 ? this.downloads.SelectedItems[0].Tag as TransferRow : null;

	private TransferSource? SelectedSource() =>
		this.downloads.SelectedItems.Count != 0 ? this.downloads.SelectedItems[0].Tag as TransferSource : null;

	/// <summary>
	/// One menu serves both kinds of row. Opening shows the file actions for a selected download
	/// and the source and user actions for a selected source.
	/// </summary>
	private void ConfigureDownloadMenu()
	{
		ContextMenuStrip menu = new();
		ToolStripItem[] fileActions = [
			menu.Items.Add("Cancel download", null, (_, _) => this.SelectedDownload()?.Cancel?.Invoke()),
			menu.Items.Add("Retry download", null, async (_, _) => {
				if(this.SelectedDownload() is { Active: false, Queued: false, Complete: false } row)
					await (row.Retry?.Invoke() ?? Task.CompletedTask);
			}),
			menu.Items.Add("Clear from transfers", null, (_, _) => {
				if(this.SelectedDownload() is { } row) DownloadRemovalRequested?.Invoke(row.Id);
			}),
			menu.Items.Add("Delete File…", null, (_, _) => {
				if(this.SelectedDownload() is { Complete: false } row) DownloadDeletionRequested?.Invoke(row.Id);
			}),
			menu.Items.Add("Find Sources Now", null, (_, _) => {
				if(this.SelectedDownload() is { Complete: false, Active: false } row) FindSourcesRequested?.Invoke(row.Id);
			}),
			menu.Items.Add("Move to Front of Queue", null, (_, _) => {
				if(this.SelectedDownload() is { Queued: true } row) PrioritizeDownloadRequested?.Invoke(row.Id);
			})
		];
		// These picks depend on the array order above; index 2, Clear from transfers, is never
		// disabled.
		ToolStripItem cancelFile = fileActions[0];
		ToolStripItem retryFile = fileActions[1];
		ToolStripItem deleteFile = fileActions[3];
		ToolStripItem sources = fileActions[4];
		ToolStripItem prioritize = fileActions[5];
		ToolStripItem cancel = menu.Items.Add("Cancel", null, (_, _) => this.SelectedSource()?.Cancel?.Invoke());
		ToolStripItem clear = menu.Items.Add("Clear", null, (_, _) => {
			// Clearing only hides the source: it stays in Sources and returns when UpdateSource
			// reports it active.
			if(this.SelectedSource() is not { Active: false } source) return;
			source.Hidden = true;
			this.downloads.Items.Remove(source.Item);
		});
		ToolStripItem retry = menu.Items.Add("Retry", null, async (_, _) => {
			if(this.SelectedSource() is { Active: false } source && source.Retry is not null)
				await source.Retry();
		});
		ToolStripItem findSource = menu.Items.Add("Find Sources Now", null, (_, _) => {
			if(this.SelectedSource()?.Parent is { Active: false, Complete: false } row)
				FindSourcesRequested?.Invoke(row.Id);
		});
		// Neither the separator nor anything after it is in fileActions, so these items appear
		// only for a source.
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Browse", null, async (_, _) => {
			if(this.SelectedSource() is { } source && LookupRequested is not null)
				await LookupRequested(source.User, true);
		});
		menu.Items.Add("Send Message", null, (_, _) => {
			if(this.SelectedSource() is { } source) MessageRequested?.Invoke(source.User);
		});
		menu.Items.Add("Whois", null, async (_, _) => {
			if(this.SelectedSource() is { } source && LookupRequested is not null)
				await LookupRequested(source.User, false);
		});
		menu.Items.Add("Add to Hotlist", null, (_, _) => {
			if(this.SelectedSource() is { } source) HotlistRequested?.Invoke(source.User);
		});
		ToolStripItem ignore = menu.Items.Add("Ignore", null, (_, _) => {
			if(this.SelectedSource() is { } source) IgnoreRequested?.Invoke(source.User.Name);
		});
		menu.Opening += (_, args) => {
			TransferRow? download = this.SelectedDownload();
			TransferSource? source = this.SelectedSource();
			// Nothing opens when neither a download nor a source row is selected.
			args.Cancel = download is null && source is null;
			foreach(ToolStripItem item in menu.Items)
				item.Visible = fileActions.Contains(item) ? download is not null : source is not null;
			cancelFile.Enabled = download?.Cancel is not null;
			retryFile.Enabled = download is { Active: false, Queued: false, Complete: false } && download.Retry is not null;
			deleteFile.Enabled = download is { Complete: false };
			sources.Enabled = download is { Complete: false, Active: false };
			prioritize.Enabled = download is { Queued: true };
			ignore.Text = source is not null && (IsIgnored?.Invoke(source.User.Name) ?? false)
				? "Stop ignoring" : "Ignore";
			cancel.Enabled = source is { Active: true, Cancel: not null };
			clear.Enabled = source is { Active: false };
			findSource.Enabled = source?.Parent is { Complete: false, Active: false };
			// A source can be retried only while its parent download is idle, not queued and not
			// complete.
			retry.Enabled = source is { Active: false, Retry: not null } && source.Parent is
				{ Active: false, Queued: false, Complete: false };
		};
		downloads.ContextMenuStrip = menu;
		// Expand only from the disclosure control; right-click should select a
		// file for Send Message/Browse without changing its source list.
		downloads.MouseDown += (_, args) => {
			ListViewItem? item = downloads.GetItemAt(args.X, args.Y);
			if(item is null) return;
			if(args.Button == MouseButtons.Right) item.Selected = true;
			// Only a left click within 20 pixels of the left edge, where the glyph is drawn,
			// toggles expansion, and only for a row that has sources.
			if(args.Button == MouseButtons.Left && args.X < 20 && item.Tag is TransferRow row &&
				row.Sources is { Count: > 0 })
			{ row.Expanded = !row.Expanded; RenderSources(row); }
		};
		// The menu is disposed along with this control.
		Disposed += (_, _) => menu.Dispose();
	}

	/// <summary>
	/// Reports for an unknown id are dropped. A source is created on its first report, and an
	/// active report brings a hidden source back.
	/// </summary>
	internal void UpdateSource(Guid id, WpnRecipient user, string status, bool active,
		Action? cancel, Func<Task>? retry)
	{
		if(!this.rows.TryGetValue(id, out TransferRow? row)) return;
		if(!row.Sources.TryGetValue(user, out TransferSource? source))
		{
			source = new(row, user);
			source.Item.Tag = source;
			row.Sources.Add(user, source);
		}
		source.Active = active;
		source.Cancel = cancel;
		source.Retry = retry;
		source.Item.SubItems[3].Text = status;
		UpdateStateColour(source.Item);
		if(active) source.Hidden = false;
		RenderSources(row);
	}

	/// <summary>
	/// Sets the glyph, then places each visible source directly after its row in dictionary order.
	/// index advances only for shown sources so they stay together; collapsing removes them all.
	/// </summary>
	private void RenderSources(TransferRow row)
	{
		row.Item.Text = (row.Expanded ? "⊟ " : "⊞ ") + row.File;
		int index = row.Item.Index + 1;
		foreach(TransferSource source in row.Sources.Values)
		{
			if(row.Expanded && !source.Hidden)
			{
				if(source.Item.ListView is null) { this.downloads.Items.Insert(index, source.Item); UpdateStateColour(source.Item); }
				index++;
			}
			else if(source.Item.ListView is not null) this.downloads.Items.Remove(source.Item);
		}
	}

	/// <summary>
	/// The upload menu offers only user actions for the selected upload's recipient, and does not
	/// open when there is none.
	/// </summary>
	private void ConfigureUploadMenu()
	{
		ContextMenuStrip menu = new();
		menu.Items.Add("Browse", null, async (_, _) => {
			WpnRecipient? recipient = SelectedUploadRecipient();
			if(recipient is not null && this.LookupRequested is not null)
				await this.LookupRequested(recipient, true);
		});
		menu.Items.Add("Whois", null, async (_, _) => {
			WpnRecipient? recipient = SelectedUploadRecipient();
			if(recipient is not null && this.LookupRequested is not null)
				await this.LookupRequested(recipient, false);
		});
		menu.Items.Add("Send Message", null, (_, _) => {
			if(SelectedUploadRecipient() is { } recipient) MessageRequested?.Invoke(recipient);
		});
		menu.Items.Add("Add to Hotlist", null, (_, _) => {
			if(SelectedUploadRecipient() is { } recipient) HotlistRequested?.Invoke(recipient);
		});
		menu.Opening += (_, args) => args.Cancel = SelectedUploadRecipient() is null;
		this.uploads.ContextMenuStrip = menu;
	}

	/// <summary>
	/// Creates the row on first sight of an id, then updates it. A null recipient or retry keeps
	/// the earlier value, but cancel is always overwritten, so null clears it.
	/// </summary>
	internal void ShowTransfer(Guid id, bool upload, string file, string user,
		ulong size, ulong bytes, string status, bool active, bool complete = false,
		Action? cancel = null, Func<Task>? retry = null, bool queued = false,
		WpnRecipient? recipient = null)
	{
		ListView list = upload ? this.uploads : this.downloads;
		if(!this.rows.TryGetValue(id, out TransferRow? row))
		{
			ListViewItem item = new(new[] { file, user, "", "", "", "" });
			row = new(id, item) { Expanded = !upload && this.ExpandNewDownloads };
			item.Tag = row;
			this.rows.Add(id, row);
			list.Items.Add(item);
		}
		row.Recipient = recipient ?? row.Recipient;
		row.Active = active; row.Queued = queued; row.Complete = complete; row.Cancel = cancel;
		row.Retry = retry ?? row.Retry;
		long now = Stopwatch.GetTimestamp();
		// Only this user's actual bytes/interval count. Queue waits and resets
		// are sampled again rather than being averaged into the first speed.
		double elapsed = Stopwatch.GetElapsedTime(row.SampleTime, now).TotalSeconds;
		// A row counts as transferring only when active and its status starts with "Receiving" or
		// "Uploading".
		bool transferring = active && (status.StartsWith("Receiving", StringComparison.Ordinal) ||
			status.StartsWith("Uploading", StringComparison.Ordinal));
		// The baseline resets when not transferring, on the first transferring update, or when
		// bytes fall back after a restart. Otherwise speed is recomputed only once a second has
		// passed: 512,000 more bytes over 2 s gives 256,000 B/s, shown as 250.00 K/s.
		if(!transferring || !row.Measuring || bytes < row.SampleBytes)
		{ row.Speed = 0; row.SampleTime = now; row.SampleBytes = bytes; }
		else if(elapsed >= 1)
		{
			row.Speed = (bytes - row.SampleBytes) / elapsed;
			row.SampleTime = now; row.SampleBytes = bytes;
		}
		row.Measuring = transferring;
		// A bar is shown only for a download that is receiving with a known size, capped at full.
		row.Progress = upload || !transferring || size == 0 ? null : Math.Min(1, (double)bytes / size);
		row.Item.SubItems[2].Text = $"{bytes:N0} of {size:N0}";
		row.Item.SubItems[3].Text = status;
		UpdateStateColour(row.Item);
		row.Item.ToolTipText = $"{file} · {row.Item.SubItems[2].Text} · {status}";
		RefreshRate(row, bytes, size);
		row.Bytes = bytes; row.Size = size;
		((Action?)list.Parent?.Tag)?.Invoke();
	}
	/// <summary>
	/// Call periodically: a speed not refreshed for 3 s is zeroed, which blanks the K/s and
	/// time-left cells of stalled rows.
	/// </summary>
	internal void RefreshRates()
	{
		foreach(TransferRow row in this.rows.Values)
			if(row.Speed > 0 && Stopwatch.GetElapsedTime(row.SampleTime).TotalSeconds >= 3)
			{
				row.Speed = 0;
				RefreshRate(row, row.Bytes, row.Size);
			}
	}

	/// <summary>
	/// Shows K/s to two decimals and time left as hh:mm:ss up to 359999 s (99:59:59), with hours
	/// computed separately so they do not wrap at a day. 1,048,576 bytes left at 262,144 B/s shows
	/// "00:00:04".
	/// </summary>
	private static void RefreshRate(TransferRow row, ulong bytes, ulong size)
	{
		row.Item.SubItems[4].Text = row.Speed > 0 ? $"{row.Speed / 1024:0.00}" : "";
		double remaining = row.Speed > 0 && size > bytes ? (size - bytes) / row.Speed : 0;
		row.Item.SubItems[5].Text = remaining > 0 && remaining <= 359999
			? $"{(int)remaining / 3600:00}:" + TimeSpan.FromSeconds(remaining).ToString(@"mm\:ss") : "";
	}

	/// <summary>
	/// Counts active rows in the chosen list and sums only their speeds sampled within the last
	/// three seconds.
	/// </summary>
	internal (int Count, double Rate) Activity(bool upload)
	{
		ListView list = upload ? this.uploads : this.downloads;
		int count = 0;
		double rate = 0;
		foreach(ListViewItem item in list.Items)
			if(item.Tag is TransferRow { Active: true } row)
			{
				count++;
				// Include only a rate sampled during the last three seconds.
				if(Stopwatch.GetElapsedTime(row.SampleTime).TotalSeconds < 3)
					rate += row.Speed;
			}
		return (count, rate);
	}

	/// <summary>
	/// Null when there is not exactly one selected row or its recipient was never supplied.
	/// </summary>
	private WpnRecipient? SelectedUploadRecipient() =>
		this.uploads.SelectedItems.Count == 1 && this.uploads.SelectedItems[0].Tag is TransferRow row ? row.Recipient : null;
}
