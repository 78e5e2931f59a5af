using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Screens;

/// <summary>The page builders and small widgets the privacy workspaces are composed from.</summary>
internal sealed partial class PrivacyProtectionScreen
{
    private readonly Color cPrimaryDark = Theme.PrimaryDark;
    private readonly Color cText = Theme.TextDark;
    private readonly Color cSurface = Theme.Card;
    private readonly Color cSubtle = Theme.TextMuted;
    private readonly Color cAmber = Theme.Amber;

    /// <summary>
    /// A label that shows the text as given: no mnemonic (an '&amp;' in a bank or app name stays
    /// visible) and a transparent background.
    /// </summary>
    private static Label NoCueLabel(string text, float size, Color color, bool bold, ContentAlignment align = ContentAlignment.MiddleLeft)
    {
        var font = Theme.Body(size, bold ? FontStyle.Bold : FontStyle.Regular);
        return new Label
        {
            Text = text, Font = font, ForeColor = color, TextAlign = align, UseMnemonic = false, AutoSize = false,
            AutoEllipsis = true, BackColor = Color.Transparent,
            Size = new Size(180, Math.Max(font.Height + 8, TextRenderer.MeasureText("Agyp", font).Height + 6)),
        };
    }

    /// <summary>
    /// An action button handled as FeatureTabsScreen.Action handles its buttons (disabled while
    /// running, a failure shown as one message); secondary actions take the quieter style.
    /// </summary>
    private FlatButton Btn(string text, Func<Task> action, bool secondary = false)
    {
        var b = new FlatButton
        {
            Text = text, Kind = secondary ? ButtonKind.Secondary : ButtonKind.Primary,
            Size = new Size(220, 42), Font = Theme.Body(10, FontStyle.Bold),
        };
        b.SizeToContent(160, ContentWidth);
        b.Click += async (_, _) =>
        {
            b.Enabled = false;
            try { await action(); }
            catch (Exception ex)
            {
                MessageBox.Show(FindForm(), T("tools.operation.failed"), T("tools.action.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ActivityLogProvider.Log("Info", "Privacy", "Requested action failed", ex.GetType().Name);
            }
            finally { if (!b.IsDisposed) b.Enabled = true; }
        };
        return b;
    }

    /// <summary>A soft green pill naming a reassuring property of the toolbar beside it.</summary>
    private static Pill MintBadge(string text)
    {
        var pill = new Pill { Text = text, PillColor = Theme.GreenSoft, PillText = Theme.Green, DotColor = Theme.Green, ShowCheck = true, Height = 32 };
        pill.Width = TextRenderer.MeasureText(text, pill.Font).Width + 44;
        return pill;
    }

    /// <summary>A wrapping action toolbar not yet placed on a page (Render places it).</summary>
    private System.Windows.Forms.FlowLayoutPanel Toolbar(params Control[] controls)
    {
        using var holder = new System.Windows.Forms.Panel();
        var flow = Toolbar(holder, 0, controls);
        holder.Controls.Remove(flow);
        return flow;
    }

    /// <summary>Caps a design width to the content column.</summary>
    private int Cap(int width) => Math.Min(width, ContentWidth);

    /// <summary>Screens lay out in unscaled pixels (AutoScaleMode.None), so a design size is used as it is.</summary>
    private static int Scale(int size) => size;

    /// <summary>Names the workspaces: one tab and one page per (title, page) pair, in order.</summary>
    private void SetTabs(string subtitle, params (string title, Control page)[] tabs)
    {
        // AddHeader put the title label first and the subtitle label second.
        var labels = Body.Controls.OfType<Label>().ToArray();
        if (labels.Length > 1) labels[1].Text = subtitle;
        Tabs.SetTabs(tabs.Select(t => t.title).ToArray());
        foreach (var (_, content) in tabs)
        {
            var page = Page();
            content.Location = Point.Empty;
            page.Controls.Add(content);
        }
        UpdatePage();
    }

    /// <summary>
    /// One workspace page: a heading and optional line, then a row per section: its caption, the
    /// content on the left and, when given, a metric card on the right. Later changes of height (a
    /// finding list filled by a check) are restacked by the screen's responsive reflow.
    /// </summary>
    private Control Render(string title, string sub, params (string key, Control content, LuxuryMetric? metric)[] rows)
    {
        const int metricWidth = 240, gap = 12;
        var panel = new System.Windows.Forms.Panel { Width = ContentWidth, BackColor = Theme.AppBackground };
        var heading = NoCueLabel(title, 13F, cText, true);
        heading.Width = ContentWidth;
        panel.Controls.Add(heading);
        Label? line = null;
        if (sub.Length > 0) { line = NoCueLabel(sub, 10F, cSubtle, false); line.Width = ContentWidth; panel.Controls.Add(line); }
        var captions = rows.Select(r => { var c = NoCueLabel(T(r.key), 10F, cSubtle, true); c.Width = ContentWidth; panel.Controls.Add(c); return c; }).ToArray();
        foreach (var (_, content, metric) in rows)
        {
            content.Dock = DockStyle.None;
            content.Width = metric is null ? ContentWidth : ContentWidth - metricWidth - gap;
            panel.Controls.Add(content);
            if (metric is not null) { metric.Width = metricWidth; panel.Controls.Add(metric); }
        }
        void Arrange()
        {
            int y = heading.Bottom + 4;
            if (line is not null) { line.Top = y; y = line.Bottom + 4; }
            for (int i = 0; i < rows.Length; i++)
            {
                var (_, content, metric) = rows[i];
                captions[i].Top = y + 8;
                y = captions[i].Bottom + 2;
                content.Location = new Point(0, y);
                int h = Math.Max(content.Height, content.MinimumSize.Height);
                if (metric is not null) { metric.Location = new Point(ContentWidth - metricWidth, y); h = Math.Max(h, metric.Height); }
                y += h + gap;
            }
            panel.Height = y + 8;
        }
        Arrange();
        return panel;
    }
}
