/*
 * Draws a fixed set of line icons with GDI+ by mapping a 24-unit square design grid onto the
 * bounds the caller passes in. Draw saves the graphics state, switches on antialiasing, translates
 * and scales into grid units, and then draws the chosen icon from hard-coded primitives. Most
 * icons are stroked with a round-capped pen, and a few are filled. DrawRoundedRect builds the
 * rounded outlines. Before returning, the transform and smoothing mode are put back so the
 * caller's Graphics keeps its earlier settings.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Stroke icons drawn as vectors (24x24 design grid). No image assets needed.
/// </summary>
internal static class ModernIcons
{
    /// <summary>Draws an icon fitted into the given square bounds, tinted with the given color.</summary>
    public static void Draw(Graphics g, IconKind kind, RectangleF bounds, Color color, float weight = 1.8f)
    {
        // Returns before any state is changed, so there is nothing to restore on this path.
        if (kind == IconKind.None) return;
        // The smoothing mode is remembered separately and set back after the state restore at the
        // end.
        SmoothingMode previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Only Width sets the scale, so scaling is uniform and Height is ignored. For example, a
        // 32x32 bounds gives a scale of 1.333, so grid point (12,12) lands at X+16, Y+16.
        float scale = bounds.Width / 24f;
        // The state is saved before the transform calls so that Restore undoes the translate and
        // the scale together.
        GraphicsState state = g.Save();
        g.TranslateTransform(bounds.X, bounds.Y);
        // The pen is created after scaling, so its width is in grid units: a weight of 1.8 at
        // scale 1.333 draws a stroke about 2.4 pixels wide.
        g.ScaleTransform(scale, scale);
        using Pen pen = new(color, weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush fill = new(color);

        // A kind with no case draws nothing but still goes through the save and restore.
        switch (kind)
        {
            case IconKind.Sim:     // phone shell with a speaker slot
                DrawRoundedRect(g, pen, 6f, 2.5f, 12f, 19f, 2.5f);
                g.DrawLine(pen, 10.5f, 18.5f, 13.5f, 18.5f);
                break;
            case IconKind.Users:
                g.DrawEllipse(pen, 6.3f, 4.8f, 6.4f, 6.4f);
                // Starting at 180 degrees and sweeping 180 clockwise draws the upper half of the
                // ellipse, which forms the shoulders under the head circle.
                g.DrawArc(pen, 4f, 13f, 11f, 12f, 180f, 180f);
                g.DrawLine(pen, 17.5f, 8.5f, 20.5f, 8.5f);
                g.DrawLine(pen, 17.5f, 12.5f, 20.5f, 12.5f);
                break;
            case IconKind.Card:    // card with a chip
                DrawRoundedRect(g, pen, 3f, 6.5f, 18f, 11f, 2f);
                g.DrawEllipse(pen, 9.8f, 9.8f, 4.4f, 4.4f);
                break;
            case IconKind.Clock:
                g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                g.DrawLine(pen, 12f, 7.5f, 12f, 12f);
                g.DrawLine(pen, 12f, 12f, 15.2f, 14f);
                break;
            case IconKind.Archive: // tray
                g.DrawRectangle(pen, 4.5f, 7.5f, 15f, 11f);
                g.DrawLine(pen, 4.5f, 7.5f, 7.5f, 4.5f);
                g.DrawLine(pen, 7.5f, 4.5f, 16.5f, 4.5f);
                g.DrawLine(pen, 16.5f, 4.5f, 19.5f, 7.5f);
                g.DrawLine(pen, 9.5f, 13f, 14.5f, 13f);
                break;
            case IconKind.Gear:
                g.DrawEllipse(pen, 9.2f, 9.2f, 5.6f, 5.6f);
                g.DrawLine(pen, 12f, 4f, 12f, 6.5f);
                g.DrawLine(pen, 12f, 17.5f, 12f, 20f);
                g.DrawLine(pen, 4f, 12f, 6.5f, 12f);
                g.DrawLine(pen, 17.5f, 12f, 20f, 12f);
                g.DrawLine(pen, 6.3f, 6.3f, 8.1f, 8.1f);
                g.DrawLine(pen, 15.9f, 15.9f, 17.7f, 17.7f);
                g.DrawLine(pen, 17.7f, 6.3f, 15.9f, 8.1f);
                g.DrawLine(pen, 8.1f, 15.9f, 6.3f, 17.7f);
                break;
            case IconKind.Bolt:
                using (GraphicsPath bolt = new())
                {
                    // The bolt is filled rather than stroked, so the weight argument has no effect
                    // on it.
                    bolt.AddPolygon(new[] { new PointF(13f, 3f), new PointF(5f, 14f), new PointF(11f, 14f), new PointF(10f, 21f), new PointF(18f, 10f), new PointF(12f, 10f) });
                    g.FillPath(fill, bolt);
                }
                break;
            case IconKind.Refresh: // circular arrow
                // The arc runs clockwise from 40 to 320 degrees and leaves a gap on the right. The
                // two lines after it draw the arrowhead near the top-right end of the arc.
                g.DrawArc(pen, 4f, 4f, 16f, 16f, 40f, 280f);
                g.DrawLine(pen, 20f, 4.5f, 20f, 8f);
                g.DrawLine(pen, 20f, 8f, 16.5f, 8f);
                break;
            case IconKind.ArrowRight:
                g.DrawLine(pen, 4.5f, 12f, 17.5f, 12f);
                g.DrawLine(pen, 12.5f, 6.5f, 18.5f, 12f);
                g.DrawLine(pen, 18.5f, 12f, 12.5f, 17.5f);
                break;
            case IconKind.Check:
                g.DrawLine(pen, 5f, 12.5f, 9.5f, 17f);
                g.DrawLine(pen, 9.5f, 17f, 19f, 7.5f);
                break;
            case IconKind.Alert:   // circle with !
                g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                g.DrawLine(pen, 12f, 7.5f, 12f, 13f);
                // The dot is filled with the brush, so it stays 1.8 units across whatever the pen
                // weight is.
                g.FillEllipse(fill, 11.1f, 15.4f, 1.8f, 1.8f);
                break;
            case IconKind.List:
                g.DrawLine(pen, 4f, 6.5f, 20f, 6.5f);
                g.DrawLine(pen, 4f, 12f, 20f, 12f);
                g.DrawLine(pen, 4f, 17.5f, 20f, 17.5f);
                break;
            case IconKind.Search:
                g.DrawEllipse(pen, 4.5f, 4.5f, 13f, 13f);
                g.DrawLine(pen, 16f, 16f, 20.5f, 20.5f);
                break;
            case IconKind.Plus:
                g.DrawLine(pen, 12f, 5.5f, 12f, 18.5f);
                g.DrawLine(pen, 5.5f, 12f, 18.5f, 12f);
                break;
            case IconKind.Moon:
                using (GraphicsPath moon = new())
                {
                    moon.AddArc(3.5f, 3.5f, 17f, 17f, 60f, 230f);
                    // A negative sweep runs the inner arc backwards, so the path returns toward
                    // its start. CloseFigure then joins the ends into a crescent outline.
                    moon.AddArc(8f, 1.5f, 15f, 15f, 250f, -190f);
                    moon.CloseFigure();
                    g.DrawPath(pen, moon);
                }
                break;
            case IconKind.Sun:
                g.DrawEllipse(pen, 8.4f, 8.4f, 7.2f, 7.2f);
                g.DrawLine(pen, 12f, 2.5f, 12f, 5f);
                g.DrawLine(pen, 12f, 19f, 12f, 21.5f);
                g.DrawLine(pen, 2.5f, 12f, 5f, 12f);
                g.DrawLine(pen, 19f, 12f, 21.5f, 12f);
                g.DrawLine(pen, 5.6f, 5.6f, 7.4f, 7.4f);
                g.DrawLine(pen, 16.6f, 16.6f, 18.4f, 18.4f);
                g.DrawLine(pen, 18.4f, 5.6f, 16.6f, 7.4f);
                g.DrawLine(pen, 7.4f, 16.6f, 5.6f, 18.4f);
                break;
            case IconKind.XMark:   // circle with a cross
                g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                g.DrawLine(pen, 9f, 9f, 15f, 15f);
                g.DrawLine(pen, 15f, 9f, 9f, 15f);
                break;
            case IconKind.CheckCircle:
                g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                g.DrawLine(pen, 8f, 12.5f, 10.8f, 15.2f);
                g.DrawLine(pen, 10.8f, 15.2f, 16.2f, 9.2f);
                break;
            case IconKind.Close:   // plain cross
                g.DrawLine(pen, 6.5f, 6.5f, 17.5f, 17.5f);
                g.DrawLine(pen, 17.5f, 6.5f, 6.5f, 17.5f);
                break;
        }

        g.Restore(state);
        g.SmoothingMode = previous;
    }

    /// <summary>
    /// Each corner is a quarter of a circle with diameter r2, and the radius should be at most half
    /// the width and height. For the card (3, 6.5, 18, 11, radius 2), the corner boxes sit at x 3
    /// and 17 and at y 6.5 and 13.5.
    /// </summary>
    private static void DrawRoundedRect(Graphics g, Pen pen, float x, float y, float width, float height, float radius)
    {
        using GraphicsPath path = new();
        float r2 = radius * 2f;
        // Corners are added clockwise from the top-left, and AddArc joins consecutive arcs with
        // straight edges.
        path.AddArc(x, y, r2, r2, 180f, 90f);
        path.AddArc(x + width - r2, y, r2, r2, 270f, 90f);
        path.AddArc(x + width - r2, y + height - r2, r2, r2, 0f, 90f);
        path.AddArc(x, y + height - r2, r2, r2, 90f, 90f);
        // Closing the figure adds the left edge from the last arc back to the first.
        path.CloseFigure();
        g.DrawPath(pen, path);
    }
}
