/*
 * Styles WinForms buttons, input controls and list views with a dark palette, falling back to
 * system colours when Windows high contrast is on. ApplyControls and StyleButtons walk control
 * trees recursively. List views are left to Apply, which turns on owner drawing so that DrawHeader
 * and DrawCell paint headers and cells with striped rows and a selection colour.
 */
namespace WinMX.Desktop;

using System.Drawing;
using System.Windows.Forms;

static class FileListTheme
{
    internal static readonly Color Background = Color.Black;
    internal static readonly Color Surface = Color.FromArgb(16, 23, 34), Header = Color.FromArgb(37, 54, 74), Selection = Color.FromArgb(38, 61, 84), Text = Color.White, Status = Color.FromArgb(214, 227, 239), Border = Color.FromArgb(83, 103, 125), ButtonSurface = Color.FromArgb(238, 238, 238), ShareGreen = Color.FromArgb(57, 255, 20), ShareRed = Color.FromArgb(255, 86, 86);
    internal static bool NativeControls => SystemInformation.HighContrast;
    internal static void StyleButton(Button button)
    {
        bool native = NativeControls;
        // In high contrast, buttons without an image use System style and those with one use
        // Standard. Otherwise Flat is used, which the FlatAppearance colours below need in order
        // to take effect.
        button.FlatStyle = native ? button.Image is null ? FlatStyle.System : FlatStyle.Standard : FlatStyle.Flat;
        button.BackColor = native ? SystemColors.Control : ButtonSurface;
        button.ForeColor = native ? SystemColors.ControlText : Color.FromArgb(24, 24, 24);
        button.FlatAppearance.BorderColor = Color.FromArgb(151, 151, 151);
        button.FlatAppearance.MouseOverBackColor = Color.White;
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(211, 211, 211);
        button.Padding = native ? Padding.Empty : new Padding(7, 3, 7, 3);
    }
    /// <summary>
    /// Recurses into every non-button child, so buttons nested in panels are styled; a button's own
    /// children are not visited.
    /// </summary>
    internal static void StyleButtons(Control parent)
    {
        foreach (Control control in parent.Controls)
            if (control is Button button) StyleButton(button);
            else StyleButtons(control);
    }
    internal static void Apply(ListView list, ClientPreferences preferences)
    {
        bool native = SystemInformation.HighContrast;
        // Owner drawing is used only outside high contrast and relies on DrawHeader and DrawCell
        // being attached to the list's draw events.
        list.OwnerDraw = !NativeControls;
        // User-chosen colours are stored as ARGB integers and used only when set; otherwise the
        // theme defaults apply.
        list.BackColor = native ? SystemColors.Window : preferences.ListBackground is { } background ? Color.FromArgb(background) : Background;
        list.ForeColor = native ? SystemColors.WindowText : preferences.ListForeground is { } foreground ? Color.FromArgb(foreground) : Text;
        list.Invalidate();
    }
    internal static void ApplyControls(Control root)
    {
        root.BackColor = NativeControls ? SystemColors.Control : Surface;
        root.ForeColor = NativeControls ? SystemColors.ControlText : Status;
        // List views and their children are skipped because Apply handles them. Text boxes and
        // combo boxes take the header colour, and any other control is recursed into.
        foreach (Control child in root.Controls)
            if (child is ListView) { }
            else if (child is Button button) StyleButton(button);
            else if (child is TextBox or ComboBox) { child.BackColor = NativeControls ? SystemColors.Window : Header; child.ForeColor = NativeControls ? SystemColors.WindowText : Text; }
            else ApplyControls(child);
    }
    internal static void DrawHeader(object? sender, DrawListViewColumnHeaderEventArgs args)
    {
        using var brush = new SolidBrush(Header);
        args.Graphics.FillRectangle(brush, args.Bounds);
        // Text is inset 7 pixels on each side, matching the cell padding.
        TextRenderer.DrawText(args.Graphics, args.Header?.Text ?? "", args.Font, Rectangle.Inflate(args.Bounds, -7, 0), Color.WhiteSmoke, Alignment(args.Header?.TextAlign));
    }
    internal static void DrawCell(object? sender, DrawListViewSubItemEventArgs args) => DrawCell(sender, args, false);
    internal static void DrawCell(object? sender, DrawListViewSubItemEventArgs args, bool preserveSelectedColour, Font? font = null)
    {
        if (sender is not ListView list || args.Item is not { } item || args.SubItem is not { } subItem) return;
        Color fill = Fill(list, args);
        using var brush = new SolidBrush(fill);
        args.Graphics.FillRectangle(brush, args.Bounds);
        var bounds = Rectangle.Inflate(args.Bounds, -7, 0);
        // In the first column the item's small image is drawn vertically centred, and the text
        // area then shifts right by the image width plus 3. For example, a 16-pixel image moves
        // text from X 7 to X 26. An out-of-range ImageIndex skips the image.
        if (args.ColumnIndex == 0 && list.SmallImageList is { } images && item.ImageIndex >= 0 && item.ImageIndex < images.Images.Count)
        {
            images.Draw(args.Graphics, bounds.X, bounds.Y + ((bounds.Height - images.ImageSize.Height) / 2), item.ImageIndex);
            bounds.X += images.ImageSize.Width + 3;
            bounds.Width -= images.ImageSize.Width + 3;
        }
        // A column too narrow for the padding and image leaves no room for text, so only the fill
        // is drawn.
        if (bounds.Width <= 0) return;
        // Selected rows normally draw white text on the selection colour; preserveSelectedColour
        // keeps the sub-item's own colour instead.
        Color colour = item.Selected && !preserveSelectedColour ? Color.White : subItem.ForeColor;
        TextRenderer.DrawText(args.Graphics, subItem.Text, font ?? subItem.Font ?? list.Font, bounds, colour, Alignment(args.Header?.TextAlign));
        // The focus rectangle is drawn once per row, in the first column, and only while the list
        // itself has focus.
        if (args.ColumnIndex == 0 && item.Focused && list.Focused) ControlPaint.DrawFocusRectangle(args.Graphics, Rectangle.Inflate(args.Bounds, -2, -2), colour, fill);
    }

    internal static Color Fill(ListView list, DrawListViewSubItemEventArgs args)
    {
        if (args.Item?.Selected == true) return Selection;
        // Even rows use the list background and odd rows a 3.5% lighter shade, giving alternating
        // stripes.
        return args.ItemIndex % 2 == 0 ? list.BackColor : ControlPaint.Light(list.BackColor, 0.035f);
    }
    /// <summary>
    /// EndEllipsis truncates overflowing text and NoPrefix stops '&amp;' becoming a mnemonic
    /// underline. Null or Left alignment falls through to left-aligned.
    /// </summary>
    static TextFormatFlags Alignment(HorizontalAlignment? alignment) => TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (alignment == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : alignment == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left);
}
