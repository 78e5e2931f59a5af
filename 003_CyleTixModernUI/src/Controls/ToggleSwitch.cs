/*
 * A two-state switch drawn as a rounded track with a white circular knob; each click flips
 * Checked, which repaints and raises CheckedChanged.
 */
using System.Drawing.Drawing2D;
using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI.Controls;

internal class ToggleSwitch : Control
{
    private bool _checked;
    public event EventHandler? CheckedChanged;
    /// <summary>
    /// The event fires on every assignment, including setting the same value from code.
    /// </summary>
    public bool Checked { get => _checked; set { _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    public Color OnColor { get; set; } = Theme.Green;
    public Color OffColor { get; set; } = Theme.ToggleOff;
    public ToggleSwitch()
    {
        DoubleBuffered = true; SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent; Size = new Size(52, 28); Cursor = Cursors.Hand;
    }
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var b = new SolidBrush(_checked ? OnColor : OffColor))
        using (var path = Draw.RoundedRect(r, Height / 2))
            g.FillPath(b, path);
        // The knob is inset 4 px on every side; at the default 52×28 its diameter is 20 and it
        // sits at x=28 when on, x=4 when off.
        int d = Height - 8;
        int x = _checked ? Width - d - 4 : 4;
        using var knob = new SolidBrush(Color.White);
        g.FillEllipse(knob, x, 4, d, d);
    }
}
