/*
 * Draws a ring chart from a fixed list of six category shares. CategoryChartProjection.Current
 * supplies each name, percentage and color. CategoryDonut.OnRender walks that list in order and
 * turns each percentage into an arc. Slice builds each ring segment as a frozen geometry. The
 * shares add up to 100.0, so the segments close the full circle.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Jallavan.Pos.Desktop;

public sealed record CategoryDonutSegment(string Name, double Percentage, Color Color)
{
    public Brush Brush => new SolidColorBrush(Color);
    /// <summary>
    /// One decimal with invariant culture, so 28.6 becomes "28.6%" whatever the UI culture is.
    /// </summary>
    public string PercentageLabel => Percentage.ToString("0.0", CultureInfo.InvariantCulture) + "%";
}

public static class CategoryChartProjection
{
    public static IReadOnlyList<CategoryDonutSegment> Current { get; } =
    [
        new("ILLATSZER", 28.6, Color.FromRgb(45,126,222)),
        new("ÜDÍTŐ", 17.4, Color.FromRgb(28,183,181)),
        new("ÉLELMISZER", 16.1, Color.FromRgb(61,179,107)),
        new("VEGYES", 14.2, Color.FromRgb(244,177,48)),
        new("ALKOHOL", 12.5, Color.FromRgb(132,91,207)),
        new("ÉDESSÉG", 11.2, Color.FromRgb(236,101,137))
    ];
}

public sealed class CategoryDonut : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The outer radius is 46% of the smaller side, and the inner radius is 58% of that. For
        // example, a 200x300 element gives ro=92 and ri=53.36. The angle -90 is the top, because
        // WPF's y axis points down.
        double d = Math.Min(ActualWidth, ActualHeight), ro = d * 0.46, ri = ro * 0.58, start = -90;
        Point c = new(ActualWidth / 2, ActualHeight / 2);
        foreach (var s in CategoryChartProjection.Current)
        {
            // Each percent is 3.6 degrees, so 28.6 sweeps 102.96 degrees. Adding sweep to start
            // puts the segments end to end, clockwise.
            double sweep = s.Percentage * 3.6;
            dc.DrawGeometry(new SolidColorBrush(s.Color), new Pen(Brushes.White, 1.5), Slice(c, ro, ri, start, sweep));
            start += sweep;
        }
        FormattedText f = new("DRS nélkül", CultureInfo.GetCultureInfo("hu-HU"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.DimGray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(f, new Point(c.X - f.Width / 2, c.Y - f.Height / 2));
    }

    private static Geometry Slice(Point c, double ro, double ri, double start, double sweep)
    {
        static Point P(Point center, double radius, double angle)
        { double r = angle * Math.PI / 180; return new(center.X + radius * Math.Cos(r), center.Y + radius * Math.Sin(r)); }
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var o = P(c, ro, start); var O = P(c, ro, start + sweep); var i = P(c, ri, start); var I = P(c, ri, start + sweep);
            // The large-arc flag is set when the sweep is over 180 degrees, so the arc takes the
            // long way round. The outer arc runs clockwise, and the inner arc runs back
            // counterclockwise to close the band.
            ctx.BeginFigure(o, true, true); ctx.ArcTo(O, new Size(ro, ro), 0, sweep > 180, SweepDirection.Clockwise, true, false); ctx.LineTo(I, true, false); ctx.ArcTo(i, new Size(ri, ri), 0, sweep > 180, SweepDirection.Counterclockwise, true, false);
        }
        g.Freeze(); return g;
    }
}
