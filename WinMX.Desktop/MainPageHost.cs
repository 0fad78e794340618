using System.ComponentModel;

namespace WinMX.Desktop;

/// <summary>
/// Shows one <see cref="MainPage"/> at a time: a tab control whose tabs are the main window's own
/// toolbar and room strip.
/// </summary>
internal sealed class MainPageHost : Panel
{
    private MainPage? selected;

    /// <summary>Raised after SelectedPage changes.</summary>
    internal event EventHandler? PageChanged;

    /// <summary>
    /// The page shown. The first page added is selected; removing the selected page leaves none.
    /// Setting a page that is not in Controls is ignored.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal MainPage? SelectedPage
    {
        get => selected;
        set
        {
            if (value == selected || value is not null && !Controls.Contains(value))
                return;
            var previous = selected;
            selected = value;
            if (value is not null)
            {
                value.Visible = true;
                value.BringToFront();
            }
            if (previous is not null)
                previous.Visible = false;
            PageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        if (e.Control is MainPage page)
        {
            page.Visible = false;
            if (selected is null)
                SelectedPage = page;
        }
        base.OnControlAdded(e);
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        if (e.Control == selected)
        {
            selected = null;
            PageChanged?.Invoke(this, EventArgs.Empty);
        }
        base.OnControlRemoved(e);
    }
}
