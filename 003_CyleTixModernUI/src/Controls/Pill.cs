/*
 * Paints a capsule-shaped badge with fully round ends, optionally led by a dot or a check mark in
 * DotColor. Text is centred when CenterText is set or the pill is 52 px wide or less, unless
 * ShowDot is on. Otherwise it is left-aligned after the marker. The caption font is shrunk to fit
 * the chosen width and cached.
 */
namespace CyleTix.ModernUI.Controls;

internal class Pill : Control
{
    private Font? _fit;
    private string? _fitText;
    private int _fitW;
    public bool CenterText { get; set; }
    public bool ShowDot { get; set; }
    public bool ShowCheck { get; set; }
    /// <summary>
    /// One-entry cache keyed on text and width. It never disposes the control's own Font, and the
    /// floor is 8 pt.
    /// </summary>
    private Font FitText(string text, int maxWidth)
    {
        if (_fit != null && _fitText == text && _fitW == maxWidth) return _fit;
        if (_fit != null && _fit != Font) _fit.Dispose();
        _fit = Draw.FitFont(text, Font, maxWidth, 8f); _fitText = text; _fitW = maxWidth;
        return _fit;
    }
    public Color PillColor { get; set; } = Theme.Purple;
    public Color PillText { get; set; } = Color.White;
    public Color DotColor { get; set; } = Theme.Green;

    public Pill()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Small(8.5f, FontStyle.Bold);
        Height = 26;
        AutoSize = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        var rect = new Rectangle(0, 0, Width, Height);
        // The radius is half the height, so at the default height of 26 it is 13 and the ends are
        // full semicircles.
        Draw.FillRoundedRect(g, rect, Height / 2, PillColor);

        int textLeft = 12;
        if (ShowDot || ShowCheck)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var dot = new SolidBrush(DotColor);
            int d = 8;
            // When both are set, the check is drawn and the dot is skipped.
            if (ShowCheck) Icons.Draw(g, "check", new RectangleF(10, (Height - 12) / 2f, 12, 12), DotColor, 2f);
            else g.FillEllipse(dot, 12, (Height - d) / 2, d, d);
            // Moves the text past the 10 to 22 px marker area.
            textLeft = 26;
        }

        // ShowDot always forces the left-aligned layout. ShowCheck does not, and the centred
        // branch ignores textLeft.
        if (!ShowDot && (CenterText || Width <= 52))
        {
            // Math.Max keeps the text box at least 8 px wide even for pills 12 px wide or less.
            var tc = new Rectangle(2, 0, Math.Max(8, Width - 4), Height);
            TextRenderer.DrawText(g, Text, FitText(Text, tc.Width), tc, PillText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }
        // Example: width 100 with a marker gives a text box from 26 that is 100 − 26 − 8 = 66 px
        // wide.
        var textRect = new Rectangle(textLeft, 0, Math.Max(8, Width - textLeft - 8), Height);
        TextRenderer.DrawText(g, Text, FitText(Text, textRect.Width), textRect, PillText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPadding);
    }
}
