namespace CyleTix.ModernUI;

/// Ceiling rather than WinForms/GDI's truncating estimate. Text controls must
/// report every pixel a line can consume or their final line is clipped.
internal static class LayoutText
{
    internal static int Height(string text, Font font, int width)
    {
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        var size = graphics.MeasureString(text, font, Math.Max(1, width));
        // The height is rounded up and 4px is added, so 17.2 becomes 22; a narrow width is clamped
        // to 1.
        return (int)Math.Ceiling(size.Height) + 4;
    }
}
