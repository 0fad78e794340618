namespace WinMX.Desktop;

/// <summary>
/// One page of the main window (Network, Transfers, a room, ...), shown by <see cref="MainPageHost"/>.
/// A room page carries its room name in Tag.
/// </summary>
internal sealed class MainPage : Panel
{
    internal MainPage(string text)
    {
        Text = text;
        Dock = DockStyle.Fill;
        Visible = false;
    }

    /// <summary>The page's longer description, for its selector button; empty when it has none.</summary>
    internal string ToolTipText { get; set; } = "";
}
