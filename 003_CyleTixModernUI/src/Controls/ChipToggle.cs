/*
 * A pill-shaped toggle with centred, single-line text. A click flips Selected and repaints.
 * Selected draws an accent pill with white text; unselected draws a card-coloured pill with a
 * 1-pixel border and muted text.
 */
namespace CyleTix.ModernUI.Controls;

/// <summary>A small round-ended chip that a click selects or clears (e.g. a weekday).</summary>
internal class ChipToggle : Control
{
    private bool _selected;
    /// <summary>
    /// Setting Selected raises no event and repaints even when the value is unchanged.
    /// </summary>
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    public Color Accent { get; set; } = Theme.Primary;

    public ChipToggle()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Small(8.5f, FontStyle.Bold);
        Size = new Size(46, 30);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>The selection flips before Click handlers run, so they read the new state.</summary>
    protected override void OnClick(EventArgs e) { Selected = !Selected; base.OnClick(e); }

    /// <summary>
    /// Text is drawn in OnPaint, so a change of text needs a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        var rect = new Rectangle(0, 0, Width, Height);
        // A radius of Height/2 gives fully round ends; at the default 46x30 each end is a 15-pixel
        // semicircle.
        if (_selected) Draw.FillRoundedRect(g, rect, Height / 2, Accent);
        else
        {
            Draw.FillRoundedRect(g, rect, Height / 2, Theme.Card);
            Draw.DrawRoundedBorder(g, rect, Height / 2, Theme.CardBorder, 1);
        }
        TextRenderer.DrawText(g, Text, Font, rect, _selected ? Color.White : Theme.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
    }
}
