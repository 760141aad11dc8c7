using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CyriLin.Views;

/// <summary>
/// An arc whose length follows the measured latency: a full circle at 0 ms, nothing from
/// MaximumMs on.
/// </summary>
public sealed class PingArcControl : Control
{
    private const double MaximumMs = 500;

    public static readonly StyledProperty<int?> LatencyMsProperty =
        AvaloniaProperty.Register<PingArcControl, int?>(nameof(LatencyMs));

    static PingArcControl() => AffectsRender<PingArcControl>(LatencyMsProperty);

    public int? LatencyMs
    {
        get => GetValue(LatencyMsProperty);
        set => SetValue(LatencyMsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (LatencyMs is not { } ms) return;
        // For example, 125 ms gives 1 − 125/500 = 0.75, a three-quarter arc. The floor keeps a
        // small arc visible at 490 ms or more. The ceiling keeps the end point from landing on the
        // start, where an arc would draw nothing.
        var share = Math.Clamp(1 - ms / MaximumMs, 0.02, 0.999);
        // The 3-unit inset leaves room for the 4-wide round-capped pen.
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 3;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var end = share * 2 * Math.PI;
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(new Point(center.X, center.Y - radius), false);
            figure.ArcTo(
                new Point(center.X + radius * Math.Sin(end), center.Y - radius * Math.Cos(end)),
                new Size(radius, radius), 0, share > 0.5, SweepDirection.Clockwise);
        }
        // Below 100 ms draws green, 100 to 249 ms amber, and from 250 ms red.
        var color = ms < 100 ? Color.Parse("#7FB88A") : ms < 250 ? Color.Parse("#D3A24A") : Color.Parse("#E0524A");
        context.DrawGeometry(null, new Pen(new SolidColorBrush(color), 4, lineCap: PenLineCap.Round), geometry);
    }
}
