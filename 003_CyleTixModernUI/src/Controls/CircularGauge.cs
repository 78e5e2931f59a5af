/*
 * Paints a progress ring sized to the shorter side and centred in the control. A track circle is
 * drawn first, then an arc for Fraction of a full turn, then centre text with an optional percent
 * sign and an optional caption below. The properties are plain auto-properties that do not
 * invalidate, so a change shows only at the next paint; resizing repaints through ResizeRedraw.
 * The fonts are created for each paint and disposed afterwards.
 */
using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

/// <summary>A progress ring: a grey track, an arc for Value/Max from 12 o'clock clockwise, a centre readout and a caption.</summary>
internal class CircularGauge : Control
{
    public float Value { get; set; }
    public float Max { get; set; } = 100f;
    public string CenterText { get; set; } = "";
    /// <summary>Draws a smaller "%" right after the centre text.</summary>
    public bool ShowPercentSign { get; set; }
    public string CaptionText { get; set; } = "";
    public Color RingColor { get; set; } = Theme.Primary;
    public Color CenterColor { get; set; } = Theme.TextDark;
    public float CenterFontSize { get; set; } = 22f;

    public CircularGauge()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Size = new Size(120, 120);
    }

    /// <summary>Value as a fraction of Max, held within 0..1; a Max of 0 or less gives 0.</summary>
    internal float Fraction => Max <= 0 ? 0f : Math.Max(0f, Math.Min(1f, Value / Max));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int side = Math.Min(Width, Height);
        // The stroke is 9% of the side with a 4-pixel floor: 120 gives 10.8, and 40 gives 4 rather
        // than 3.6.
        float stroke = Math.Max(4f, side * 0.09f);
        // The ellipse is inset by half the stroke because the pen is centred on the path; at
        // 120x120 it is 109.2 across from (5.4,5.4).
        var ring = new RectangleF((Width - side) / 2f + stroke / 2f, (Height - side) / 2f + stroke / 2f, side - stroke, side - stroke);
        using (var track = new Pen(Theme.CardBorder, stroke))
            g.DrawEllipse(track, ring);
        float sweep = 360f * Fraction;
        if (sweep > 0)
        {
            using var arc = new Pen(RingColor, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // An angle of -90 degrees starts at 12 o'clock, and positive sweeps run clockwise;
            // Value 25 of Max 100 sweeps 90 degrees to 3 o'clock.
            g.DrawArc(arc, ring, -90f, sweep);
        }

        using var centerFont = Theme.Display(CenterFontSize, FontStyle.Bold);
        // The percent font is 45% of the centre size, at least 7 pt: the default 22 gives 9.9.
        using var percentFont = Theme.Body(Math.Max(7f, CenterFontSize * 0.45f), FontStyle.Bold);
        using var captionFont = Theme.Small(8f);
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        var textSize = TextRenderer.MeasureText(CenterText, centerFont, Size.Empty, flags);
        var pctSize = ShowPercentSign ? TextRenderer.MeasureText("%", percentFont, Size.Empty, flags) : Size.Empty;
        bool caption = !string.IsNullOrEmpty(CaptionText);
        int captionH = caption ? captionFont.Height : 0;
        // The centre text and its percent sign are centred together; the caption sits under them.
        int x = (Width - textSize.Width - pctSize.Width) / 2;
        int y = (Height - textSize.Height - captionH) / 2;
        TextRenderer.DrawText(g, CenterText, centerFont, new Point(x, y), CenterColor, flags);
        // The sign sits one pixel right of the number, with its bottom 2 pixels above the number's
        // bottom.
        if (ShowPercentSign)
            TextRenderer.DrawText(g, "%", percentFont, new Point(x + textSize.Width + 1, y + textSize.Height - pctSize.Height - 2), CenterColor, flags);
        if (caption)
        {
            // The caption width is the side less two strokes and 8 pixels: 120 - 21.6 - 8 = 90.4,
            // truncated to 90. FitFont shrinks the caption toward 6.5 pt before the ellipsis cuts
            // it.
            int inner = (int)(side - stroke * 2 - 8);
            var rect = new Rectangle((Width - inner) / 2, y + textSize.Height, inner, captionH);
            TextRenderer.DrawText(g, CaptionText, Draw.FitFont(CaptionText, captionFont, inner, 6.5f), rect, Theme.TextMuted,
                flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
