/*
 * Draws a rounded, owner-painted button whose fill and text colours come from Kind and
 * AccentColor. On hover, solid kinds are darkened and light kinds are tinted. It can show an
 * optional icon on the left, sized to 46% of the height. The caption font is shrunk with
 * Draw.FitFont and cached per text and width. SizeToContent, CaptionWidth and OnPaint share the
 * same layout numbers: a 16 px left pad, the icon, an 8 px gap and a right pad. This lets callers
 * size the button and then check CaptionFits before it is painted.
 */
using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

internal class FlatButton : AccessibleActionControl
{
    public ButtonKind Kind { get; set; } = ButtonKind.Primary;
    public Color AccentColor { get; set; } = Theme.Primary;
    public int CornerRadius { get; set; } = 10;
    public string? IconName { get; set; }

    private bool _hover;

    /// <summary>
    /// One-entry cache: _fit is the fitted font for the caption _fitText at width _fitW.
    /// </summary>
    private Font? _fit;
    private string? _fitText;
    private int _fitW;
    private Font FitText(string text, int maxWidth)
    {
        if (_fit != null && _fitText == text && _fitW == maxWidth) return _fit;
        // The identity check keeps the control's own Font from being disposed when the cached font
        // is that same object.
        if (_fit != null && _fit != Font) _fit.Dispose();
        // Never shrinks below 8 pt.
        _fit = Draw.FitFont(text, Font, maxWidth, 8f); _fitText = text; _fitW = maxWidth;
        return _fit;
    }

    /// <summary>Caption + icon + padding 이 들어가도록 버튼 폭을 텍스트에 맞춘다.</summary>
    public void SizeToContent(int minWidth = 0, int maxWidth = int.MaxValue)
    {
        int textW = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        // Example with textW 80 at height 42: without an icon the width is 80 + 32 = 112. With an
        // icon it is 16 + (int)19.32 = 19, then + 8 + 80 + 12, giving 135.
        int want = string.IsNullOrEmpty(IconName)
            ? textW + 32
            : 16 + (int)(Height * 0.46f) + 8 + textW + 12;
        // minWidth is applied first and maxWidth last, so maxWidth wins if the two conflict.
        Width = Math.Min(maxWidth, Math.Max(minWidth, want));
    }

    /// <summary>
    /// Equals the text lane OnPaint uses. For example, width 140 and height 42 with an icon gives
    /// 140 − 16 − 19 − 8 − 10 = 87, the same as Width − contentLeft − 10 with contentLeft 43.
    /// </summary>
    private int CaptionWidth =>
        string.IsNullOrEmpty(IconName)
            ? Width
            : Width - 16 - (int)(Height * 0.46f) - 8 - 10;

    // An empty caption (an icon-only button) needs no height, however narrow its text lane.
    internal int RequiredCaptionHeight =>
        string.IsNullOrEmpty(Text) ? 0 : CaptionWidth > 0
            ? TextRenderer.MeasureText(Text, FitText(Text, CaptionWidth), new Size(CaptionWidth, 0),
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height
            : int.MaxValue / 2;

    /// <summary>
    /// Allows 4 px of vertical slack between the wrapped caption height and the button height.
    /// </summary>
    internal bool CaptionFits => CaptionWidth > 0 && RequiredCaptionHeight <= Height - 4;

    public FlatButton()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Body(9.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Size = new Size(140, 42);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The background is transparent, so the parent's colour is painted first; it fills the
        // corners outside the rounded shape.
        if (Parent != null) g.Clear(Parent.BackColor);

        var rect = new Rectangle(0, 0, Width, Height);

        Color fill, fore, border = Color.Empty;
        switch (Kind)
        {
            case ButtonKind.Primary:
                fill = AccentColor; fore = Color.White; break;
            case ButtonKind.Danger:
                fill = Theme.Red; fore = Color.White; break;
            case ButtonKind.Soft:
                fill = Blend(AccentColor, Color.White, 0.85f); fore = AccentColor; break;
            case ButtonKind.Outline:
            default:
                fill = Theme.Card; fore = AccentColor; border = Theme.CardBorder; break;
        }
        // Primary and Danger move 10% toward black on hover, while Soft and Outline move 8% toward
        // the accent.
        if (_hover) fill = (Kind == ButtonKind.Primary || Kind == ButtonKind.Danger)
            ? Blend(fill, Color.Black, 0.10f)
            : Blend(fill, AccentColor, 0.08f);

        Draw.FillRoundedRect(g, rect, CornerRadius, fill);
        // Only Outline, and the default branch, set a border colour; every other kind leaves it
        // Empty and skips this.
        if (border != Color.Empty) Draw.DrawRoundedBorder(g, rect, CornerRadius, border, 1);

        int contentLeft = 0;
        if (!string.IsNullOrEmpty(IconName))
        {
            float size = Height * 0.46f;
            Icons.Draw(g, IconName!, new RectangleF(16, (Height - size) / 2f, size, size), fore, 2f);
            contentLeft = 16 + (int)size + 8;
        }
        var textRect = string.IsNullOrEmpty(IconName)
            ? rect
            : new Rectangle(contentLeft, 0, Width - contentLeft - 10, Height);

        // The caption is centred horizontally only when there is no icon. With an icon it is
        // left-aligned in the lane after the icon.
        TextRenderer.DrawText(g, Text, FitText(Text, textRect.Width), textRect, fore,
            TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | (string.IsNullOrEmpty(IconName) ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default) | TextFormatFlags.NoPadding);

        base.OnPaint(e);
    }

    /// <summary>
    /// Per-channel linear mix that drops alpha, so the result is opaque. Example: white blended
    /// toward black at 0.10 gives 255 − 25.5 = 229.5, truncated to 229.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
