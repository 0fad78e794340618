/*
 * A WinForms control that shows Hotlist rows in a details list, split into Saved and Temporary
 * groups, and turns button clicks, double-clicks and context-menu picks into events for the host
 * to act on. The host pushes state in through SetEntries, SetOptions, CanLookUp, ApplyListColours
 * and ShowMessageIcons, and the control never adds or removes rows itself. Every command reads the
 * first selected item's Tag as a HotlistRow. Commands that need a live recipient do nothing for
 * rows whose Recipient is null. Option toggles update the local flags and are passed back through
 * OptionsChanged.
 */
using System.ComponentModel;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>Displays and manages the WPN Hotlist.</summary>
internal sealed class HotlistView : UserControl
{
    private readonly ListView contacts = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        ShowItemToolTips = true,
        AccessibleName = "Hotlist users",
        BackColor = Color.Black,
        ForeColor = Color.Gainsboro,
    };
    /// <summary>
    /// Index 0 holds a blank image and index 1 holds the pending-message glyph; ShowMessageIcons
    /// depends on exactly these two indices.
    /// </summary>
    private readonly ImageList messageIcons = new()
    {
        ColorDepth = ColorDepth.Depth32Bit,
        ImageSize = new Size(18, 18),
    };
    /// <summary>
    /// Holds the last array passed to SetEntries, so an identical update can be detected and
    /// skipped.
    /// </summary>
    private HotlistRow[] entries = [];
    /// <summary>
    /// Kept so SetEntries can reapply the icon setting after it rebuilds the items.
    /// </summary>
    private bool showMessageIcons;
    private readonly ListViewGroup saved = new("Saved");
    private readonly ListViewGroup temporary = new("Temporary");
    /// <summary>
    /// Starts true, so removals ask for confirmation until SetOptions or the options menu turns
    /// this off.
    /// </summary>
    private bool confirmRemove = true;
    private bool browseOnDoubleClick;

    public HotlistView()
    {
        Dock = DockStyle.Fill;
        using (var blank = new Bitmap(18, 18))
        using (var pending = NavigationIcons.Create('\uE715'))
        {
            messageIcons.Images.Add(blank);
            messageIcons.Images.Add(pending);
            // The handle is forced inside the using block, before the source bitmaps are disposed.
            _ = messageIcons.Handle; // The ListView can paint immediately.
        }
        contacts.SmallImageList = messageIcons;
        contacts.DrawColumnHeader += FileListTheme.DrawHeader;
        contacts.DrawSubItem += FileListTheme.DrawCell;
        contacts.Groups.AddRange([saved, temporary]);
        contacts.Columns.Add("User", 125);
        contacts.Columns.Add("Status", 100);
        // Gives the User column the remaining width. For example, a client width of 400 with a
        // 100-pixel Status column and a 17-pixel scroll bar gives 283. A client width of 150 would
        // give 33, which the floor raises to 75.
        contacts.SizeChanged += (_, _) => contacts.Columns[0].Width = Math.Max(
            75,
            contacts.ClientSize.Width - contacts.Columns[1].Width - SystemInformation.VerticalScrollBarWidth);
        message = new Button { AutoSize = true, Text = "Message", Enabled = false };
        remove = new Button { AutoSize = true, Text = "Remove", Enabled = false };
        var contactButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
        };
        options = new Button { AutoSize = true, Text = "Hotlist Options" };
        var bottomButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
        };
        bottomButtons.Controls.Add(options);
        contactButtons.Controls.AddRange([message, remove]);
        // The Fill list is added first, so the panels added after it claim their top and bottom
        // edges and the list fills what is left.
        Controls.Add(contacts);
        Controls.Add(contactButtons);
        Controls.Add(bottomButtons);
        optionsMenu = new ContextMenuStrip { Padding = new Padding(2) };
        optionsRenderer = new HotlistMenuRenderer();
        // This is the only command that works without a selection.
        optionsMenu.Items.Add("Add User…", null, (_, _) => AddUserRequested?.Invoke());
        optionsMenu.Items.Add(new ToolStripSeparator());
        confirmOption = new ToolStripMenuItem("Confirm Remove") { CheckOnClick = true };
        browseOption = new ToolStripMenuItem("Browse on Double-Click") { CheckOnClick = true };
        optionsMenu.Items.AddRange([confirmOption, browseOption]);
        optionsMenu.Opening += OptionsMenuOpening;
        confirmOption.Click += (_, _) => NotifyOptionsChanged();
        browseOption.Click += (_, _) => NotifyOptionsChanged();
        // Opens the menu just under the button's bottom-left corner.
        options.Click += (_, _) => optionsMenu.Show(options, new Point(0, options.Height));
        // Message needs a live recipient, while Remove accepts any row, so a saved name with no
        // recipient can be removed but not messaged.
        contacts.SelectedIndexChanged += (_, _) =>
        {
            message.Enabled = SelectedRecipient != null;
            remove.Enabled = SelectedEntry != null;
        };
        message.Click += (_, _) => RequestMessage();
        remove.Click += (_, _) => RemoveContact();
        // Priority order: browse when that option is on, lookups are allowed and the row has a
        // recipient; otherwise read a pending message; otherwise request a message. A row with a
        // message but no recipient stops at the second branch and nothing is raised.
        contacts.DoubleClick += (_, _) =>
        {
            if (browseOnDoubleClick && CanLookUp && SelectedRecipient is { } browsed)
            {
                LookupRequested?.Invoke(browsed, true);
                return;
            }
            if (SelectedEntry?.HasMessage == true)
            {
                ReceiveMessage();
                return;
            }
            RequestMessage();
        };
        menu = new ContextMenuStrip();
        receive = menu.Items.Add("Receive message", null, (_, _) => ReceiveMessage());
        pm = menu.Items.Add("Send Message", null, (_, _) => RequestMessage());
        save = menu.Items.Add("Perm add to list", null, (_, _) =>
        {
            if (SelectedRecipient is { } recipient)
                SaveRequested?.Invoke(recipient);
        });
        // Offered only for rows with no current recipient but a remembered address, which is
        // passed on in place of a recipient.
        check = menu.Items.Add("Check last-known address", null, (_, _) =>
        {
            if (SelectedEntry is { Recipient: null, LastAddress: { } remembered })
                CheckLastAddressRequested?.Invoke(remembered);
        });
        browse = menu.Items.Add("Browse files", null, (_, _) =>
        {
            if (SelectedRecipient is { } target)
                LookupRequested?.Invoke(target, true);
        });
        whois = menu.Items.Add("Whois", null, (_, _) =>
        {
            if (SelectedRecipient is { } target)
                LookupRequested?.Invoke(target, false);
        });
        // Only the recipient's name is passed on, not the recipient itself.
        ignore = menu.Items.Add("Ignore", null, (_, _) =>
        {
            if (SelectedRecipient is { } target)
                IgnoreRequested?.Invoke(target.Name);
        });
        menu.Items.Add("Remove", null, (_, _) => RemoveContact());
        menu.Items.Add("Copy username", null, (_, _) =>
        {
            if (SelectedEntry is { } entry)
                Clipboard.SetText(entry.Recipient?.Name ?? entry.Name);
        });
        // Cancelling does not stop the rest of this handler. With no row, it hides Receive and
        // Check and disables the rest.
        menu.Opening += (_, args) =>
        {
            args.Cancel = SelectedEntry == null;
            HotlistRow? row = SelectedEntry;
            receive.Visible = row != null && row.HasMessage && row.Recipient != null;
            // A saved row relabels the same SaveRequested command instead of hiding it.
            save.Text = row?.Saved == true ? "Remember current address" : "Perm add to list";
            save.Enabled = row?.Recipient != null;
            check.Visible = row != null && row.Recipient == null && row.LastAddress != null;
            check.Enabled = CanLookUp;
            pm.Enabled = ignore.Enabled = row?.Recipient != null;
            // Browse and Whois need both a live recipient and CanLookUp.
            browse.Enabled = whois.Enabled = pm.Enabled && CanLookUp;
        };
        contacts.ContextMenuStrip = menu;
        // A right-click selects the row under the pointer, so the context menu acts on that row. A
        // right-click on empty space leaves nothing selected, so the menu's Opening handler
        // cancels it.
        contacts.MouseDown += (_, args) =>
        {
            if (args.Button != MouseButtons.Right)
                return;
            contacts.SelectedItems.Clear();
            ListViewItem? hovered = contacts.GetItemAt(args.X, args.Y);
            if (hovered != null)
                hovered.Selected = true;
        };
        // The menus and the image list are not in Controls, so they are released here.
        Disposed += (_, _) =>
        {
            menu.Dispose();
            optionsMenu.Dispose();
            messageIcons.Dispose();
        };
    }

    private sealed class HotlistMenuColours : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => FileListTheme.Background;
        public override Color ImageMarginGradientBegin => FileListTheme.Background;
        public override Color ImageMarginGradientMiddle => FileListTheme.Background;
        public override Color ImageMarginGradientEnd => FileListTheme.Background;
        public override Color MenuBorder => FileListTheme.Border;
        public override Color MenuItemBorder => FileListTheme.Border;
        public override Color MenuItemSelected => FileListTheme.Selection;
        public override Color SeparatorDark => FileListTheme.Border;
        public override Color SeparatorLight => FileListTheme.Background;
    }

    private sealed class HotlistMenuRenderer : ToolStripProfessionalRenderer
    {
        public HotlistMenuRenderer() : base(new HotlistMenuColours())
        {
        }

        /// <summary>
        /// Draws a two-stroke check mark around the centre of the image box, from (x-4,y) down to
        /// (x-1,y+3) and up to (x+5,y-3). It is pale green when the item is enabled and grey when
        /// it is disabled.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle box = e.ImageRectangle;
            int x = box.Left + box.Width / 2;
            int y = box.Top + box.Height / 2;
            using Pen pen = new(
                e.Item.Enabled ? Color.PaleGreen : SystemColors.GrayText,
                2F);
            e.Graphics.DrawLines(pen, [
                new Point(x - 4, y),
                new Point(x - 1, y + 3),
                new Point(x + 5, y - 3),
            ]);
        }
    }

    private readonly ContextMenuStrip optionsMenu;
    private readonly HotlistMenuRenderer optionsRenderer;
    private readonly ToolStripMenuItem confirmOption;
    private readonly ToolStripMenuItem browseOption;
    private readonly Button options;
    private readonly Button message;
    private readonly Button remove;
    private readonly ToolStripItem receive;
    private readonly ToolStripItem save;
    private readonly ToolStripItem check;
    private readonly ToolStripItem pm;
    private readonly ToolStripItem ignore;
    private readonly ToolStripItem browse;
    private readonly ToolStripItem whois;
    private readonly ContextMenuStrip menu;
    internal event Action<WpnRecipient>? MessageRequested;
    internal event Action<WpnRecipient>? ReadRequested;
    internal event Action<WpnRecipient, bool>? LookupRequested;
    internal event Action<WpnRecipient>? CheckLastAddressRequested;
    internal event Action<WpnRecipient>? SaveRequested;
    internal event Action<HotlistRow>? RemoveRequested;
    internal event Action<string>? IgnoreRequested;
    internal event Action? AddUserRequested;
    internal event Action<bool, bool>? OptionsChanged;

    /// <summary>
    /// Only stores the flags. It does not raise OptionsChanged, and the menu check marks catch up
    /// the next time OptionsMenuOpening runs.
    /// </summary>
    internal void SetOptions(bool confirm, bool browse)
    {
        confirmRemove = confirm;
        browseOnDoubleClick = browse;
    }
    /// <summary>
    /// Checked each time the list is double-clicked and each time the context menu opens; it is
    /// hidden from designer serialization.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool CanLookUp { get; set; }

    /// <summary>
    /// After the theme is applied, the list is forced back to black unless high contrast is on or a
    /// preferred background is set. Item colours are then recomputed because ContactColour depends
    /// on the background.
    /// </summary>
    internal void ApplyListColours(ClientPreferences preferences)
    {
        FileListTheme.ApplyControls(this);
        FileListTheme.Apply(contacts, preferences);
        if (!SystemInformation.HighContrast
            && !preferences.ListBackground.HasValue)
            contacts.BackColor = Color.Black;
        foreach (ListViewItem item in contacts.Items)
            if (item.Tag is HotlistRow entry)
                item.ForeColor = ContactColour(entry);
    }

    /// <summary>
    /// On a dark background (brightness below 0.5) without high contrast, a pending message is
    /// light sky blue, a row with no recipient is silver, and any other row uses the list's
    /// ForeColor. Black has a brightness of 0, so it takes this branch; light backgrounds use
    /// ForeColor for every row.
    /// </summary>
    private Color ContactColour(HotlistRow entry)
        => !SystemInformation.HighContrast && contacts.BackColor.GetBrightness() < .5F
            ? (entry.HasMessage
                ? Color.LightSkyBlue
                : entry.Recipient == null ? Color.Silver : contacts.ForeColor)
            : contacts.ForeColor;

    /// <summary>
    /// Runs on every open, picking the system renderer or the themed one, setting item text colours
    /// to match, and copying the current flags into the check marks.
    /// </summary>
    private void OptionsMenuOpening(object? sender, CancelEventArgs args)
    {
        bool native = FileListTheme.NativeControls;
        if (native)
            optionsMenu.RenderMode = ToolStripRenderMode.System;
        else
            optionsMenu.Renderer = optionsRenderer;
        foreach (ToolStripItem item in optionsMenu.Items)
            item.ForeColor = native ? SystemColors.MenuText : FileListTheme.Text;
        confirmOption.Checked = confirmRemove;
        browseOption.Checked = browseOnDoubleClick;
    }

    /// <summary>Replaces contacts without restarting its native list.</summary>
    internal void SetEntries(HotlistRow[] updated)
    {
        // An element-by-element equal array returns early, leaving the items and the selection
        // untouched.
        if (entries.SequenceEqual(updated))
            return;
        // The selection is captured before Clear discards it, so it can be restored on the rebuilt
        // item.
        HotlistRow? selected = contacts.SelectedItems.Count > 0
            ? contacts.SelectedItems[0].Tag as HotlistRow
            : null;
        entries = updated;
        contacts.BeginUpdate();
        try
        {
            contacts.Items.Clear();
            foreach (HotlistRow entry in entries)
            {
                string visibleName = entry.Recipient != null
                    ? WpnIgnoredUsers.Normalize(entry.Recipient.Name)
                    : entry.Name;
                // Status priority: a pending message, then a recipient seen this session, then a
                // remembered address, then a bare saved name.
                var item = new ListViewItem(
                    [visibleName, entry.HasMessage
                        ? "New message"
                        : entry.Recipient != null ? "Seen this session"
                        : entry.LastAddress != null ? "Last address saved" : "Saved name"])
                {
                    Group = entry.Saved ? saved : temporary,
                    Tag = entry,
                    ForeColor = ContactColour(entry),
                    ToolTipText = entry.Recipient != null
                        ? visibleName + " · " + entry.Recipient.Handle : entry.Name,
                    ImageIndex = 0,
                };
                contacts.Items.Add(item);
                // The previous selection is restored when a new row has an equal Name and
                // Recipient.
                if (selected != null && entry.Name == selected.Name
                    && entry.Recipient == selected.Recipient)
                    item.Selected = true;
            }
        }
        finally
        {
            // EndUpdate sits in finally so a failure while building items cannot leave the list
            // stuck in update mode.
            contacts.EndUpdate();
        }

        ShowMessageIcons(showMessageIcons);
    }

    internal void ShowMessageIcons(bool visible)
    {
        showMessageIcons = visible;
        foreach (ListViewItem item in contacts.Items)
        {
            // Index 1 is used only when icons are shown and the row has a pending message; for
            // example, a row with a message and icons hidden gets 0.
            item.ImageIndex = visible
                && item.Tag is HotlistRow entry && entry.HasMessage ? 1 : 0;
        }
    }

    private HotlistRow? SelectedEntry => contacts.SelectedItems.Count == 0
        ? null : contacts.SelectedItems[0].Tag as HotlistRow;
    private WpnRecipient? SelectedRecipient => SelectedEntry?.Recipient;

    private void RequestMessage()
    {
        if (SelectedRecipient is { } recipient)
            MessageRequested?.Invoke(recipient);
    }

    /// <summary>
    /// The host performs the removal. This method only optionally confirms by name and passes on
    /// the whole row.
    /// </summary>
    private void RemoveContact()
    {
        if (SelectedEntry is not { } entry)
            return;
        if (confirmRemove
            && MessageBox.Show(this, $"Remove {entry.Name} from the Hotlist?",
                "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
            return;
        RemoveRequested?.Invoke(entry);
    }

    private void ReceiveMessage()
    {
        if (SelectedRecipient is { } recipient)
            ReadRequested?.Invoke(recipient);
    }

    private void NotifyOptionsChanged()
    {
        // The flags are stored first so OptionsChanged reports the same values that this control
        // will use.
        SetOptions(confirmOption.Checked, browseOption.Checked);
        OptionsChanged?.Invoke(confirmRemove, browseOnDoubleClick);
    }
}
