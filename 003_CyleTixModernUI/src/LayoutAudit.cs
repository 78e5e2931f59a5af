/*
 * Walks a control tree depth-first and lazily yields findings, each an issue code plus a short
 * description, for clipped tab and button captions, sidebar navigation that doesn't fit, card rows
 * that wrapped, misaligned toggle switches, children outside non-scrolling parents, fixed-size
 * labels too short for their wrapped text, and overlapping undocked siblings. An invisible control
 * and everything beneath it are skipped.
 */
using CyleTix.ModernUI.Controls;

namespace CyleTix.ModernUI;

internal static class LayoutAudit
{
    /// <summary>
    /// True only when each item has a parent, lies inside that parent's client area, and its
    /// bounds, mapped through screen coordinates into the sidebar's client space, also lie inside
    /// the sidebar. An empty item list passes.
    /// </summary>
    internal static bool SidebarNavigationFits(Control sidebar, IEnumerable<Control> items) =>
        items.All(n => n.Parent is not null &&
            n.Parent.ClientRectangle.Contains(n.Bounds) &&
            sidebar.ClientRectangle.Contains(sidebar.RectangleToClient(
                n.Parent.RectangleToScreen(n.Bounds))));

    internal static IEnumerable<Finding> Inspect(Control parent)
    {
        if (!parent.Visible) yield break;
        if (parent is TabStrip strip && !strip.LabelsFit)
            yield return new Finding("tab-text-clipped", strip.LayoutDetails);

        if (parent is FlatButton button && !button.CaptionFits)
            yield return new Finding("button-text-clipped", button.Text);
        // The navigation check runs only when the client area is at least 540 px tall.
        if (parent is MainForm form && form.ClientSize.Height >= 540 && !form.AllNavigationVisible)
            yield return new Finding("sidebar-nav-clipped",
                "All fourteen navigation items must fit above the footer");

        if (parent is Panel && parent.ClientSize.Width >= 500)
        {
            var cards = parent.Controls.OfType<Card>().Where(ResponsiveLayout.IsSelfVisible).ToArray();
            // Cards are grouped by their design-time top. If a 3- or 4-card row now has several
            // distinct tops, it has wrapped. For example, four cards designed at 120, now at 120,
            // 120, 120 and 300, give one finding.
            foreach (var row in cards.GroupBy(c => ResponsiveLayout.OriginalBounds(c).Top))
            {
                int count = row.Count();
                // Single- or two-column responsive grids are intentional below
                // the portrait breakpoint. A one-card remainder is not.
                if (count is >= 3 and <= 4 && row.Select(c => c.Top).Distinct().Count() > 1)
                    yield return new Finding("orphan-wrapped-card", $"{parent.GetType().Name} design row {row.Key}");
            }
            var switches = cards.SelectMany(c => c.Controls.OfType<ToggleSwitch>())
                .Where(ResponsiveLayout.IsSelfVisible).ToArray();
            // The tolerance is 2 px: switches with lefts of 400 and 403 spread by 3 and are
            // reported.
            if (switches.Length > 1 && switches.Max(c => c.Left) - switches.Min(c => c.Left) > 2)
                yield return new Finding("misaligned-toggle-switch", parent.GetType().Name);
        }

        var children = parent.Controls.Cast<Control>().Where(static c => c.Visible).ToArray();
        foreach (var child in children)
        {
            // Auto-scrolling parents are exempt because their content may extend past the client
            // area. Zero-size children are ignored.
            if (parent is not ScrollableControl { AutoScroll: true } &&
                !parent.ClientRectangle.Contains(child.Bounds) && child.Width > 0 && child.Height > 0)
                yield return new Finding("off-container", $"{Describe(child)} {child.Bounds} parent={parent.GetType().Name}{parent.ClientSize}");

            if (child is Label label && !string.IsNullOrWhiteSpace(label.Text) && !label.AutoSize)
            {
                var need = TextRenderer.MeasureText(label.Text, label.Font,
                    new Size(Math.Max(1, label.Width - label.Padding.Horizontal), 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // A measuring height of 0 leaves the height unbounded, so the result is the full
                // wrapped height.
                int verticalNeed = label.UseCompatibleTextRendering
                    ? LayoutText.Height(label.Text, label.Font, label.Width - label.Padding.Horizontal)
                    : need.Height;
                // This allows 2 px of slack: a 20 px label without padding is flagged when its
                // text needs 23 px.
                if (verticalNeed > label.Height - label.Padding.Vertical + 2)
                    yield return new Finding("text-clipped",
                        $"{Describe(child)} {child.Size} need={need}");
            }

            // Each pair is compared once, because each sibling comes after the child in the array.
            // Docked controls and overlaps of 2 px or less are not reported.
            foreach (var sibling in children.Skip(Array.IndexOf(children, child) + 1))
            {
                if (child.Dock != DockStyle.None || sibling.Dock != DockStyle.None) continue;
                var intersection = Rectangle.Intersect(child.Bounds, sibling.Bounds);
                if (intersection.Width > 2 && intersection.Height > 2)
                    yield return new Finding("overlap", $"{Describe(child)} / {Describe(sibling)}");
            }
            foreach (var finding in Inspect(child)) yield return finding;
        }
    }
    /// <summary>
    /// A TextBox shows as "input" instead of its contents. Other text is cut to 65 characters.
    /// </summary>
    internal static string Describe(Control c) =>
        c.GetType().Name + ":" + (c is TextBox ? "input" : c.Text.Length > 65 ? c.Text[..65] : c.Text);

    internal record Finding(string Issue, string Control);
}
