using System.Net.NetworkInformation;
using System.Text.Json;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
    void LayoutTop()
    {
        // Never shorter than 34 px, and tall enough for the actions plus 4 px.
        top.Height = Math.Max(34, secondaryActions.Height + 4);
        int actionsLeft = Math.Max(0, top.ClientSize.Width - secondaryActions.Width - 4);
        // Stays at least 10 px left of the actions and is capped at that space, even when the
        // hotlist edge or the minimum text width asks for more.
        int announcementWidth = Math.Min(Math.Max(0, actionsLeft - 10), Math.Max(hotlistButton.Right, announcementBar.MinimumTextWidth));
        announcementBar.SetBounds(0, 2, announcementWidth, 30);
        secondaryActions.Location = new Point(actionsLeft, Math.Max(0, (top.ClientSize.Height - secondaryActions.Height) / 2));
    }

    void TopLayoutChanged(object? sender, EventArgs e) => LayoutTop();

    void SizeToolbarButtons()
    {
        Button[] buttons = toolbar.Controls.OfType<Button>().ToArray();
        var size = new Size(
            Math.Max(PreferredButtonWidth(bandwidthButton), buttons.Max(PreferredButtonWidth)),
            Math.Max(ScaleForDpi(28), bandwidthButton.Font.Height + ScaleForDpi(10)));
        toolbar.SuspendLayout();
        try
        {
            foreach (Button button in buttons)
            {
                button.AutoSize = false;
                // Old limits are cleared first, or the previous MinimumSize/MaximumSize would
                // clamp the new size.
                button.MinimumSize = button.MaximumSize = Size.Empty;
                button.Size = size;
                button.MinimumSize = button.MaximumSize = size;
            }
        }
        finally
        {
            toolbar.ResumeLayout();
        }
    }

    /// <summary>
    /// Deferred until the font change has finished, so the measured sizes use the new font.
    /// </summary>
    void ToolbarFontChanged(object? sender, EventArgs e) => BeginInvoke(SizeToolbarButtons);

    void ToolbarDpiChanged(object? sender, DpiChangedEventArgs e) => BeginInvoke(SizeToolbarButtons);

    /// <summary>
    /// Lays out the top bar, then gives every toolbar button the size of the widest one.
    /// </summary>
    void UpdateToolbarSizes()
    {
        LayoutTop();
        SizeToolbarButtons();
    }

    /// <summary>
    /// Sizes the bars for a DPI: the new one on a DPI change, else the screen's when first shown.
    /// </summary>
    void ApplyToolbarDpi(int? dpi = null)
    {
        using (var graphics = CreateGraphics())
            toolbarDpi = dpi ?? (int)Math.Round(graphics.DpiY);
        UpdateToolbarSizes();
    }

    int ScaleForDpi(int pixels) => pixels * toolbarDpi / 96;

    /// <summary>
    /// Text, icon and a margin on both sides, measured in the button's own font.
    /// </summary>
    int PreferredButtonWidth(Button button) =>
        TextRenderer.MeasureText(button.Text, button.Font).Width + (button.Image?.Width ?? 0) + ScaleForDpi(button.Image is null ? 20 : 28);
}
