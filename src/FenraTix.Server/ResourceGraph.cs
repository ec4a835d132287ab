namespace FenraTix.Server;

/// <summary>
/// A small live line chart for the Resources tab. It keeps one hour of once-a-second
/// samples in memory and shows the last N seconds on demand, so switching from 5 minutes
/// to 1 hour costs nothing.
/// </summary>
internal sealed class ResourceGraph : Control
{
    /// <summary>
    /// 3600 one-second samples: one hour of history.
    /// </summary>
    public const int Capacity = 3600;

    /// <summary>How much of the history the chart shows; changed from the tab.</summary>
    public int VisibleSeconds { get; set; } = 300;

    private static readonly Color Background = Color.FromArgb(24, 26, 30);
    private static readonly Color GridColor = Color.FromArgb(48, 52, 60);
    private static readonly Color TextColor = Color.FromArgb(200, 204, 210);

    private readonly string _title;
    private readonly string _firstName;
    private readonly string? _secondName;
    private readonly Color _firstColor;
    private readonly Color _secondColor;
    private readonly Func<double, string> _format;
    private readonly double _fixedMax;
    private readonly double[] _first = new double[Capacity];
    private readonly double[] _second = new double[Capacity];
    private int _count;
    /// <summary>
    /// Ring buffer: _next is one past the newest sample, and _count stops growing at Capacity.
    /// </summary>
    private int _next; // where the next sample goes; the oldest ones are overwritten

    /// <param name="fixedMax">0 sizes the axis to the data; anything else pins it (CPU is always out of 100%).</param>
    public ResourceGraph(string title, string firstName, Color firstColor,
        string? secondName, Color secondColor, Func<double, string> format, double fixedMax = 0)
    {
        _title = title;
        _firstName = firstName;
        _secondName = secondName;
        _firstColor = firstColor;
        _secondColor = secondColor;
        _format = format;
        _fixedMax = fixedMax;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Dock = DockStyle.Fill;
        Margin = new Padding(4);
        Font = new Font("Segoe UI", 9F);
    }

    public void Add(double first, double second = 0)
    {
        _first[_next] = first;
        _second[_next] = second;
        // Wraps to 0 after index 3599, so the oldest sample is overwritten from then on.
        _next = (_next + 1) % Capacity;
        _count = Math.Min(_count + 1, Capacity);
        Invalidate();
    }

    /// <summary>The sample taken <paramref name="secondsAgo"/> samples back (0 = the latest).</summary>
    private double At(double[] values, int secondsAgo) =>
        values[((_next - 1 - secondsAgo) % Capacity + Capacity) % Capacity];

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Background);

        // 46 px on the left leaves room for the axis labels; the minimum of 10 keeps a tiny
        // control from getting a negative size.
        var plot = new Rectangle(46, 22, Math.Max(10, Width - 56), Math.Max(10, Height - 40));
        // Before the buffer fills, only the samples that exist are drawn, never stale zeros.
        var shown = Math.Min(_count, VisibleSeconds);

        // The axis: pinned, or sized to the biggest value the chart has shown in range.
        var max = _fixedMax;
        if (max <= 0)
        {
            for (var i = 0; i < shown; i++)
            {
                max = Math.Max(max, Math.Max(At(_first, i), _secondName is null ? 0 : At(_second, i)));
            }
            // 15% headroom keeps the peak off the top edge: a peak of 200 gives an axis of 230.
            // All-zero data gets an axis of 1, so there is no division by zero.
            max = max <= 0 ? 1 : max * 1.15;
        }

        using var gridPen = new Pen(GridColor);
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - plot.Height * i / 4;
            g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
        }

        using var textBrush = new SolidBrush(TextColor);
        using var labelFont = new Font(Font.FontFamily, 7.5F);
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - plot.Height * i / 4;
            var label = _format(max * i / 4.0);
            var size = g.MeasureString(label, labelFont);
            g.DrawString(label, labelFont, textBrush, plot.Left - size.Width - 2, y - size.Height / 2);
        }

        // Integer minutes: 300 s shows "5 min"; an hour is named separately.
        var window = VisibleSeconds >= Capacity ? "1 hour" : $"{VisibleSeconds / 60} min";
        g.DrawString("← " + window, labelFont, textBrush, plot.Left, plot.Bottom + 2);
        g.DrawString("now", labelFont, textBrush, plot.Right - 22, plot.Bottom + 2);

        var legend = _count == 0 ? "–" : _firstName + " " + _format(At(_first, 0));
        if (_secondName is not null && _count > 0)
        {
            legend += "   " + _secondName + " " + _format(At(_second, 0));
        }
        using (var boldFont = new Font(Font, System.Drawing.FontStyle.Bold))
        {
            g.DrawString(_title, boldFont, textBrush, 4, 3);
            var titleWidth = g.MeasureString(_title, boldFont).Width;
            g.DrawString(legend, Font, textBrush, 10 + titleWidth, 3);
        }

        // DrawLines needs at least two points.
        if (shown < 2)
        {
            return;
        }

        DrawLine(g, _first, _firstColor, plot, shown, max);
        if (_secondName is not null)
        {
            DrawLine(g, _second, _secondColor, plot, shown, max);
        }
    }

    private void DrawLine(Graphics g, double[] values, Color color, Rectangle plot, int shown, double max)
    {
        var points = new PointF[shown];
        for (var i = 0; i < shown; i++)
        {
            var secondsAgo = shown - 1 - i;
            // The x scale follows VisibleSeconds rather than shown, so a partly filled history
            // sits at the right edge, newest at "now".
            var x = plot.Right - plot.Width * (float)secondsAgo / Math.Max(1, VisibleSeconds - 1);
            // Values over a pinned maximum are clipped to the top of the plot.
            var y = plot.Bottom - (float)(plot.Height * Math.Min(1.0, At(values, secondsAgo) / max));
            points[i] = new PointF(x, y);
        }

        using var pen = new Pen(color, 1.8F);
        g.DrawLines(pen, points);
    }
}
