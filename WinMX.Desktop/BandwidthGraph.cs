// Draws recent speed samples without extra chart dependencies.
namespace WinMX.Desktop;

internal sealed class BandwidthGraph : Control
{
    /// <summary>
    /// Holds at most 60 samples, one per call to Sample; when full, the oldest is dropped first.
    /// </summary>
    private const int HistoryLength = 60;
    private readonly string direction;
    private readonly Color lineColour;
    private readonly Queue<double> history = new(HistoryLength);
    private int averageSeconds = 4;

    internal BandwidthGraph(string direction, Color lineColour)
    {
        this.direction = direction;
        this.lineColour = lineColour;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(20, 24, 32);
        ForeColor = Color.WhiteSmoke;
        DoubleBuffered = true;
        ResizeRedraw = true;
        AccessibleName = direction + " speed history";
    }

    /// <summary>
    /// Clamps the averaging window to 1–8 samples and negative rates to zero. A repaint is
    /// requested only while the control is visible.
    /// </summary>
    internal void Sample(double bytesPerSecond, int rollingAverageSeconds)
    {
        averageSeconds = Math.Clamp(rollingAverageSeconds, 1, 8);
        if (history.Count == HistoryLength) history.Dequeue();
        history.Enqueue(Math.Max(0, bytesPerSecond));
        AccessibleDescription = $"{bytesPerSecond:N0} bytes per second";
        if (Visible) Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var samples = history.ToArray();
        var current = samples.LastOrDefault();
        TextRenderer.DrawText(
            e.Graphics,
            $"{direction}   {current:N0} B/s",
            Font,
            new Point(12, 9),
            ForeColor);
        var plot = new Rectangle(
            12,
            33,
            ClientSize.Width - 24,
            ClientSize.Height - HistoryLength);
        if (plot.Width < 2 || plot.Height < 2) return;
        // Trailing average over up to averageSeconds samples, where early points divide by how
        // many exist so far. For example, window 4 and samples 100, 200, 300, 400, 500 give 350 at
        // the last index: (200+300+400+500)/4.
        var averages = new double[samples.Length];
        double rolling = 0;
        for (var index = 0; index < samples.Length; index++)
        {
            rolling += samples[index];
            if (index >= averageSeconds) rolling -= samples[index - averageSeconds];
            averages[index] = rolling / Math.Min(index + 1, averageSeconds);
        }
        // The 1024 B/s floor keeps near-idle traffic from filling the plot height.
        var peak = Math.Max(1024, averages.DefaultIfEmpty().Max());
        using var grid = new Pen(Color.FromArgb(56, 64, 77));
        for (var line = 0; line <= 4; line++)
        {
            var y = plot.Top + (plot.Height * line / 4);
            e.Graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
        }
        TextRenderer.DrawText(
            e.Graphics,
            $"Last 60 seconds   ·   Scale 0–{peak:N0} B/s",
            Font,
            new Point(plot.Left, plot.Bottom + 5),
            ForeColor);
        // DrawLines needs at least two points.
        if (samples.Length < 2) return;
        // The newest sample sits at the right edge and each earlier one moves plot.Width/59 to the
        // left, so a full 60-sample history spans the whole width.
        var points = averages.Select((rate, index) => new PointF(
            plot.Right - ((samples.Length - 1 - index) * plot.Width / 59f),
            plot.Bottom - (float)(rate / peak * plot.Height))).ToArray();
        using var pen = new Pen(lineColour, 2);
        e.Graphics.DrawLines(pen, points);
    }
}
