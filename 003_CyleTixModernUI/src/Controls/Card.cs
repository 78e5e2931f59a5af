namespace CyleTix.ModernUI.Controls;

/// <summary>A rounded white surface (optionally tinted, optionally bordered) that hosts other controls.</summary>
internal class Card : Panel
{
    private Color _fill = Theme.Card;
    private bool _showBorder = true;
    private int _cornerRadius = Theme.CardRadius;

    /// <summary>
    /// Also becomes BackColor, so children that clear to their parent's colour (FlatButton, Pill,
    /// ToggleSwitch) and transparent labels blend with the card.
    /// </summary>
    public Color FillColor { get => _fill; set { _fill = value; BackColor = value; Invalidate(); } }
    public bool ShowBorder { get => _showBorder; set { _showBorder = value; Invalidate(); } }
    public int CornerRadius { get => _cornerRadius; set { _cornerRadius = value; Invalidate(); } }

    public Card()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = _fill;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The corners outside the rounded shape take the parent's colour.
        g.Clear(Parent?.BackColor ?? Theme.AppBackground);
        var rect = new Rectangle(0, 0, Width, Height);
        Draw.FillRoundedRect(g, rect, CornerRadius, FillColor);
        if (ShowBorder) Draw.DrawRoundedBorder(g, rect, CornerRadius, Theme.CardBorder, 1);
    }
}
