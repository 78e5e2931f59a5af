using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Localization;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Screens;

internal class ScreenBase : UserControl
{
    /// <summary>Reference canvas width for design coordinates.</summary>
    public const int DesignContentWidth = 882;

    /// <summary>Minimum content width before horizontal scrolling.</summary>
    public const int MinContentWidth = 520;

    protected readonly IScanEngine Engine;
    protected readonly Panel Body;

    /// <summary>Current width of the content column.</summary>
    int _contentWidth = DesignContentWidth;

    /// <summary>Content inset from the left edge of the Body.</summary>
    const int MarginLeft = 16;
    const int MarginTop = 22;
    const int MarginRight = 16;

    readonly ResponsiveLayout _responsive = new();
    bool _suppressRelayout;
    bool _layoutReady;
    private readonly HashSet<Control> _observedText = [];

    /// <summary>Hosted by a scrolling parent (Dashboard): one scroll bar, no nested scroll.</summary>
    protected bool _embeddedLayout;
    bool _reflowQueued;

    /// <summary>
    /// Width for the content column when the screen is created before
    /// it is parented.
    /// </summary>
    internal static int PendingContentWidth { get; set; } = DesignContentWidth;

    public Action<string> OnNavigate { get; set; }

    protected int ContentWidth => _contentWidth;

    protected bool IsNarrow => _contentWidth < 640;

    /// <summary>
    /// Dispose and remove every control from the body, fully clearing it.
    /// </summary>
    public static void DisposeAndClearControls(Control.ControlCollection controls)
    {
        // Snapshots the collection first so removing each control does not disturb the
        // enumeration; every child is detached before it is disposed.
        foreach (Control c in controls.Cast<Control>().ToArray())
        {
            controls.Remove(c);
            c.Dispose();
        }
    }

    /// <summary>Render the whole body into a bitmap.</summary>
    internal Bitmap CaptureFullContent()
    {
        // Both sides are at least 1, so a Body that has not been sized yet still yields a valid
        // bitmap.
        var bmp = new Bitmap(Math.Max(1, Body.Width), Math.Max(1, Body.Height));
        ControlCapture.DrawToBitmap(Body, bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
        return bmp;
    }

    public ScreenBase(IScanEngine engine)
    {
        Engine = engine;
        _contentWidth = ClampContentWidth(PendingContentWidth);
        AutoScaleMode = AutoScaleMode.None;
        Dock = DockStyle.Fill;
        BackColor = Theme.AppBackground;
        AutoScroll = true;
        HorizontalScroll.Enabled = false;
        HorizontalScroll.Visible = false;
        DoubleBuffered = true;

        Body = new Panel
        {
            Location = new Point(MarginLeft, MarginTop),
            Width = _contentWidth,
            Height = 700,
            BackColor = Theme.AppBackground,
        };

        Controls.Add(Body);
        SizeChanged += (_, _) => ApplyResponsiveBody();
        ParentChanged += (_, _) =>
        {
            if (Parent != null)
                ApplyResponsiveBody();
        };
    }

    /// <summary>Set content width and reflow before the screen is parented.</summary>
    public void PrepareContentWidth(int availableClientWidth)
    {
        // Body width is the client width minus both margins and a vertical scroll bar, held within
        // 200..1240; e.g. 900 - 16 - 16 - 17 = 851 with a 17 px bar.
        int bodyWidth = Math.Max(200, Math.Min(1240, availableClientWidth - MarginLeft - MarginRight - SystemInformation.VerticalScrollBarWidth));
        // Blocks the SizeChanged/ParentChanged handlers from starting a second reflow while Body
        // is resized here; the finally clears it even if reflow throws.
        _suppressRelayout = true;
        try
        {
            _contentWidth = ClampContentWidth(availableClientWidth);
            Body.Location = new Point(MarginLeft, MarginTop);
            Body.Width = bodyWidth;
            ReflowContent(bodyWidth);
        }
        finally
        {
            _suppressRelayout = false;
        }
    }

    static int ClampContentWidth(int availableClientWidth)
    {
        // A zero or negative width, as before the screen has a parent, falls back to the minimum
        // column.
        if (availableClientWidth <= 0)
            return MinContentWidth;
        int usable = availableClientWidth - MarginLeft - MarginRight - SystemInformation.VerticalScrollBarWidth;
        if (usable < MinContentWidth)
            return MinContentWidth;
        // Unlike the Body width, the column never drops below MinContentWidth, so on a narrow
        // window headers measured from ContentWidth can be wider than Body.
        return Math.Min(1240, usable);
    }

    /// <summary>Resize the body to the client width and reflow the content.</summary>
    void ApplyResponsiveBody()
    {
        // Embedded screens are sized by ExpandEmbedded and their host, so window resizes are
        // ignored here; without a handle or a client area there is nothing to measure.
        if (_embeddedLayout || _suppressRelayout || !IsHandleCreated)
            return;
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return;

        int bodyWidth = Math.Max(200, Math.Min(1240, ClientSize.Width - MarginLeft - MarginRight
            - SystemInformation.VerticalScrollBarWidth));
        // Skips the reflow when the width is unchanged, so height-only resizes cost nothing.
        if (Body.Width == bodyWidth)
            return;

        _suppressRelayout = true;
        try
        {
            _contentWidth = ClampContentWidth(ClientSize.Width);
            Body.Location = new Point(MarginLeft, MarginTop);
            Body.Width = bodyWidth;
            ReflowContent(bodyWidth);
        }
        finally
        {
            _suppressRelayout = false;
        }
    }

    protected int AddHeader(string title, string? subtitle = null, Control? rightAccessory = null)
    {
        var titleFont = Theme.Display(22, FontStyle.Bold);
        // Measured from ContentWidth so it stays pinned on resize
        int titleW = rightAccessory != null ? ContentWidth - rightAccessory.Width - 16 : ContentWidth;
        var t = MakeLabel(title, titleFont, Theme.TextDark, 0, 0, titleW);
        // Takes the larger of the font height and the measured height of a sample with ascenders
        // and descenders, so tall or low glyphs are not clipped.
        t.Height = Math.Max(titleFont.Height + 8,
            TextRenderer.MeasureText("Agyp", titleFont).Height + 8);
        t.AutoEllipsis = true;
        t.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Body.Controls.Add(t);
        int y = t.Bottom + 8;
        if (!string.IsNullOrEmpty(subtitle))
        {
            int subW = rightAccessory != null ? Math.Max(120, ContentWidth - rightAccessory.Width - 16) : ContentWidth;
            var s = MakeLabel(subtitle!, Theme.Body(10), Theme.TextMuted, 1, y, subW);
            s.AutoEllipsis = true;
            s.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            s.Height = TextRenderer.MeasureText("Agyp", Theme.Body(10)).Height + 2;
            Body.Controls.Add(s);
            y = s.Bottom + 14;
        }

        if (rightAccessory != null)
        {
            // Clamped to 0 so an accessory wider than the column still starts inside the Body.
            rightAccessory.Location = new Point(Math.Max(0, ContentWidth - rightAccessory.Width), 6);
            rightAccessory.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Body.Controls.Add(rightAccessory);
            // Keeps the accessory above the title label, whose width may run under it.
            rightAccessory.BringToFront();
        }

        return y;
    }

    /// <summary>
    /// Set the body height from the content bottom, remember the design
    /// layout for responsive reflow, and run the first reflow.
    /// </summary>
    protected void SetContentHeight(int h)
    {
        // Auto-reflow on text change (e.g. a status label set after construction).
        void Observe(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Label && _observedText.Add(c))
                    c.TextChanged += (_, _) => QueueReflow();
                Observe(c);
            }
        }
        // Runs before Remember so the adjusted widths and anchors are what the responsive layout
        // records as the design layout.
        ProtectButtonLabels(Body);

        UpdateContentExtent();
        Body.Width = _embeddedLayout ? Math.Max(120, Width - MarginLeft - MarginRight) : ContentWidth;
        _responsive.Remember(Body);
        // Until this point ReflowContent returns at once, because no design layout has been
        // remembered.
        _layoutReady = true;
        Observe(Body);

        if (Parent != null)
        {
            // Embedded screens defer to the next tick so the host finishes placing them first.
            if (_embeddedLayout)
                QueueReflow();
            else
                ApplyResponsiveBody();
        }
    }

    /// <summary>Reflow once at the next tick — after handlers change labels.</summary>
    protected void QueueReflow()
    {
        // At most one reflow is pending at a time; many label changes in one handler collapse into
        // a single pass.
        if (_reflowQueued || !IsHandleCreated || IsDisposed)
            return;
        _reflowQueued = true;
        BeginInvoke(() =>
        {
            // The flag is cleared before reflowing, so a text change made during the reflow can
            // queue another pass.
            _reflowQueued = false;
            if (!IsDisposed)
                ReflowContent(Body.Width);
        });
    }

    /// <summary>
    /// Dashboard page scroll only: compact surface, body height matches
    /// the laid-out controls, no nested auto-scroll region.
    /// </summary>
    internal int ExpandEmbedded(int width)
    {
        _embeddedLayout = true;
        // Scrolling is turned off before resizing so the Body is not offset by an old scroll
        // position.
        AutoScroll = false;
        AutoScrollMinSize = Size.Empty;
        AutoScrollPosition = Point.Empty;
        Body.Location = new Point(MarginLeft, MarginTop);
        Width = width;
        ReflowContent(Math.Max(120, width - MarginLeft - MarginRight));
        // Reset again after the reflow, because the extent update inside it may have set a minimum
        // size.
        AutoScrollMinSize = Size.Empty;
        AutoScroll = false;
        return Height = Body.Bottom + 16;
    }

    /// <summary>Descendant screens record their own placement after extra layout passes.</summary>
    protected void RememberPlacement(params Control[] controls)
    {
        _responsive.RememberPlacement(controls);
    }

    /// <summary>Responsive reflow of the body content to the given width.</summary>
    internal void ReflowContent(int width)
    {
        if (!_layoutReady)
            return;

        // Keeps reflow inside the same 120..1240 range as the embedded and client width
        // calculations.
        width = Math.Clamp(width, 120, 1240);

        _responsive.Apply(Body, width);
        UpdateContentExtent();

        if (_embeddedLayout)
        {
            // Keep surface height equal to laid-out content; do not scroll inside the screen
            AutoScroll = false;
            int expand = Body.Bottom + 16;
            if (Height != expand)
            {
                Height = expand;
                // A change in this screen's height changes the host's content, so the nearest
                // enclosing screen is asked to reflow as well; it stops at the first one found.
                for (Control? p = Parent; p != null; p = p.Parent)
                {
                    if (p is ScreenBase sb)
                    {
                        sb.QueueReflow();
                        break;
                    }
                }
            }
        }
    }

    private void UpdateContentExtent()
    {
        // Content extent: the lowest visible control, never less than 200
        int bottom = Body.Controls.Cast<Control>().Where(ResponsiveLayout.IsSelfVisible).Select(c => c.Bottom).DefaultIfEmpty(200).Max();
        Body.Height = Math.Max(200, bottom + 12);

        // Vertical scrolling is only needed when Body plus the top margin and 12 px of slack is
        // taller than the client area, or when no height is known yet.
        AutoScrollMinSize = (!_embeddedLayout &&
            (MarginTop + Body.Height + 12 > ClientSize.Height || ClientSize.Height <= 0))
            ? new Size(0, MarginTop + Body.Height + 12)
            : Size.Empty;
    }

    /// <summary>
    /// Shorten labels that run under a standalone button/link on the same row,
    /// and re-anchor right-side buttons.
    /// </summary>
    static void ProtectButtonLabels(Control parent)
    {
        // Wide panels near the left edge stretch with their parent
        foreach (Control c in parent.Controls)
        {
            // Panels starting within 28 px of the left and spanning all but 56 px of the width are
            // treated as full-width rows.
            if (c.Left <= 28 && c.Width >= parent.Width - 56 && c is Panel)
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Recurses first, so nested containers are handled before the buttons of this level.
            ProtectButtonLabels(c);
        }
        // Labels left of a button and overlapping its row end before the button.
        foreach (var btn in parent.Controls.Cast<Control>().Where(c => c is FlatButton or LinkLabel))
        {
            foreach (var l in parent.Controls.OfType<Label>())
                if (l.Left < btn.Left && l.Top < btn.Bottom && l.Bottom > btn.Top)
                {
                    l.AutoSize = false;
                    // The label ends 16 px before the button, but keeps at least 120 px even if
                    // that still overlaps.
                    l.Width = Math.Max(120, btn.Left - l.Left - 16);
                    l.AutoEllipsis = true;
                }
            // Buttons on the right half follow the right edge when the width changes.
            if (btn.Left > parent.Width / 2)
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Raising z-order inside a FlowLayoutPanel would also change the order it lays them
            // out in.
            if (parent is not FlowLayoutPanel)
                btn.BringToFront();
        }
    }

    protected static string UserDisplayName()
    {
        try
        {
            var u = Environment.UserName;
            if (!string.IsNullOrWhiteSpace(u))
                return u.Trim();
        }
        catch { /* service / sandbox */ }
        // Used when the user name is blank or cannot be read.
        return "User";
    }

    protected static string TimeOfDayGreeting()
    {
        int h = DateTime.Now.Hour;
        // Hours 0..11 are morning, 12..16 afternoon, 17..23 evening.
        if (h < 12) return L.T("greeting.morning");
        if (h < 17) return L.T("greeting.afternoon");
        return L.T("greeting.evening");
    }

    // ---------------------------------------------------------------
    // Label helper — with width, a fixed single-line height
    // ---------------------------------------------------------------
    protected static Label MakeLabel(string text, Font font, Color color, int x, int y, int? width = null)
    {
        var l = new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Location = new Point(x, y),
            BackColor = Color.Transparent,
            AutoSize = width == null,
            Padding = width == null ? new Padding(0, 0, 0, 8) : Padding.Empty,
            UseMnemonic = false,
        };
        if (width != null)
        {
            l.AutoSize = false;
            l.Width = width.Value;
            l.Height = Math.Max(font.Height + 8, TextRenderer.MeasureText("Agyp", font).Height + 6);
        }
        return l;
    }

    /// <summary>Fixed-width, single-line label that shrinks the font to fit.</summary>
    protected static Label MakeLabelFit(string text, Font font, Color color, int x, int y, int width,
        float minSize = 7.5f)
    {
        return MakeLabel(text, Draw.FitFont(text, font, width, minSize), color, x, y, width);
    }

    protected static Card MakeCard(int x, int y, int w, int h, Color? fill = null)
    {
        return new Card
        {
            Location = new Point(x, y),
            Size = new Size(w, h),
            FillColor = fill ?? Theme.Card,
            ShowBorder = fill == null,
        };
    }

    // ---------------------------------------------------------------
    // Icon graphic helpers
    // ---------------------------------------------------------------
    protected static PictureBox IconBadge(string icon, Color tint, Color bg, int x, int y, int size = 44)
    {
        var pb = new PictureBox
        {
            Location = new Point(x, y),
            Size = new Size(size, size),
            BackColor = Color.Transparent,
        };
        pb.Paint += (_, e) =>
        {
            // Filling with the parent's colour paints the corners outside the rounded rectangle.
            if (pb.Parent != null)
                e.Graphics.Clear(pb.Parent.BackColor);
            Draw.FillRoundedRect(e.Graphics, new Rectangle(0, 0, size, size), 12, bg);
            // Icon is inset 26% on each side; a 44 px badge gives about 11.4 px of padding and a
            // 21 px icon.
            float pad = size * 0.26f;
            Icons.Draw(e.Graphics, icon,
                new RectangleF(pad, pad, size - pad * 2, size - pad * 2), tint, 2.2f);
        };
        return pb;
    }
}
