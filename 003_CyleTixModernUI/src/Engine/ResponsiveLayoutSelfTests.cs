using CyleTix.ModernUI.Controls;
#pragma warning disable CA1416
using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Deterministic checks for the responsive-layout primitive. These run beside
/// the other self tests and include retained child references, so a reflow
/// cannot merely pass by recreating equivalent controls.
/// </summary>
internal static class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Each check call takes a label and a pass flag; a failed condition is reported, not thrown,
    /// so later checks still run.
    /// </summary>
    internal static void Run(Action<string, bool> check)
    {
        // Debug-environment smokes can install a test SynchronizationContext. The
        // UI code under test may replace that global context, so preserve the
        // caller's context and restore it even if an assertion throws.
        var previousSynchronizationContext = SynchronizationContext.Current;
        // Everything below sits inside try so the finally restores the caller's context even when
        // a control constructor or Show throws.
        try
        {
        using var root = new Panel { Size = new Size(620, 160) };
        var card1 = new Panel { Bounds = new Rectangle(0, 0, 300, 100) };
        var card2 = new Panel { Bounds = new Rectangle(316, 0, 300, 100) };
        // The text is compared after reflow, so a recreated TextBox would fail the identity check
        // below.
        var input = new TextBox { Bounds = new Rectangle(16, 16, 260, 24), Text = "retained input" };
        card1.Controls.Add(input);
        root.Controls.Add(card1);
        root.Controls.Add(card2);

        var layout = new ResponsiveLayout();
        layout.Remember(root);
        // At 240 the two 300-wide cards cannot share a row, so the second must drop below the
        // first.
        layout.Apply(root, 240);

        check("Responsive cards wrap without overlap",
            !card1.Bounds.IntersectsWith(card2.Bounds) && card2.Top >= card1.Bottom);
        check("Responsive input stays inside its card", card1.ClientRectangle.Contains(input.Bounds));
        check("Responsive reflow retains input and control identity",
            input.Text == "retained input" && card1.Controls.Contains(input) && !input.IsDisposed);

        // Remember runs again before widening, so the restore starts from the wrapped bounds, not
        // from the first snapshot.
        layout.Remember(root);
        layout.Apply(root, 620);
        check("Responsive width restoration returns cards to one row",
            card1.Top == card2.Top && card2.Left > card1.Right);

        using var tabs = new TabStrip { Width = 220 };
        tabs.SetTabs(["Protection", "Banking and payment", "Recovery snapshots", "Settings"]);
        check("Responsive tabs wrap and keep measured captions", tabs.Height > 70 && tabs.LabelsFit);

        using var button = new FlatButton { Text = "Check for updates", IconName = "update" };
        button.SizeToContent(160, int.MaxValue);
        check("Measured icon button caption fits", button.CaptionFits);

        using var wrapped = new Label
        {
            Text = new string('W', 80), Font = Theme.Body(9.5f), UseCompatibleTextRendering = true, Width = 200
        };
        check("Character wrapping measures long inventory tokens",
            LayoutText.Height(wrapped.Text, wrapped.Font, 200) > wrapped.Font.Height * 2);

        // Responsive inventory finding cards retain detail controls when reflowed,
        // and a tab parent's immediate hidden state cannot leak extent into dock fill.
        using var findingHost = new Panel { Size = new Size(620, 300) };
        // The 40-pixel width stands for a tab measured while hidden; Apply at 620 must widen it to
        // the full host width.
        var findings = new LuxuryFindingList { Size = new Size(40, 248) };
        findingHost.Controls.Add(findings);
        var findingLayout = new ResponsiveLayout();
        findingLayout.Remember(findingHost);
        findingLayout.Apply(findingHost, 620);
        check("Responsive finding list recovers from transient narrow tab width",
            findings.Width == 620 && findings.Controls.Cast<Control>().All(c => findings.ClientRectangle.Contains(c.Bounds)));

        // The parent starts hidden, so IsSelfVisible has to read each child's own Visible flag
        // rather than inherited visibility, which would make both children look hidden.
        using var tabParent = new Panel { Visible = false, Size = new Size(800, 200) };
        var visible = new Panel { Bounds = new Rectangle(0, 0, 800, 80) };
        // The 1250-pixel hidden panel would push the extent far past 200 if it were counted.
        var hidden = new Panel { Bounds = new Rectangle(0, 100, 800, 1250), Visible = false };
        tabParent.Controls.Add(visible);
        tabParent.Controls.Add(hidden);
        var tabLayout = new ResponsiveLayout();
        tabLayout.Remember(tabParent);
        check("Self visibility excludes hidden tabs before showing their parent",
            ResponsiveLayout.IsSelfVisible(visible) && !ResponsiveLayout.IsSelfVisible(hidden));
        check("Hidden tab does not inflate scroll extent", tabLayout.Apply(tabParent, 720) < 200);

        // Protection's equal card row must fill the available width as one flush row.
        using var equalRow = new Panel { Size = new Size(882, 160) };
        // Widths 212, 212, 212, 210 at a 224 step end at 882, the host width; after Apply at 720
        // the last right edge must be exactly 720.
        for (int i = 0; i < 4; i++)
            equalRow.Controls.Add(new Card
            {
                Bounds = new Rectangle(i * 224, 0, i == 3 ? 210 : 212, 100)
            });
        var equalLayout = new ResponsiveLayout();
        equalLayout.Remember(equalRow);
        equalLayout.Apply(equalRow, 720);
        check("Four desktop cards stay in one flush row",
            equalRow.Controls.Cast<Control>().All(c => c.Top == 0) &&
            equalRow.Controls.Cast<Control>().Max(c => c.Right) == 720);

        // The common twelve pixel card inset and centered action band must move
        // together without losing the collapsible label's right edge.
        using var settingCard = new Card { Size = new Size(720, 72) };
        settingCard.Controls.Add(new PictureBox { Bounds = new Rectangle(18, 15, 42, 42) });
        settingCard.Controls.Add(new Label { Text = "Shield", Bounds = new Rectangle(76, 12, 280, 24) });
        settingCard.Controls.Add(new Label { Text = "Enabled", Font = Theme.Small(8.75f),
            Bounds = new Rectangle(76, 38, 280, 22) });
        var settingToggle = new ToggleSwitch { Location = new Point(644, 22) };
        settingCard.Controls.Add(settingToggle);
        var cardLayout = new ResponsiveLayout();
        cardLayout.Remember(settingCard);
        // Shrinking by 80 pixels moves the toggle from 644 to 564, keeping its right inset; its
        // top and the card height stay fixed.
        cardLayout.Apply(settingCard, 640);
        check("Card toggle retains its vertical band and right inset",
            settingToggle.Top == 22 && settingToggle.Left == 564 && settingCard.Height == 72);

        // Action bands select their narrowest legal layout before the parent grows
        // to that band, so four actions never clip before the second pass runs.
        using var actionBand = new FlowLayoutPanel { Name = "CompactActionToolbar", Width = 720, AutoSize = true };
        for (int i = 0; i < 4; i++)
            actionBand.Controls.Add(new FlatButton { Text = "Action", Size = new Size(224, 36) });
        // Four 224-wide buttons total 896, more than 720, so FitToolbar must narrow them to share
        // one row ending at 720.
        ResponsiveLayout.FitToolbar(actionBand, 720);
        actionBand.PerformLayout();
        check("Four toolbar actions fit on one row",
            actionBand.Controls.Cast<Control>().Select(c => c.Top).Distinct().Count() == 1 &&
            actionBand.Controls.Cast<Control>().Max(c => c.Right) == 720);

        // A deliberate stack promotes every measured action, even when the selector
        // and first command could share the otherwise narrow row.
        using var stackedBand = new FlowLayoutPanel { Name = "CompactActionToolbar", Width = 200, AutoSize = true };
        stackedBand.Controls.Add(new ComboBox { Width = 140 });
        stackedBand.Controls.Add(new FlatButton { Text = "Action", Size = new Size(140, 36) });
        ResponsiveLayout.FitToolbar(stackedBand, 200);
        stackedBand.PerformLayout();
        check("Miniature native selector and action stack with a clear gap",
            stackedBand.Controls[1].Top >= stackedBand.Controls[0].Bottom + 6);

        using var cardForm = new Form { ClientSize = new Size(882, 500) };
        cardForm.Controls.Add(equalRow);
        // The form is shown before the audit, so Inspect works on realised, visible controls.
        cardForm.Show();
        // Moving the last card to 120 leaves it alone on a second row, which the audit must flag.
        equalRow.Controls[3].Top = 120;
        check("Audit catches orphan card rows", LayoutAudit.Inspect(cardForm).Any(f => f.Issue == "orphan-wrapped-card"));

        // Sibling cards form one height group: a stale toggle band that differs
        // from its siblings must be caught by the layout audit.
        equalRow.Controls.Clear();
        for (int row = 0; row < 2; row++)
        {
            var inspectedCard = new Card { Bounds = new Rectangle(0, row * 80, 720, 72) };
            // Toggles at 620 and 630 give sibling cards different right bands, the condition the
            // audit must report.
            inspectedCard.Controls.Add(new ToggleSwitch { Location = new Point(620 + row * 10, 22) });
            equalRow.Controls.Add(inspectedCard);
        }
        check("Audit catches inconsistent sibling toggles",
            LayoutAudit.Inspect(cardForm).Any(f => f.Issue == "misaligned-toggle-switch"));
        cardForm.Hide();

        // With auto-fit off, the form keeps the client sizes set below instead of following the
        // screen working area.
        using var form = new MainForm(new DemoScanEngine()) { AutoFitToWorkingArea = false };
        form.Show();
        foreach (int height in new[] { 480, 540, 618, 768 })
        {
            form.ClientSize = new Size(1024, height);
            // Pumping messages lets the resize layout run before navigation visibility is read.
            Application.DoEvents();
            check("All fourteen sidebar items fit at height " + height,
                form.ScreenNames.Count == 14 && form.AllNavigationVisible);
        }
        using var tinySidebar = new Panel { Size = new Size(232, 540) };
        // A 10-pixel container holding a 32-pixel item clips it, so the fit check must return
        // false.
        using var stackedNav = new Panel { Bounds = new Rectangle(0, 80, 232, 10) };
        var sampleNav = new NavItem { Bounds = new Rectangle(0, 0, 232, 32) };
        tinySidebar.Controls.Add(stackedNav);
        stackedNav.Controls.Add(sampleNav);
        check("Audit catches clipped sidebar navigation",
            !LayoutAudit.SidebarNavigationFits(tinySidebar, [sampleNav]));
        form.Close();
        }
        finally
        {
            // This runs even when a check or a UI call throws, so the caller's context is always
            // restored.
            SynchronizationContext.SetSynchronizationContext(previousSynchronizationContext);
        }
    }
}
