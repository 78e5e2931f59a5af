/*
 * Implements a tab strip that wraps onto several rows. SetTabs stores the labels, and LayoutTabs
 * measures each one into a pill rectangle, placing them left to right and wrapping to a new row
 * when a pill would pass the right edge, then sets the control's Height to the rows' total. A
 * mouse press hit-tests those rectangles to set SelectedIndex, which repaints and raises
 * SelectedIndexChanged. OnPaint fills only the selected pill with Accent and relayouts first if
 * the rectangle count no longer matches the labels.
 */
using CyleTix.ModernUI;
using CyleTix.ModernUI.Controls;

namespace CyleTix.ModernUI.Controls;

internal class TabStrip : Control
{
    private int _selected;
    private string[] _tabs = Array.Empty<string>();
    private Rectangle[] _rects = Array.Empty<Rectangle>();
    public Color Accent { get; set; } = Theme.Primary;
    internal string LayoutDetails => $"size={Size}; " + string.Join("; ", _rects.Select((r, i) => $"{_tabs[i]}={r}"));
    internal void RefreshTabLayout() => LayoutTabs();
    /// <summary>
    /// True when every pill lies inside the control and its wrapped label, measured 12 pixels
    /// narrower, is at most 8 pixels shorter than the pill.
    /// </summary>
    internal bool LabelsFit => _rects.Select((r, i) => r.Right <= Width && r.Bottom <= Height && TextRenderer.MeasureText(_tabs[i], Font, new Size(Math.Max(1, r.Width - 12), 0), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height <= r.Height - 8).All(fit => fit);
    public event EventHandler? SelectedIndexChanged;
    public int SelectedIndex
    {
        // The event is raised on every assignment, even when the value is unchanged.
        get => _selected; set { _selected = value; Invalidate(); SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
    }
    public TabStrip()
    {
        DoubleBuffered = true; SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent; Font = Theme.Body(10, FontStyle.Bold); Height = 40; Cursor = Cursors.Hand;
    }
    public void SetTabs(params string[] tabs) { _tabs = tabs; LayoutTabs(); Invalidate(); }
    private void LayoutTabs()
    {
        _rects = new Rectangle[_tabs.Length];
        int x = 0, y = 2, rowH = 34;
        foreach (var (t, i) in _tabs.Select((t, i) => (t, i)))
        {
            // Pill width is the text width plus 30, capped at the control width, so a long label
            // wraps inside its pill instead of overflowing.
            int w = Math.Min(Math.Max(1, Width), TextRenderer.MeasureText(t, Font).Width + 30);
            int textH = TextRenderer.MeasureText(t, Font, new Size(Math.Max(1, w - 12), 0), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height;
            // Pills are at least 34 high; taller wrapped text adds 10 pixels of padding.
            int h = Math.Max(34, textH + 10);
            // The x > 0 test keeps the first pill of a row there even when it is too wide. With
            // Width 200 and pills 120 and 100 wide, the second starts at 126, 226 > 200, so it
            // moves to y = 2 + 34 + 4 = 40.
            if (x > 0 && x + w > Width) { x = 0; y += rowH + 4; rowH = 34; }
            _rects[i] = new Rectangle(x, y, w, h);
            rowH = Math.Max(rowH, h);
            x += w + 6;
        }
        int bodyTop = y + rowH + 4;
        // Setting Height re-enters LayoutTabs through OnSizeChanged; the guard ends that loop
        // because the second pass computes the same bodyTop.
        if (Height != bodyTop) Height = bodyTop;
    }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); LayoutTabs(); Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        for (int i = 0; i < _rects.Length; i++) if (_rects[i].Contains(e.Location)) { SelectedIndex = i; break; }
        base.OnMouseDown(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Parent != null) g.Clear(Parent.BackColor);
        if (_rects.Length != _tabs.Length) LayoutTabs();
        for (int i = 0; i < _tabs.Length; i++)
        {
            bool sel = i == _selected;
            if (sel) Draw.FillRoundedRect(g, _rects[i], _rects[i].Height / 2, Accent);
            TextRenderer.DrawText(g, _tabs[i], Font, _rects[i], sel ? Color.White : Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
