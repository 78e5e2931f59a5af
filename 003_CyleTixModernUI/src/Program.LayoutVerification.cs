/*
 * Drives a MainForm through a fixed series of screens and walks each visible control tree,
 * collecting layout problems as anonymous objects. All screens are first built as label and action
 * pairs: one per page index, a fixed set of subtabs, sections and cards, then Parental Control,
 * VAPT Audit and settings tabs up to the given counts. Each action then runs in turn, followed by
 * a recursive inspection of the whole form that tags every finding with that screen's label. The
 * form is left on whichever screen ran last.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleTix.ModernUI;

internal static partial class Program
{
    /// <summary>
    /// Zero or negative counts simply add no screens from their loops.
    /// </summary>
    public static List<object> ExecuteLayoutVerification(MainForm form, int pageCount, int featureTabCount, int settingsTabCount)
    {
        var layoutChecks = new List<object>();
        var screens = new List<(string Label, Action Show)>();

        for (var i = 0; i < pageCount; i++)
        {
            // Copies the loop variable so each lambda keeps its own index; capturing i directly
            // would make every action use the value i has after the loop ends.
            var idx = i;
            screens.Add(($"Page-{idx}", () => form.NavigateTo(idx)));
        }

        // Build feature subtab sets before inspection
        screens.Add(("Web-Tab-1", () => form.ShowWebTab(1)));
        screens.Add(("Web-Tab-2", () => form.ShowWebTab(2)));
        screens.Add(("Performance-Tab-1", () => form.ShowPerformanceTab(1)));
        screens.Add(("Performance-Tab-2", () => form.ShowPerformanceTab(2)));
        screens.Add(("Performance-Tab-3", () => form.ShowPerformanceTab(3)));
        // Each LAN entry first opens web tab 3 and then selects a mode.
        screens.Add(("Web-Lan-0", () => { form.ShowWebTab(3); form.SelectLanMode(0); }));
        screens.Add(("Web-Lan-1", () => { form.ShowWebTab(3); form.SelectLanMode(1); }));
        screens.Add(("Web-Lan-2", () => { form.ShowWebTab(3); form.SelectLanMode(2); }));
        screens.Add(("Privacy-Tab-0", () => form.ShowPrivacyTab(0)));
        screens.Add(("Privacy-Tab-1", () => form.ShowPrivacyTab(1)));
        screens.Add(("Privacy-Tab-2", () => form.ShowPrivacyTab(2)));
        // If featureTabCount is above 4, the loop below adds a second VAPT tab 4 screen, so its
        // findings appear under two labels.
        screens.Add(("VAPT-Audit-4", () => form.ShowFeatureTab("VAPT Audit", 4)));
        screens.Add(("OS-Doctor-1", () => form.ShowFeatureTab("OS Doctor & Tools", 1)));
        screens.Add(("OS-Doctor-2", () => form.ShowFeatureTab("OS Doctor & Tools", 2)));
        screens.Add(("Vault-Tab-1", () => form.ShowVaultTab(1)));
        screens.Add(("Vault-Tab-2", () => form.ShowVaultTab(2)));
        screens.Add(("IPS-Tab-0", () => form.OpenIpsTab(0)));
        screens.Add(("IPS-Tab-1", () => form.OpenIpsTab(1)));
        screens.Add(("IPS-Tab-2", () => form.OpenIpsTab(2)));
        screens.Add(("Settings-schedule", () => form.ShowSettingsFeature("schedule")));
        screens.Add(("Settings-exclusions", () => form.ShowSettingsFeature("exclusions")));
        screens.Add(("Settings-engine", () => form.ShowSettingsFeature("engine")));
        screens.Add(("Web-Guest-WiFi-QR", () => form.ShowDisclosureSection("guest-wifi-qr")));
        screens.Add(("Protection-Safe-Banking", () => form.ShowProtectionCard("safe_banking")));
        screens.Add(("Protection-Webcam-Mic", () => form.ShowProtectionCard("webcam_mic")));
        screens.Add(("Protection-Folder-Lock", () => form.ShowProtectionCard("folder_locker")));

        for (var i = 0; i < featureTabCount; i++)
        {
            var tab = i;
            screens.Add(($"Parental-{tab}", () => form.ShowFeatureTab("Parental Control", tab)));
            screens.Add(($"VAPT-{tab}", () => form.ShowFeatureTab("VAPT Audit", tab)));
        }

        for (var i = 0; i < settingsTabCount; i++)
        {
            var tab = i;
            screens.Add(($"Settings-Tab-{tab}", () => form.ShowSettingsTab(tab)));
        }

        // Verify every reachable panel
        foreach (var (label, show) in screens)
        {
            // Inspection reads the form only after the action has run, so findings describe that
            // screen's state.
            show();
            Inspect(form, 0);

            // Recurses through the tree, counting in scrollingAncestors the ancestors that show a
            // vertical scrollbar.
            void Inspect(Control parent, int scrollingAncestors)
            {
                // A hidden control ends the walk for its whole subtree.
                if (!parent.Visible) return;

                var scrolls = parent is ScrollableControl sc && sc.VerticalScroll.Visible;
                if (parent is ScrollableControl hc && hc.HorizontalScroll.Visible)
                    layoutChecks.Add(new { screen = label, issue = "horizontal-scroll", control = parent.GetType().Name });
                // Toolbar rows on these screens: flag buttons that fall outside the row
                // or overlap another button in the same row.
                if ((label == "Protection-Safe-Banking" || label == "Protection-Webcam-Mic"
                     || label == "Protection-Folder-Lock" || label == "Web-Guest-WiFi-QR")
                    && parent is FlowLayoutPanel colFlow)
                {
                    foreach (Control c in colFlow.Controls)
                    {
                        // For example, in a row 300 pixels wide, a button whose right edge is at
                        // 310 is reported.
                        if (c.Right > colFlow.ClientSize.Width || c.Bottom > colFlow.ClientSize.Height)
                            layoutChecks.Add(new { screen = label, issue = "toolbar-clipped", control = c.Text });
                        // Pairs are compared both ways, so one overlap between two buttons yields
                        // two entries, one per button.
                        foreach (Control other in colFlow.Controls)
                            if (!ReferenceEquals(c, other) && c.Bounds.IntersectsWith(other.Bounds))
                                layoutChecks.Add(new { screen = label, issue = "toolbar-overlap", control = c.Text });
                    }
                }
                // For example, a scrolling panel inside another scrolling panel arrives with a
                // count of 1 and is flagged; the outer panel arrives with 0 and is not.
                if (scrolls && scrollingAncestors > 0)
                    layoutChecks.Add(new { screen = label, issue = "nested-vertical-scroll", control = parent.GetType().Name });
                // Multiline read-only text boxes that dump raw output are flagged.
                if (parent is TextBox { Multiline: true, ReadOnly: true })
                    layoutChecks.Add(new { screen = label, issue = "raw-output-textbox", control = parent.GetType().Name });
                // A large label that is shorter than its font metric usually means the
                // text is clipped.
                if (parent is Label lbl && lbl.Font.SizeInPoints >= 14 && lbl.Height < lbl.Font.Height + 8)
                    layoutChecks.Add(new { screen = label, issue = "large-label-height", control = parent.GetType().Name });

                // The count grows by one only when this control itself scrolls vertically.
                foreach (Control child in parent.Controls)
                    Inspect(child, scrollingAncestors + (scrolls ? 1 : 0));
            }
        }

        // Empty when no screen showed an issue; entries are not deduplicated.
        return layoutChecks;
    }
}
