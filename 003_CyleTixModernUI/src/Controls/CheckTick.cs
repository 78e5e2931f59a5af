/*
 * A 24-pixel check box that flips its own Checked state on each click. When checked it paints an
 * accent-filled rounded square with a white tick; when unchecked, a card-coloured square with a
 * 2-pixel border. Each paint first clears to the parent's colour, so the transparent back colour
 * blends in.
 */
using System.Drawing.Drawing2D;

namespace CyleTix.ModernUI.Controls;

/// <summary>A rounded check box drawn in the accent colour; a click toggles it.</summary>
internal class CheckTick : Control
{
    private bool _checked;
    public event EventHandler? CheckedChanged;
    /// <summary>Raises CheckedChanged only when the value actually changes.</summary>
    public bool Checked
    {
        get => _checked;
        // The equality guard means setting the current value neither repaints nor raises
        // CheckedChanged.
        set { if (_checked == value) return; _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }
    public Color Accent { get; set; } = Theme.Primary;

    public CheckTick()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(24, 24);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>
    /// Checked flips, and CheckedChanged fires, before base.OnClick runs the Click handlers.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        // The one-pixel inset keeps the antialiased edge and the 2-pixel border inside the
        // control.
        var rect = new Rectangle(1, 1, Width - 2, Height - 2);
        if (_checked)
        {
            Draw.FillRoundedRect(g, rect, 6, Accent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(Color.White, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Tick points are fractions of the inset square: at 24x24 the square is 22 wide from
            // (1,1), giving (6.5,12.44), (10.46,16.4), (17.72,8.04).
            g.DrawLines(pen, new[]
            {
                new PointF(rect.X + rect.Width * 0.25f, rect.Y + rect.Height * 0.52f),
                new PointF(rect.X + rect.Width * 0.43f, rect.Y + rect.Height * 0.70f),
                new PointF(rect.X + rect.Width * 0.76f, rect.Y + rect.Height * 0.32f),
            });
        }
        else
        {
            Draw.FillRoundedRect(g, rect, 6, Theme.Card);
            Draw.DrawRoundedBorder(g, rect, 6, Theme.ToggleOff, 2);
        }
    }
}
