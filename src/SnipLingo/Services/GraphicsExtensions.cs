/*
 * Fills a rectangle whose corners are quarter-circle arcs of the given radius, by joining four
 * corner arcs clockwise from the top-left into one closed path.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SnipLingo.Services;

internal static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        using var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        // The arcs are joined by straight edges as they are added; closing the figure adds the
        // last one, the left edge.
        path.CloseFigure();
        graphics.FillPath(brush, path);
    }
}
