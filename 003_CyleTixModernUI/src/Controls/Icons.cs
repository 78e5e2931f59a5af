/*
 * Draws a fixed set of named line icons with GDI+ into any rectangle, mapping unit coordinates
 * from 0 to 1 onto the box so the same shapes scale to every size. Draw picks the shape by name,
 * builds one rounded pen and one solid brush in the given color, and places points and rectangles
 * through the local helpers P and R. The shield and fire outlines come from path builders that
 * repeat the same mapping, and the sparkles come from a small polygon filler. Anti-aliasing is
 * switched on for the call and then put back. A rounded-rectangle extension on Graphics serves
 * several icons and falls back to a plain rectangle when the corner would be too small.
 */
using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

/// <summary>Line icons drawn in a unit box scaled to the target rectangle (x = left, y = top).</summary>
internal static class Icons
{
    public static void Draw(Graphics g, string name, RectangleF box, Color color, float stroke = 2f)
    {
        // Keep the caller's smoothing mode so it can be put back at the end, since the Graphics is
        // shared with the caller's other drawing.
        var prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Round caps and joins keep line ends and polyline corners smooth. The stroke width is in
        // drawing units and does not scale with the box.
        using var pen = new Pen(color, stroke) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        using var brush = new SolidBrush(color);
        float x = box.X, y = box.Y, w = box.Width, h = box.Height;
        // P and R map unit coordinates onto the box. For a box at (10,20) of size 40 by 40,
        // P(0.5,0.25) gives (30,30), and R(0.12,0.12,0.32,0.40) gives a 12.8 by 16 rectangle at
        // (14.8,24.8).
        PointF P(float ux, float uy) => new(x + ux * w, y + uy * h);
        RectangleF R(float ux, float uy, float uw, float uh) => new(x + ux * w, y + uy * h, uw * w, uh * h);

        // The name match is exact and case-sensitive, and any unknown name falls to the default
        // circle.
        switch (name)
        {
            case "dashboard":
                // Four tiles in two columns with staggered heights. Each column runs from 0.12 to
                // 0.88 with a 0.12 gap between its two tiles.
                g.DrawRectangleRounded(pen, R(0.12f, 0.12f, 0.32f, 0.40f), 0.12f);
                g.DrawRectangleRounded(pen, R(0.56f, 0.12f, 0.32f, 0.22f), 0.12f);
                g.DrawRectangleRounded(pen, R(0.56f, 0.46f, 0.32f, 0.42f), 0.12f);
                g.DrawRectangleRounded(pen, R(0.12f, 0.64f, 0.32f, 0.24f), 0.12f);
                break;

            case "scan":
                g.DrawEllipse(pen, R(0.14f, 0.14f, 0.50f, 0.50f));
                g.DrawLine(pen, P(0.60f, 0.60f), P(0.86f, 0.86f));
                break;

            case "shield":
                // Each shield case builds its own path and disposes it right after use. The same
                // outline is stroked, stroked with a tick, or filled.
                using (var path = ShieldPath(box)) g.DrawPath(pen, path);
                break;

            case "shield-check":
                using (var path = ShieldPath(box)) g.DrawPath(pen, path);
                g.DrawLines(pen, new[] { P(0.34f, 0.48f), P(0.45f, 0.60f), P(0.68f, 0.34f) });
                break;

            case "shield-solid":
                using (var path = ShieldPath(box)) g.FillPath(brush, path);
                break;

            case "globe":
                g.DrawEllipse(pen, R(0.14f, 0.14f, 0.72f, 0.72f));
                g.DrawLine(pen, P(0.14f, 0.5f), P(0.86f, 0.5f));
                // A narrow ellipse inside the circle forms the meridian.
                g.DrawEllipse(pen, R(0.36f, 0.14f, 0.28f, 0.72f));
                break;

            case "update":
                // With y pointing down, the arc starts at 60° and sweeps 250° to 310°, leaving a
                // 110° gap on the right. The arrowhead polyline sits near the arc's upper end.
                g.DrawArc(pen, R(0.16f, 0.16f, 0.68f, 0.68f), 60f, 250f);
                g.DrawLines(pen, new[] { P(0.78f, 0.18f), P(0.84f, 0.40f), P(0.62f, 0.36f) });
                break;

            case "lock":
                g.DrawRectangleRounded(pen, R(0.24f, 0.44f, 0.52f, 0.42f), 0.06f);
                // The top half of this ellipse forms the shackle. Its ends, at height 0.38, sit
                // just above the body, whose top is at 0.44.
                g.DrawArc(pen, R(0.34f, 0.16f, 0.32f, 0.44f), 180f, 180f);
                g.FillEllipse(brush, R(0.46f, 0.58f, 0.08f, 0.08f));
                break;

            case "brain":
            case "ai":
                // Sparkle sizes are scaled by width only, so in a non-square box they follow the
                // width.
                DrawSparkle(g, brush, P(0.42f, 0.42f), w * 0.30f);
                DrawSparkle(g, brush, P(0.74f, 0.24f), w * 0.14f);
                DrawSparkle(g, brush, P(0.74f, 0.72f), w * 0.16f);
                break;

            case "chat":
                // The bubble rectangle is rounded to integers, and its corner radius is 12% of the
                // width, truncated. The tail polyline hangs from its bottom edge at 0.68.
                using (var path = CyleTix.ModernUI.Controls.Draw.RoundedRect(Rectangle.Round(R(0.12f, 0.16f, 0.76f, 0.52f)), (int)(w * 0.12f)))
                    g.DrawPath(pen, path);
                g.DrawLines(pen, new[] { P(0.30f, 0.68f), P(0.30f, 0.84f), P(0.48f, 0.68f) });
                g.FillEllipse(brush, R(0.30f, 0.38f, 0.07f, 0.07f));
                g.FillEllipse(brush, R(0.46f, 0.38f, 0.07f, 0.07f));
                g.FillEllipse(brush, R(0.62f, 0.38f, 0.07f, 0.07f));
                break;

            case "settings":
                g.DrawEllipse(pen, R(0.36f, 0.36f, 0.28f, 0.28f));
                // Eight spokes, 45° apart, each run from 0.20w to 0.30w out from the centre. They
                // surround a hub of radius 0.14w, with all radii taken from the width.
                for (int i = 0; i < 8; i++)
                {
                    var ang = i * Math.PI / 4;
                    var c = P(0.5f, 0.5f);
                    var innerRadius = w * 0.20f; var outerRadius = w * 0.30f;
                    g.DrawLine(pen,
                        new PointF(c.X + (float)Math.Cos(ang) * innerRadius, c.Y + (float)Math.Sin(ang) * innerRadius),
                        new PointF(c.X + (float)Math.Cos(ang) * outerRadius, c.Y + (float)Math.Sin(ang) * outerRadius));
                }
                break;

            case "bolt":
                // The lightning bolt is only filled, so the stroke width has no effect on it.
                g.FillPolygon(brush, new[] { P(0.54f, 0.12f), P(0.30f, 0.56f), P(0.48f, 0.56f), P(0.42f, 0.88f), P(0.72f, 0.42f), P(0.52f, 0.42f) });
                break;

            case "usb":
                g.DrawLine(pen, P(0.50f, 0.16f), P(0.50f, 0.82f));
                g.FillPolygon(brush, new[] { P(0.42f, 0.20f), P(0.58f, 0.20f), P(0.50f, 0.10f) });
                g.DrawLine(pen, P(0.50f, 0.46f), P(0.32f, 0.58f));
                g.DrawLine(pen, P(0.32f, 0.58f), P(0.32f, 0.70f));
                g.DrawLine(pen, P(0.50f, 0.40f), P(0.68f, 0.52f));
                g.DrawLine(pen, P(0.68f, 0.52f), P(0.68f, 0.64f));
                g.FillRectangle(brush, R(0.28f, 0.66f, 0.08f, 0.08f));
                g.FillEllipse(brush, R(0.64f, 0.60f, 0.08f, 0.08f));
                g.FillEllipse(brush, R(0.46f, 0.80f, 0.08f, 0.08f));
                break;

            case "fire":
                // FirePath returns a new path, which is filled straight away.
                g.FillPath(brush, FirePath(box));
                break;

            case "mail":
                g.DrawRectangleRounded(pen, R(0.14f, 0.24f, 0.72f, 0.52f), 0.05f);
                g.DrawLines(pen, new[] { P(0.14f, 0.28f), P(0.5f, 0.56f), P(0.86f, 0.28f) });
                break;

            case "warning":
                g.DrawPolygon(pen, new[] { P(0.5f, 0.14f), P(0.88f, 0.82f), P(0.12f, 0.82f) });
                g.DrawLine(pen, P(0.5f, 0.40f), P(0.5f, 0.62f));
                g.FillEllipse(brush, R(0.47f, 0.68f, 0.06f, 0.06f));
                break;

            case "check":
                g.DrawLines(pen, new[] { P(0.20f, 0.52f), P(0.42f, 0.74f), P(0.80f, 0.28f) });
                break;

            case "cloud":
                // The left arc runs from the bottom through the left to the top, and the right arc
                // runs from the top through the right to the bottom. The middle arc makes the
                // upper lobe, and the line closes the base.
                g.DrawArc(pen, R(0.16f, 0.40f, 0.36f, 0.36f), 90f, 180f);
                g.DrawArc(pen, R(0.30f, 0.24f, 0.40f, 0.40f), 150f, 240f);
                g.DrawLine(pen, P(0.34f, 0.66f), P(0.70f, 0.66f));
                g.DrawArc(pen, R(0.52f, 0.40f, 0.32f, 0.32f), 270f, 180f);
                break;

            case "file":
                // Repeating the first point closes the page outline. The second polyline draws the
                // folded corner.
                g.DrawLines(pen, new[] { P(0.28f, 0.12f), P(0.60f, 0.12f), P(0.74f, 0.28f), P(0.74f, 0.88f), P(0.28f, 0.88f), P(0.28f, 0.12f) });
                g.DrawLines(pen, new[] { P(0.60f, 0.12f), P(0.60f, 0.28f), P(0.74f, 0.28f) });
                break;

            case "send":
                // The concave vertex at (0.30,0.50) cuts the notch at the back of the arrow.
                g.FillPolygon(brush, new[] { P(0.14f, 0.16f), P(0.88f, 0.50f), P(0.14f, 0.84f), P(0.30f, 0.50f) });
                break;

            case "trash":
                g.DrawLine(pen, P(0.20f, 0.26f), P(0.80f, 0.26f));
                g.DrawRectangleRounded(pen, R(0.26f, 0.26f, 0.48f, 0.60f), 0.04f);
                g.DrawLine(pen, P(0.40f, 0.16f), P(0.60f, 0.16f));
                g.DrawLine(pen, P(0.42f, 0.40f), P(0.42f, 0.72f));
                g.DrawLine(pen, P(0.58f, 0.40f), P(0.58f, 0.72f));
                break;

            default:
                g.DrawEllipse(pen, R(0.20f, 0.20f, 0.60f, 0.60f));
                break;
        }

        // Put back the mode saved at the start.
        g.SmoothingMode = prev;
    }

    /// <summary>
    /// The shield has straight shoulders from the top point down the right side and two Bézier
    /// curves meeting at the bottom point (0.5,0.92). It then rises up the left side, and
    /// CloseFigure adds the edge back to the top. The caller owns the returned path.
    /// </summary>
    private static GraphicsPath ShieldPath(RectangleF box)
    {
        float x = box.X, y = box.Y, w = box.Width, h = box.Height;
        PointF P(float ux, float uy) => new(x + ux * w, y + uy * h);
        var path = new GraphicsPath();
        path.AddLines(new[] { P(0.5f, 0.10f), P(0.84f, 0.22f), P(0.84f, 0.52f) });
        path.AddBezier(P(0.84f, 0.52f), P(0.84f, 0.74f), P(0.66f, 0.86f), P(0.5f, 0.92f));
        path.AddBezier(P(0.5f, 0.92f), P(0.34f, 0.86f), P(0.16f, 0.74f), P(0.16f, 0.52f));
        path.AddLine(P(0.16f, 0.52f), P(0.16f, 0.22f));
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Six cubic Béziers, each starting where the previous one ended, form a flame with an inner
    /// tongue. The caller owns the returned path.
    /// </summary>
    private static GraphicsPath FirePath(RectangleF box)
    {
        float x = box.X, y = box.Y, w = box.Width, h = box.Height;
        PointF P(float ux, float uy) => new(x + ux * w, y + uy * h);
        var path = new GraphicsPath();
        path.AddBezier(P(0.50f, 0.10f), P(0.30f, 0.34f), P(0.68f, 0.40f), P(0.52f, 0.54f));
        // Control points equal to the end point pull the curve into a sharp corner at (0.40,0.46).
        // The same happens at (0.56,0.66) below.
        path.AddBezier(P(0.52f, 0.54f), P(0.46f, 0.40f), P(0.40f, 0.46f), P(0.40f, 0.46f));
        path.AddBezier(P(0.40f, 0.46f), P(0.22f, 0.60f), P(0.26f, 0.90f), P(0.50f, 0.90f));
        path.AddBezier(P(0.50f, 0.90f), P(0.76f, 0.90f), P(0.80f, 0.58f), P(0.62f, 0.46f));
        path.AddBezier(P(0.62f, 0.46f), P(0.66f, 0.64f), P(0.56f, 0.66f), P(0.56f, 0.66f));
        path.AddBezier(P(0.56f, 0.66f), P(0.70f, 0.46f), P(0.58f, 0.24f), P(0.50f, 0.10f));
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Fills a four-point star whose tips lie r from the centre and whose inner vertices lie 0.28r
    /// along each axis on the diagonals. The size is the tip-to-tip span, so size 12 gives r 6 and
    /// inner offsets of 1.68.
    /// </summary>
    private static void DrawSparkle(Graphics g, Brush b, PointF c, float size)
    {
        float r = size / 2f;
        var path = new GraphicsPath();
        path.AddPolygon(new[]
        {
            new PointF(c.X, c.Y - r), new PointF(c.X + r * 0.28f, c.Y - r * 0.28f),
            new PointF(c.X + r, c.Y), new PointF(c.X + r * 0.28f, c.Y + r * 0.28f),
            new PointF(c.X, c.Y + r), new PointF(c.X - r * 0.28f, c.Y + r * 0.28f),
            new PointF(c.X - r, c.Y), new PointF(c.X - r * 0.28f, c.Y - r * 0.28f),
        });
        g.FillPath(b, path);
    }
}

internal static class GraphicsExtensions
{
    /// <summary>
    /// The radius is the shorter side times the factor, truncated to an int. For example, 40 by 20
    /// at 0.12 gives 2, while 6 by 6 gives 0.72, which truncates to 0 and draws a plain rectangle.
    /// </summary>
    public static void DrawRectangleRounded(this Graphics g, Pen pen, RectangleF r, float radiusFactor = 0.12f)
    {
        int rad = (int)(Math.Min(r.Width, r.Height) * radiusFactor);
        if (rad < 1) { g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); return; }
        // The float rectangle is rounded to integers before the path is built.
        using var path = Draw.RoundedRect(Rectangle.Round(r), rad);
        g.DrawPath(pen, path);
    }
}
