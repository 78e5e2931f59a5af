using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

/// <summary>Rounded-rectangle painting and font fitting shared by the custom controls.</summary>
internal static class Draw
{
    /// <summary>
    /// A closed path with four quarter-circle corners. The radius is capped at half the shorter
    /// side, so a radius of Height/2 gives fully round ends; a radius below 1 gives a plain
    /// rectangle.
    /// </summary>
    public static GraphicsPath RoundedRect(Rectangle r, int radius)
    {
        var path = new GraphicsPath();
        int rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        if (rad < 1 || r.Width < 2 || r.Height < 2)
        {
            path.AddRectangle(r);
            return path;
        }
        int d = rad * 2;
        // The right and bottom arcs end one pixel inside the edge so the shape fits the client
        // area when r is the full control rectangle.
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>Fills with antialiasing; the caller's SmoothingMode is restored afterwards.</summary>
    public static void FillRoundedRect(Graphics g, Rectangle r, int radius, Color color)
    {
        var prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedRect(r, radius))
        using (var brush = new SolidBrush(color))
            g.FillPath(brush, path);
        g.SmoothingMode = prev;
    }

    /// <summary>Strokes the same outline FillRoundedRect fills, with a pen of the given width.</summary>
    public static void DrawRoundedBorder(Graphics g, Rectangle r, int radius, Color color, int width = 1)
    {
        var prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedRect(r, radius))
        using (var pen = new Pen(color, width))
            g.DrawPath(pen, path);
        g.SmoothingMode = prev;
    }

    /// <summary>
    /// Returns <paramref name="font"/> itself when the text fits on one line in maxWidth, else a new
    /// font of the same family and style shrunk in 0.25 pt steps until it fits or reaches minSize.
    /// Callers own (and dispose) only a font that differs from the one they passed.
    /// </summary>
    public static Font FitFont(string text, Font font, int maxWidth, float minSize = 8f)
    {
        if (string.IsNullOrEmpty(text) || maxWidth <= 0 || Width(text, font) <= maxWidth) return font;
        float size = font.Size;
        while (size - 0.25f >= minSize)
        {
            size -= 0.25f;
            var candidate = new Font(font.FontFamily, size, font.Style, font.Unit);
            if (Width(text, candidate) <= maxWidth) return candidate;
            candidate.Dispose();
        }
        return size < font.Size ? new Font(font.FontFamily, size, font.Style, font.Unit) : font;
    }

    private static int Width(string text, Font font) =>
        TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
}
