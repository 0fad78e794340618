/*
 * Draws a single lamp whose colour and vertical position show the state: red at the top for
 * offline, yellow in the middle for connecting and lime at the bottom for any other state.
 * SetState stores the state, relights the lamp and repaints. Each Flash call toggles visibility
 * only while connecting, so blinking stops as soon as another state is set.
 */
namespace WinMX.Desktop;

internal sealed class ConnectionLamp : Control
{
    private ConnectionLampState state;
    private bool lit = true;

    internal ConnectionLamp()
    {
        BackColor = Color.Black;
        Size = new Size(40, 70);
        TabStop = false;
        SetState(ConnectionLampState.Offline);
    }

    internal void SetState(ConnectionLampState value)
    {
        state = value;
        // Forces the lamp lit so a state change after a Flash never leaves it dark.
        lit = true;
        AccessibleName = $"Connection status: {value}";
        Invalidate();
    }

    internal void Flash()
    {
        if (state != ConnectionLampState.Connecting) return;
        lit = !lit;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!lit) return;
        // At the default 40 by 70 size, padding is 5, margin 5 and light 14, so the bar starts at
        // 5, 28 or 51 and spans 30 pixels wide.
        int padding = Math.Max(3, Width / 8);
        int margin = Math.Max(3, Height / 12);
        int light = Math.Max(3, Height / 5);
        int top = state switch
        {
            ConnectionLampState.Offline => margin,
            ConnectionLampState.Connecting => (Height - light) / 2,
            _ => Height - light - margin
        };
        Brush brush = state switch
        {
            ConnectionLampState.Offline => Brushes.Red,
            ConnectionLampState.Connecting => Brushes.Yellow,
            _ => Brushes.Lime
        };
        e.Graphics.FillRectangle(brush, padding, top, Width - 2 * padding, light);
    }
}
