/*
 * Builds a borderless, always-on-top alert card for one ThreatHit and lets the user act on it. The
 * constructor lays out the red stripe, the badge, the text labels, an optional AI-confidence pill
 * and three buttons. Quarantine passes the hit to QuarantineThreat and then closes the card, while
 * Allow simply closes it. OnSizeChanged clips the form to rounded corners and OnPaint draws the
 * matching border. ShowToast must be called to place the card in the corner, show it and start the
 * auto-close timer.
 */
using System.Drawing;
using System.Windows.Forms;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI;

/// <summary>
/// A rounded white notification card shown when real-time protection blocks a threat:
/// a warning badge on the left, the threat details, and three actions —
/// Quarantine (primary) / Allow (outline, dismisses) / Details (soft).
/// Quarantine moves the detected file to the vault.
/// </summary>
public sealed class ThreatAlertToast : Form
{
    public ThreatAlertToast(ThreatHit threat)
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Theme.Card;
        Size = new Size(404, 196);
        // Manual placement keeps the Location that ShowToast assigns instead of letting Windows
        // choose where the form opens.
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;

        // Red severity stripe along the top edge.
        var stripe = new Panel { Dock = DockStyle.Top, Height = 6, BackColor = Theme.Red };
        Controls.Add(stripe);

        // Warning badge (soft red rounded square + warning icon).
        var badge = new PictureBox { Location = new Point(20, 22), Size = new Size(44, 44), BackColor = Color.Transparent };
        badge.Paint += (_, e) =>
        {
            // Filling the box with the parent's colour first makes the area outside the rounded
            // square match the card, so only the soft red shape shows.
            if (badge.Parent != null) e.Graphics.Clear(badge.Parent.BackColor);
            Draw.FillRoundedRect(e.Graphics, new Rectangle(0, 0, 44, 44), 12, Theme.RedSoft);
            Icons.Draw(e.Graphics, "warning", new RectangleF(11, 11, 22, 22), Theme.Red, 2.2f);
        };
        Controls.Add(badge);

        bool isAi = threat.Source == DetectionSource.Ai;
        Controls.Add(Label(L.T("toast.threat_blocked"), Theme.Body(9f, FontStyle.Bold), Theme.Red, 74, 20));
        Controls.Add(Label(threat.Name, Theme.Body(11.5f, FontStyle.Bold), Theme.TextDark, 74, 38));
        // The path label gets a fixed width, so a long path is clipped at x = 74 + 300 = 374,
        // inside the 404-pixel card.
        Controls.Add(Label(threat.Path, Theme.Mono(8.5f, FontStyle.Regular), Theme.TextMuted, 74, 60, 300));

        if (isAi)
        {
            Controls.Add(new Pill
            {
                Text = L.T("toast.ai_confidence", threat.AiConfidence.ToString("P0")),
                PillColor = Theme.PurpleSoft, PillText = Theme.Purple,
                Font = Theme.Small(8f, FontStyle.Bold), Size = new Size(150, 22),
                Location = new Point(74, 80),
            });
        }

        var quarantine = new FlatButton
        {
            Text = L.T("toast.quarantine"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary,
            Size = new Size(130, 40), Location = new Point(20, 116),
        };
        var allow = new FlatButton
        {
            Text = L.T("toast.allow"), Kind = ButtonKind.Outline, AccentColor = Theme.TextMuted,
            Size = new Size(96, 40), Location = new Point(158, 116),
        };
        var details = new FlatButton
        {
            Text = L.T("toast.details"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            Size = new Size(110, 40), Location = new Point(262, 116),
        };

        // Quarantine runs before Close, and QuarantineThreat catches its own exceptions, so the
        // card still closes if moving the file throws.
        quarantine.Click += (_, _) => { QuarantineThreat(threat); Close(); };
        allow.Click += (_, _) => Close();

        Controls.Add(quarantine);
        Controls.Add(allow);
        Controls.Add(details);
    }

    private static void QuarantineThreat(ThreatHit threat)
    {
        try
        {
            // The vault is told whether a signature or the AI made the detection and that the
            // request came from the toast. Only a Failed outcome is written to the activity log.
            var vault = new QuarantineVaultProvider(null);
            var result = vault.QuarantineAndRemove(
                threat.Path, threat.Name,
                threat.Source == DetectionSource.Ai ? "AI" : "SIGNATURE",
                "toast");
            if (result.Outcome == QuarantineOutcome.Failed)
                ActivityLogProvider.Log("Warning", "Vault", "Quarantine failed: " + threat.Name, result.Reason, 0);
        }
        catch { }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The Region is rebuilt on every resize so the rounded clip always matches the current
        // Size. The path can be disposed once the Region has been created from it.
        using var path = Draw.RoundedRect(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is drawn after the base paint so it stays on top of the background.
        Draw.DrawRoundedBorder(e.Graphics, new Rectangle(0, 0, Width, Height), 16, Theme.CardBorder, 1);
    }

    /// <summary>
    /// With no width the label sizes itself. With a width it keeps that width and one line of
    /// height (font height + 2). Turning off mnemonics makes an '&amp;' in a threat name or path
    /// display as written.
    /// </summary>
    private static Label Label(string text, Font font, Color color, int x, int y, int? width = null)
    {
        var l = new Label
        {
            Text = text, Font = font, ForeColor = color, Location = new Point(x, y),
            BackColor = Color.Transparent, AutoSize = width == null, UseMnemonic = false,
        };
        if (width != null) { l.AutoSize = false; l.Width = width.Value; l.Height = font.Height + 2; }
        return l;
    }

    /// <summary>Appears at the bottom-right corner of the work area and closes after 7 seconds.</summary>
    public void ShowToast()
    {
        var wa = Screen.PrimaryScreen.WorkingArea;
        // This leaves a 24-pixel margin from the work area. For example, if the right edge is at
        // 1920 and the card is 404 wide, x = 1920 − 404 − 24 = 1492.
        Location = new Point(wa.Right - Width - 24, wa.Bottom - Height - 24);
        Show();
        var t = new System.Windows.Forms.Timer { Interval = 7000 };
        // The timer stops on its first tick, so it fires only once. The IsDisposed check skips
        // Close when a button has already closed the card.
        t.Tick += (_, _) => { t.Stop(); if (!IsDisposed) Close(); };
        t.Start();
    }
}
