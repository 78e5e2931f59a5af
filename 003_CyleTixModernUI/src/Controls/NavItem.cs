/*
 * Paints a sidebar navigation row docked to the top, with a 20 px icon and a label fitted to the
 * remaining width. Setting Active repaints the row with a rounded highlight and a thin left accent
 * bar. Mouse enter and leave toggle a translucent hover highlight, which only shows while the row
 * is not active.
 */
using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

/// <summary>A sidebar navigation row: icon + label, with an active state (accent fill + left rail).</summary>
internal class NavItem : AccessibleActionControl
{
    private bool _active;
    private bool _hover;

    /// <summary>
    /// The setter invalidates, so changing Active repaints the row at once.
    /// </summary>
    public bool Active { get => _active; set { _active = value; Invalidate(); } }
    public string IconName { get; set; } = "dashboard";

    private Font? _fit;
    private string? _fitText;
    private int _fitW;
    /// <summary>
    /// Same one-entry font cache as the other controls, with an 8.5 pt floor.
    /// </summary>
    private Font FitText(string text, int maxWidth)
    {
        if (_fit != null && _fitText == text && _fitW == maxWidth) return _fit;
        if (_fit != null && _fit != Font) _fit.Dispose();
        _fit = Draw.FitFont(text, Font, maxWidth, 8.5f); _fitText = text; _fitW = maxWidth;
        return _fit;
    }

    public NavItem()
    {
        DoubleBuffered = true;
        Height = 46;
        Dock = DockStyle.Top;
        Font = Theme.Body(10f);
        ForeColor = Theme.TextOnDark;
        Cursor = Cursors.Hand;
        BackColor = Theme.SidebarNavy;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Always cleared to the sidebar colour, whatever BackColor is set to.
        g.Clear(Theme.SidebarNavy);

        // The highlight is inset 10 px on the left, 8 px on the right and 3 px top and bottom.
        var rect = new Rectangle(10, 3, Width - 18, Height - 6);
        if (_active)
        {
            Draw.FillRoundedRect(g, rect, 10, Theme.NavActive);
            // accent rail on left
            Draw.FillRoundedRect(g, new Rectangle(10, 6, 3, Height - 12), 2, Theme.NavActiveBar);
        }
        else if (_hover)
        {
            // White at alpha 40 over the navy background gives a faint lighter band.
            Draw.FillRoundedRect(g, rect, 10, Color.FromArgb(40, 255, 255, 255));
        }

        var ink = _active ? Color.White : Theme.FromHex("#C7D6EA");
        float isz = 20;
        Icons.Draw(g, IconName, new RectangleF(26, (Height - isz) / 2f, isz, isz), ink, 2f);

        // The label starts at 58: the icon at 26 plus its 20 px width plus a 12 px gap. It leaves
        // an 8 px right margin.
        var textRect = new Rectangle(58, 0, Width - 66, Height);
        TextRenderer.DrawText(g, Text, FitText(Text, textRect.Width), textRect, ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPadding);
    }
}
