/*
 * A form base class that pads its content 8 pixels from the window edge and can hold two generated
 * window icons. It swaps between them through UseAlternateIcon and disposes both when the form is
 * disposed.
 */
namespace WinMX.Desktop;

/// <summary>
/// A dialog which keeps its content inset from the native window edge.
/// </summary>
internal class InsetDialog : Form
{
    private readonly Icon? primaryIcon;
    private readonly Icon? alternateIcon;

    internal InsetDialog() : this(null) { }

    internal InsetDialog(char? glyph, char? alternateGlyph = null)
    {
        BackColor = SystemColors.Control;
        Padding = new Padding(8);
        if (glyph.HasValue)
            Icon = primaryIcon = NavigationIcons.CreateWindowIcon(glyph.Value);
        if (alternateGlyph.HasValue)
            alternateIcon = NavigationIcons.CreateWindowIcon(alternateGlyph.Value);
        Disposed += (_, _) =>
        {
            primaryIcon?.Dispose();
            alternateIcon?.Dispose();
        };
    }

    /// <summary>
    /// If the requested icon was never created, Icon is set to null.
    /// </summary>
    internal void UseAlternateIcon(bool alternate) => Icon = alternate ? alternateIcon : primaryIcon;
}
