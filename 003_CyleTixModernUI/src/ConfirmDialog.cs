/*
 * Builds a borderless modal card with an accent strip, a title, an intro, up to eight bulleted
 * items and one or two buttons, and sizes its height from the number of items shown. In
 * information-only mode the intro moves lower and gets more room, the cancel button is left out,
 * and the one button closes with Cancel, so a caller that tests for OK never sees a confirmation.
 * Each resize re-clips the window to a rounded shape, and each paint draws the border over it.
 */
namespace CyleTix.ModernUI;

public sealed class ConfirmDialog : Form
{
    public ConfirmDialog(string title, string intro, IReadOnlyList<string> items, string confirmText,
        Color accent, bool informationOnly = false)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        DoubleBuffered = true;
        int w = 460;
        int contentStart = informationOnly ? 172 : 96;
        // Items past eight are dropped, so the height tops out: three items give 96 + 72 + 90 =
        // 258, twelve give 96 + 192 + 90 = 378, and three in information mode give 334.
        int h = contentStart + (Math.Min(items.Count, 8) * 24) + 90;
        Size = new Size(w, h);

        Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6, BackColor = accent });
        Controls.Add(MakeLabel(title, Theme.Title(14), Theme.TextDark, 24, 22));
        var introLabel = MakeLabel(intro, Theme.Body(9.5f), Theme.TextMuted, 24, informationOnly ? 76 : 52, w - 48);
        // In information mode the intro runs from 76 to 156, which stays above the first item at
        // 172.
        if (informationOnly) introLabel.Height = 80;
        Controls.Add(introLabel);

        int y = contentStart;
        foreach (var item in items.Take(8))
        {
            Controls.Add(new Panel { Size = new Size(6, 6), Location = new Point(28, y + 7), BackColor = accent });
            Controls.Add(MakeLabel(item, Theme.Body(9.5f), Theme.TextDark, 42, y, w - 70));
            y += 24;
        }

        // With w = 460, cancel sits at x = 196 and ok at x = 306, which leaves a 20 px gap. Both
        // sit 60 px above the bottom edge.
        var cancel = new Controls.FlatButton
        {
            Text = Localization.L.T("common.cancel"),
            Kind = CyleTix.ModernUI.Controls.ButtonKind.Outline,
            AccentColor = Theme.TextMuted,
            Size = new Size(110, 42),
            Location = new Point(w - 110 - 24 - 130, h - 60)
        };
        var ok = new Controls.FlatButton
        {
            Text = confirmText,
            Kind = CyleTix.ModernUI.Controls.ButtonKind.Primary,
            AccentColor = accent,
            Size = new Size(130, 42),
            Location = new Point(w - 130 - 24, h - 60)
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        ok.Click += (_, _) => { DialogResult = informationOnly ? DialogResult.Cancel : DialogResult.OK; Close(); };
        if (!informationOnly) Controls.Add(cancel);
        Controls.Add(ok);
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The region is rebuilt on every size change so the clip follows the current size. The
        // path is disposed once the Region is built from it.
        using var path = CyleTix.ModernUI.Controls.Draw.RoundedRect(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        CyleTix.ModernUI.Controls.Draw.DrawRoundedBorder(e.Graphics, new Rectangle(0, 0, Width, Height), 16, Theme.CardBorder);
    }

    /// <summary>
    /// Without a width the label sizes itself. With a width it is fixed to a single line (font
    /// height + 2), so long text is clipped rather than running into the next row. Turning off
    /// mnemonics shows '&amp;' as written.
    /// </summary>
    private static Label MakeLabel(string text, Font font, Color color, int x, int y, int? width = null)
    {
        var label = new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Location = new Point(x, y),
            BackColor = Color.Transparent,
            AutoSize = width is null,
            UseMnemonic = false
        };
        if (width.HasValue)
        {
            label.AutoSize = false;
            label.Width = width.Value;
            label.Height = font.Height + 2;
        }
        return label;
    }
}
