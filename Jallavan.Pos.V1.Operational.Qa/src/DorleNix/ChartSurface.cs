/*
 * Base for charts drawn in OnRender that pair each drawn shape with a text and show the text under
 * the pointer in one shared tooltip. A subclass calls ResetHoverRegions as each render starts,
 * then AddHoverRegion for each shape. Mouse moves look up the region under the pointer and open,
 * swap or close the tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorleNix;

public abstract class ChartSurface : FrameworkElement
{
    private readonly List<(Geometry Shape, string Description)> hoverRegions = new();
    private readonly ToolTip hoverTip = new()
    {
        Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
        StaysOpen = true,
        Padding = new(12, 9, 12, 9),
        FontSize = 13
    };

    protected ChartSurface() => Unloaded += (_, _) => hoverTip.IsOpen = false;

    protected void ResetHoverRegions()
    {
        hoverRegions.Clear();
        hoverTip.IsOpen = false;
    }

    protected void AddHoverRegion(Geometry shape, string description) => hoverRegions.Add((shape, description));

    /// <summary>
    /// Regions are searched from the end, so where shapes overlap the one added last wins. With no
    /// match, the default tuple gives a null description.
    /// </summary>
    internal string? HoverDescriptionAt(Point point) => hoverRegions.LastOrDefault(item => item.Shape.FillContains(point)).Description;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        string? description = HoverDescriptionAt(e.GetPosition(this));
        if (description is null)
        {
            hoverTip.IsOpen = false;
            return;
        }
        // An unchanged text is left open. A new text is closed and reopened below, so the mouse
        // placement takes the current pointer position.
        if (hoverTip.IsOpen && Equals(hoverTip.Content, description)) return;
        hoverTip.IsOpen = false;
        hoverTip.PlacementTarget = this;
        hoverTip.Background = PosDesign.Brush("#202C39");
        hoverTip.Foreground = PosDesign.Brush("#EEF3FA");
        hoverTip.BorderBrush = PosDesign.Brush("#354355");
        hoverTip.Content = description;
        hoverTip.IsOpen = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        hoverTip.IsOpen = false;
        base.OnMouseLeave(e);
    }

    protected void Label(DrawingContext dc, string text, double x, double y, Brush? color = null, double size = 11)
        => dc.DrawText(new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI"), size, color ?? PosDesign.Brush("#ADBBCD"), VisualTreeHelper.GetDpi(this).PixelsPerDip), new(x, y));
}
