/*
 * Styles each Button in a control tree and hooks ControlAdded at every level, so controls added
 * later get the same styling.
 */
namespace WinMX.Desktop;

// Gives every button a consistent look, including buttons added later.
internal static class ButtonAppearance
{
    internal static void Apply(Control root)
    {
        if (root is Button button)
        {
            button.FlatStyle = button.Image == null ? FlatStyle.System : FlatStyle.Standard;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.AutoEllipsis = false;
            if (button.AutoSize) button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }
        // Removing the handler before adding it keeps repeat calls on one control from stacking
        // handlers.
        root.ControlAdded -= OnControlAdded;
        root.ControlAdded += OnControlAdded;
        foreach (Control child in root.Controls) Apply(child);
    }

    private static void OnControlAdded(object? sender, ControlEventArgs args)
    {
        if (args.Control is Control control) Apply(control);
    }
}
