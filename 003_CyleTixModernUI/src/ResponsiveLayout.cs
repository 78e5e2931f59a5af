/*
 * Reflows a WinForms control tree to a new width from remembered authored bounds and reports the
 * height the content then needs. Remember and Apply walk the tree and store each control's bounds
 * and client size the first time they see it. Apply then calls Reflow, which recurses into
 * children and returns each subtree's height so the parent can grow around it. Reflow picks a
 * strategy by control type: hand off to screens, measure labels, drive flow and table panels,
 * restore card layouts, or group children into rows by authored top and pack them left to right
 * with wrapping.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CyleTix.ModernUI;

internal sealed class ResponsiveLayout
{
    /// <summary>
    /// Looks up Control's non-public GetState method by reflection once for all instances;
    /// IsSelfVisible uses it to read a control's own visibility flag rather than the inherited
    /// Visible value.
    /// </summary>
    private static readonly MethodInfo GetState = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic)!;
    // Mono's Control keeps the same own-visible flag in a field instead.
    private static readonly FieldInfo? MonoVisible = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Authored bounds per control, used as the source geometry for every reflow; Reflow only
    /// positions children that have an entry here.
    /// </summary>
    private readonly Dictionary<Control, Rectangle> _design = new();
    /// <summary>
    /// Authored client size per control, used as the reference width and height that live widths
    /// are compared against.
    /// </summary>
    private readonly Dictionary<Control, Size> _sizes = new();
    /// <summary>
    /// Weak table holding the first bounds ever recorded for a control, so entries do not keep
    /// disposed controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, DesignBounds> Designs = new();
    private sealed record DesignBounds(Rectangle Bounds);
    /// <summary>
    /// Reads the own-visibility flag, so a child counts as visible even while its parent is hidden.
    /// It falls back to the field when the method is absent, and throws when neither exists.
    /// </summary>
    internal static bool IsSelfVisible(Control c)
    {
        if (GetState is null && MonoVisible is not null) return (bool)MonoVisible.GetValue(c)!;
        if (GetState is null) throw new InvalidOperationException("WinForms visibility state is unavailable.");
        var type = GetState.GetParameters()[0].ParameterType;
        // GetState's parameter type is not fixed, so the flag value is built as that enum or
        // converted to that numeric type before the call.
        var visibleStateFlag = type.IsEnum ? Enum.ToObject(type, 2) : Convert.ChangeType(2, type);
        return (bool)GetState.Invoke(c, [visibleStateFlag])!;
    }
    /// <summary>
    /// Sizes the visible toolbar actions. Below 480 px each action takes the full width. Otherwise
    /// up to four share one row, and more are laid out in two columns with 8 px gaps.
    /// </summary>
    internal static void FitToolbar(FlowLayoutPanel flow, int width)
    {
        var actions = flow.Controls.Cast<Control>().Where(IsSelfVisible).ToArray();
        if (actions.Length == 0) return;
        if (width < 480)
            foreach (var c in actions)
            {
                c.Width = width;
                c.Margin = new(0, 0, 0, 8);
            }
        else
        {
            var columns = actions.Length <= 4 ? actions.Length : 2;
            // The last column takes the rounding remainder. Example: width 500 with 3 actions
            // gives cell (500-16)/3 = 161, and the last action gets 500 - 2*169 = 162, so the row
            // fills exactly.
            var cell = (width - (columns - 1) * 8) / columns;
            for (var i = 0; i < actions.Length; i++)
            {
                var c = actions[i]; var col = i % columns;
                // A bottom margin of 6 is added only when actions wrap into several rows.
                c.Margin = new(0, 0, col < columns - 1 ? 8 : 0, actions.Length > 4 ? 6 : 0);
                c.Width = col == columns - 1 ? width - (columns - 1) * (cell + 8) : cell;
                if (c is Controls.FlatButton b)
                    c.Font = Controls.Draw.FitFont(c.Text, Theme.Body(10f, FontStyle.Bold), c.Width - 28, 7f);
            }
        }
    }

    // Exact immutable authored coordinates, independent of resize order and
    // child rebuild churn; the live bounds are a fallback only.
    internal static Rectangle OriginalBounds(Control c)
        => Designs.TryGetValue(c, out var d) ? d.Bounds : c.Bounds;

    /// <summary>
    /// Unlike Remember, this overwrites any stored bounds, re-basing the given controls on their
    /// current placement.
    /// </summary>
    internal void RememberPlacement(params Control[] controls)
    {
        foreach (var c in controls)
        {
            _design[c] = c.Bounds;
        }
    }

    /// <summary>
    /// Records the whole tree under root. TryAdd and GetValue keep the first values seen, so repeat
    /// calls never replace authored geometry. Controls no longer in the tree are then dropped from
    /// both dictionaries.
    /// </summary>
    internal void Remember(Control root)
    {
        var live = new HashSet<Control>();
        void Record(Control c)
        {
            live.Add(c);
            Designs.GetValue(c, static control => new(control.Bounds));
            _design.TryAdd(c, c.Bounds);
            _sizes.TryAdd(c, c.ClientSize);
            foreach (Control child in c.Controls) Record(child);
        }
        Record(root);
        foreach (var stale in _design.Keys.Where(c => !live.Contains(c)).ToArray())
        {
            _design.Remove(stale); _sizes.Remove(stale);
        }
    }

    /// <summary>
    /// Adds any control not seen before with its current bounds, so children created after Remember
    /// still take part, then reflows and returns the required height.
    /// </summary>
    internal int Apply(Control root, int width)
    {
        void Merge(Control c)
        {
            if (!_design.ContainsKey(c))
            {
                _design[c] = c.Bounds;
                _sizes[c] = c.ClientSize;
            }

            foreach (Control child in c.Controls) Merge(child);
        }

        Merge(root);
        return Reflow(root, width);
    }


    private int Reflow(Control parent, int width)
    {
        // Layout stays suspended while bounds are changed and is resumed in the finally block on
        // every return path.
        parent.SuspendLayout();
        try
        {
        if (parent is Screens.ScreenBase s) return s.ExpandEmbedded(width);
        if (parent is Label parentLabel) parentLabel.AutoSize = false;
        // Widths are clamped to at least 40 px before anything is sized.
        width = Math.Max(40, width);
        parent.Width = width;
        if (parent is Screens.LuxuryFindingList luxury)
            return parent.Height;
        if (parent is Controls.FlatButton fb) { fb.Height = Math.Max(fb.Height, fb.RequiredCaptionHeight + 8); return fb.Height; }
        if (parent is Controls.TabStrip tabs) { tabs.RefreshTabLayout(); return tabs.Height; }
        if (parent is Label reflowLabel && !string.IsNullOrWhiteSpace(reflowLabel.Text))
        {
            reflowLabel.AutoSize = false;
            reflowLabel.AutoEllipsis = false;
            reflowLabel.UseCompatibleTextRendering = true;
            // A label never shrinks below its authored height; otherwise it grows to the measured
            // wrapped text height plus padding and 4 px.
            reflowLabel.Height = Math.Max(_design.GetValueOrDefault(reflowLabel, reflowLabel.Bounds).Height,
                LayoutText.Height(reflowLabel.Text, reflowLabel.Font, width - reflowLabel.Padding.Horizontal)
                + reflowLabel.Padding.Vertical + 4);
            return reflowLabel.Height;
        }

        if (parent is FlowLayoutPanel flow)
        {
            // Some product surfaces use FlowLayoutPanel for true wrapped actions.
            // The generic absolute-placement path below is correct for designed rows,
            // but applying it to WrapContents makes every full-width child wrap into
            // a one-column stack when a screen is reflowed to a narrow width.
            flow.MaximumSize = new(width, 0);
            flow.MinimumSize = new(width, 0);
            if (flow.Name == "CompactActionToolbar")
            {
                ResponsiveLayout.FitToolbar(flow, width);
                foreach (Control child in flow.Controls.Cast<Control>().Where(IsSelfVisible))
                    Reflow(child, child.Width);
            }
            else
            {
                foreach (Control child in flow.Controls.Cast<Control>().Where(IsSelfVisible))
                    Reflow(child, Math.Min(_design.GetValueOrDefault(child, child.Bounds).Width,
                        Math.Max(40, width - child.Margin.Horizontal - flow.Padding.Horizontal)));
            }
            flow.ResumeLayout(performLayout: true);
            flow.PerformLayout();
            // The panel's height may lag behind its layout, so the lowest visible child bottom
            // plus margin is also considered.
            return Math.Max(flow.Height, flow.Controls.Cast<Control>().Where(IsSelfVisible)
                .Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max());
        }

        if (parent is TableLayoutPanel table)
        {
            table.ResumeLayout(performLayout: true);
            table.PerformLayout();
            return table.Height;
        }

        // Only remembered, undocked, self-visible children are positioned, in authored reading
        // order: top first, then left.
        var children = parent.Controls.Cast<Control>()
            .Where(c => _design.ContainsKey(c) && c.Dock == DockStyle.None && IsSelfVisible(c))
            .OrderBy(c => _design[c].Top).ThenBy(c => _design[c].Left).ToArray();
        if (children.Length == 0) return parent.Height;
        var sourceWidth = _sizes.GetValueOrDefault(parent, parent.ClientSize).Width;
        var innerControls = parent is Panel && parent.Parent is Controls.Card;
        var hasEdgeDecoration = children.Any(c => c is Controls.ToggleSwitch or PictureBox);
        // Card-style layouts are kept as authored when there is room: at 420 px or more, or from
        // 280 px when the width is within 1 px of the authored width.
        if ((parent is Controls.Card || innerControls && hasEdgeDecoration) &&
            (width >= 420 || (width >= 280 &&
                (Math.Abs(width - sourceWidth) <= 1))))
        {
            foreach (var c in children)
            {
                var source = _design[c]; c.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                c.Bounds = source;
                // Controls starting at 40% or more of the authored width and narrower than 75% of
                // it keep their right inset. Example: authored width 500 and a toggle at left 440
                // leave a 60 px inset, so at width 420 it moves to 360.
                if (source.Left >= sourceWidth * 0.4 && source.Width < sourceWidth * 0.75)
                    // Status toggles/icons intentionally live at the card's right edge.
                    // Preserve the right inset.
                    c.Left = Math.Max(40, width - (sourceWidth - source.Left));
            }
            foreach (var label in children.Where(c => c is Label).OrderBy(c => _design[c].Top))
            {
                // Each label widens toward the card edge, with the edge inset clamped to 8..22 px,
                // and stops 12 px before any control to its right that overlaps its authored
                // vertical band.
                var b = _design[label]; var neighborRight = width - Math.Min(22, Math.Max(8, sourceWidth - b.Right));
                foreach (var other in children.Where(c => c != label && (c is not Label || Math.Abs(_design[c].Top - b.Top) < 12)
                    && c.Left > label.Left && _design[c].Top < b.Bottom && _design[c].Bottom > b.Top))
                    neighborRight = Math.Min(neighborRight, other.Left - 12);
                label.Width = Math.Max(40, neighborRight - label.Left);
                var textLabel = (Label)label; textLabel.AutoSize = false; textLabel.AutoEllipsis = false;
                textLabel.UseCompatibleTextRendering = true;
                textLabel.Height = Math.Max(_design[textLabel].Height,
                    LayoutText.Height(textLabel.Text, textLabel.Font, textLabel.Width - textLabel.Padding.Horizontal) + textLabel.Padding.Vertical);
            }
            var composed = new List<Control>();
            foreach (var child in children.OrderBy(c => _design[c].Top).ThenBy(c => _design[c].Left))
            {
                var source = _design[child];
                if (child is not Label) child.Width = Math.Min(child.Width, Math.Max(40, width - child.Left - 10));
                // A child is pushed below earlier controls that overlap it horizontally and start
                // at least 12 px higher, keeping the authored gap clamped to 0..24 px.
                foreach (var previous in composed.Where(c => source.Top >= _design[c].Top + 12 && c.Left < child.Right && c.Right > child.Left))
                    child.Top = Math.Max(child.Top, previous.Bottom + Math.Clamp(source.Top - _design[previous].Bottom, 0, 24));
                if (child.HasChildren) child.Height = Math.Max(child.Height, Reflow(child, child.Width));
                composed.Add(child);
            }
            var cardSource = _design.GetValueOrDefault(parent, parent.Bounds);
            // The card never shrinks below its authored height and otherwise grows to the lowest
            // child bottom plus 10 px.
            parent.Height = cardSource.Height = Math.Max(cardSource.Height, children.Select(c => c.Bottom + 10).DefaultIfEmpty(parent.Height).Max());
            return cardSource.Height;
        }
        // The generic path starts at the first child's authored top and builds rows from children
        // whose authored top lies within 12 px of the row's first control.
        var height = Math.Max(0, _design[children[0]].Top); var lastSourceBottom = height;
        for (var index = 0; index < children.Length;)
        {
            var rowTop = _design[children[index]].Top;
            height += Math.Clamp(rowTop - lastSourceBottom, 0, 24);
            var row = new List<Control>();
            while (index < children.Length && _design[children[index]].Top < rowTop + 12) row.Add(children[index++]);
            row.Sort((a, b) => _design[a].Left.CompareTo(_design[b].Left));
            var source = _design[row[0]];
            // The row inset follows the first control's authored left, capped at width minus 120.
            // On screens under 400 px a larger inset becomes 16. Example: width 360 and left 40
            // give inset 16, right margin 16, available 328.
            var rowInset = Math.Min(Math.Max(0, source.Left), Math.Max(0, width - 120));
            if (width < 400 && rowInset > 28) rowInset = 16;
            var leftMargin = Math.Min(rowInset, 22);
            var cursor = rowInset;
            var lineBottom = height;
            for (var j = 0; j < row.Count; j++)
            {
                var c = row[j]; var b = _design[c]; var available = Math.Max(40, width - rowInset - leftMargin);
                var childWidth = Math.Min(b.Width, available);
                // Narrow screens follow an align-left policy: a designed
                // fill control adopts the live content width while preserving its lane.
                if (row.Count == 1 && (b.Left <= 28 || width < 400) && b.Width >= sourceWidth - b.Left - 40)
                    childWidth = available;
                var groupedRow = row.Count > 1 && available >= 420;
                if (groupedRow)
                {
                    var sourceTotal = row.Sum(v => _design[v].Width);
                    // Rows authored to end within 36 px of the right edge stretch across the
                    // available width; other rows keep their authored total plus 12 px gaps,
                    // capped at available.
                    var rowWidth = _design[row[^1]].Right >= sourceWidth - 36 ? available : Math.Min(available, sourceTotal + (row.Count - 1) * 12);
                    // In a grouped row, each control gets a share of the width proportional to its
                    // authored width, after the 12 px gaps are taken out. The long cast keeps the
                    // multiplication from overflowing. Example: rowWidth 600, two controls authored
                    // 200 and 100 give 392 and 196.
                    childWidth = Math.Max(1, (int)((long)(rowWidth - ((row.Count - 1) * 12)) * b.Width / sourceTotal));
                    // The last control takes whatever width is left, so rounding in the
                    // proportional shares does not leave a gap at the row end.
                    if (j == row.Count - 1) childWidth = Math.Max(1, rowInset + rowWidth - cursor);
                }
                if (!groupedRow && c is Label && j + 1 < row.Count)
                {
                    // In an ungrouped row a label shrinks to leave room for the controls after it,
                    // but only if it keeps at least 120 px.
                    var neighborWidth = row.Skip(j + 1).Sum(v => Math.Min(_design[v].Width, available) + 12);
                    if (available - neighborWidth >= 120) childWidth = Math.Min(childWidth, available - neighborWidth);
                }
                if (c is Screens.LuxuryFindingList)
                {
                    childWidth = available;
                    if (cursor > rowInset) { height = lineBottom + 10; cursor = rowInset; }
                }
                // Preserve authored x where the content still fits so the layout
                // keeps genuine left/centre/right columns. Clamp only the
                // live-width overflow case.
                var sourceX = _design[c].Left;
                // When the screen is wider than authored, every control after the first shifts
                // right by the extra width, keeping right-hand columns on the right.
                if (width >= sourceWidth && j > 0) sourceX += width - sourceWidth;
                if (!groupedRow && cursor > rowInset && cursor + childWidth > width - leftMargin)
                { height = lineBottom + 10; cursor = rowInset; }
                else if (!groupedRow && sourceX >= cursor && sourceX + childWidth <= width - leftMargin) cursor = sourceX;
                c.Anchor = AnchorStyles.Left | AnchorStyles.Top; if (c is Label l) l.AutoSize = false;
                // Screens keep their current height; other controls return to their authored
                // height before any text or caption growth.
                c.SetBounds(cursor, height, childWidth, c is Screens.ScreenBase ? c.Height : b.Height);
                if (c is Controls.FlatButton resizedButton)
                    resizedButton.Height = Math.Max(b.Height, resizedButton.RequiredCaptionHeight + 8);
                if (c is Label rowLabel && !string.IsNullOrWhiteSpace(rowLabel.Text))
                {
                    rowLabel.AutoSize = false;
                    rowLabel.AutoEllipsis = false;
                    rowLabel.UseCompatibleTextRendering = true;
                    rowLabel.Height = Math.Max(b.Height,
                        LayoutText.Height(rowLabel.Text, rowLabel.Font, childWidth - rowLabel.Padding.Horizontal)
                        + rowLabel.Padding.Vertical + 4);
                }
                if (c.HasChildren)
                {
                    // Nested content is reflowed at the child's new width, and panels grow to the
                    // returned height.
                    var childHeight = Reflow(c, childWidth);
                    if (c is Panel adopted) {
                        // Clear WinForms' stale scroll extent so an inner card
                        // does not advertise a horizontal viewport.
                        adopted.AutoScroll = false;
                        adopted.AutoScrollMinSize = System.Drawing.Size.Empty;
                        c.Height = Math.Max(c.Height, childHeight);
                    }
                }
                lineBottom = Math.Max(lineBottom, c.Bottom);
                cursor = c.Right + 12;
            }
            // The next row's gap is measured from this row's lowest authored bottom.
            lastSourceBottom = row.Max(c => _design[c].Bottom);
            height = lineBottom;
        }
        // Bottom padding copies the authored space below the last row, clamped to 8..22 px.
        return height + Math.Min(22, Math.Max(8, _sizes.GetValueOrDefault(parent, parent.ClientSize).Height - lastSourceBottom));
        }
        finally
        {
            parent.ResumeLayout(performLayout: true);
        }
    }
}
