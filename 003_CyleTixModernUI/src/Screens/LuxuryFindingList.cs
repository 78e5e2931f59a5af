/*
 * Shows findings as a paged stack of WinForms cards, each with a title, a detail line, a status
 * pill and up to two action buttons. Items come from SetItems or from text assigned to Text, which
 * is parsed into items. Render rebuilds every child control and then sets the panel's own Height
 * to fit the cards. Resize and visibility changes trigger a re-render, and a panel narrower than
 * 100 px first takes its width from the parent.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static CyleTix.ModernUI.Localization.L;

namespace CyleTix.ModernUI.Screens;

internal sealed class LuxuryFindingList : Panel
{
    /// <summary>
    /// Zero-based page index; SetItems resets it to 0 and Render clamps it to the current page
    /// count.
    /// </summary>
    private int _page;
    /// <summary>
    /// Render sets Height at its end, which raises Resize and calls Render again; this flag makes
    /// that nested call return at once.
    /// </summary>
    private bool _rendering;
    internal sealed record Item
    {
        public string Title { get; init; }
        public string Detail { get; init; }
        public string Status { get; init; }
        /// <summary>
        /// Only true gives the green pill; false and null both give the amber pill.
        /// </summary>
        public bool? Good { get; init; }
        public string? ActionText { get; init; }
        public Action? Action { get; init; }
        public string? SecondActionText { get; init; }
        public Action? SecondAction { get; init; }
        /// <summary>
        /// When true, the first button uses the Secondary kind instead of Outline; the second
        /// button is always Outline.
        /// </summary>
        public bool SecondaryAction { get; init; }

        public Item(string Title, string Detail, string Status, bool? Good = null, string? ActionText = null, Action? Action = null, string? SecondActionText = null, Action? SecondAction = null, bool SecondaryAction = false)
        {
            this.Title = Title;
            this.Detail = Detail;
            this.Status = Status;
            this.Good = Good;
            this.ActionText = ActionText;
            this.Action = Action;
            this.SecondActionText = SecondActionText;
            this.SecondAction = SecondAction;
            this.SecondaryAction = SecondaryAction;
        }

        public void Deconstruct(out string Title, out string Detail, out string Status, out bool? Good, out string? ActionText, out Action? Action, out string? SecondActionText, out Action? SecondAction, out bool SecondaryAction)
        {
            Title = this.Title;
            Detail = this.Detail;
            Status = this.Status;
            Good = this.Good;
            ActionText = this.ActionText;
            Action = this.Action;
            SecondActionText = this.SecondActionText;
            SecondAction = this.SecondAction;
            SecondaryAction = this.SecondaryAction;
        }
    }

    private Item[] _items = Array.Empty<Item>();
    /// <summary>
    /// Lower bound for the shared card height; an item taller than this raises the height of every
    /// card.
    /// </summary>
    public int RowHeight { get; set; } = 74;

    public LuxuryFindingList()
    {
        BackColor = Theme.AppBackground;
        VisibleChanged += (_, _) => AdoptVisibleParentWidth();
        Resize += (_, __) =>
        {
            // A width under 100 cannot render, so the panel stretches to the parent when the
            // parent is wide enough; otherwise Render runs, and it returns itself if the width is
            // still too small.
            if (Width < 100 && Parent is not null && Parent.ClientSize.Width >= 100) AdoptVisibleParentWidth();
            else Render();
        };
    }

    public override string? Text
    {
        get => base.Text;
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set
        {
            base.Text = value;
            // Blank lines separate blocks, and a block with no '\n' is split again on '\r'. Each
            // block's first line is the title and its other lines, joined with " · ", are the
            // detail. Example: "A\nb\nc\n\nD" gives (A, "b · c") and (D, "").
            SetItems((value ?? "").Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(block => block.Contains('\n') ? new[] { block } : block.Split('\r', StringSplitOptions.RemoveEmptyEntries))
                .Select(block =>
                {
                    var lines = block.Trim().Split('\n');
                    return new Item(lines[0].Trim(), string.Join(" · ", lines.Skip(1)).Trim(), T("lux.observed"));
                }));
        }
    }

    /// <summary>
    /// Parses the whole combined text again, which also resets the page to 0.
    /// </summary>
    public void AppendText(string text) => Text = Text + text;

    public void Clear() => SetItems(Array.Empty<Item>());
    public void SetItems(IEnumerable<Item> items)
    {
        _items = items.ToArray();
        _page = 0;
        Render();
    }

    private void Render()
    {
        if (Width < 100 || _rendering) return;
        _rendering = true;
        try
        {
            SuspendLayout();
            ScreenBase.DisposeAndClearControls(Controls);
            // Below 620 px the compact layout places the pill and buttons under the text; the wide
            // layout puts the pill at the top right.
            int innerWidth = Math.Max(80, Width - 36), compact = Width < 620 ? 1 : 0;
            int TextHeight(string value, Font font) => LayoutText.Height(value, font, innerWidth) + 4;
            // Estimates an item's height from its measured texts. Wide mode adds 40 of padding and
            // 50 or 100 for one or two buttons. Compact mode adds 24 plus 38 for the pill row and
            // 42 or 84 for the buttons.
            int RequiredHeight(Item item) => compact == 0
                ? Math.Max(RowHeight, 12 + 28 + TextHeight(item.Title, Theme.Heading(11.5f, FontStyle.Bold)) + TextHeight(item.Detail, Theme.Body(9.5f)) + (item.Action is null ? 0 : item.SecondAction is null ? 50 : 100))
                : 24 + TextHeight(item.Title, Theme.Heading(11.5f, FontStyle.Bold)) + TextHeight(item.Detail, Theme.Body(9.5f)) + 38 + (item.Action is null ? 0 : item.SecondAction is null ? 42 : 84);
            // Every card takes the tallest estimate. At least 6 rows fit on a page, so Height 400
            // with itemHeight 80 gives (400-48)/80 = 4, which is raised to 6.
            int itemHeight = Math.Max(RowHeight, _items.Select(RequiredHeight).DefaultIfEmpty(RowHeight).Max()), visible = Math.Max(6, (Height - 48) / itemHeight);
            // Ceiling division, so 13 items at 6 per page give 3 pages; an empty list still gives
            // 1.
            int pages = Math.Max(1, (_items.Length + visible - 1) / visible);
            // Keeps the page valid after the item count or the page height has changed.
            _page = Math.Clamp(_page, 0, pages - 1);
            var rows = _items.Skip(_page * visible).Take(visible).ToArray();
            // An empty page shows one localized placeholder card instead.
            if (rows.Length == 0) rows = new[] { new Item(T("lux.empty"), T("lux.empty.detail"), T("lux.ready")) };
            int top = 0;
            foreach (var item in rows)
            {
                var card = new Card { Location = new Point(0, top), Size = new Size(Width - 2, itemHeight - 6) };
                // Wide mode leaves about 220 px on the right for the pill.
                int textWidth = compact is 1 ? innerWidth : Math.Max(120, Width - 220);
                Label Copy(string text, Font font, Color color, int y)
                {
                    var l = new Label { UseCompatibleTextRendering = true, UseMnemonic = false, Text = text, Location = new Point(16, y), Width = textWidth, Font = font, ForeColor = color };
                    l.Height = LayoutText.Height(text, font, textWidth) + 6;
                    card.Controls.Add(l);
                    return l;
                }
                var title = Copy(item.Title, Theme.Heading(11.5f, FontStyle.Bold), Theme.TextDark, 12);
                var detail = Copy(item.Detail, Theme.Body(9.5f), Theme.TextMuted, title.Bottom + 4);
                int pillX = compact is 0 ? Width - 172 : 16;
                int pillY = compact is 0 ? 12 : detail.Bottom + 8;
                var pill = new Pill { Text = item.Status, Location = new Point(pillX, pillY), Size = new Size(Math.Min(150, innerWidth), 28), PillColor = item.Good is true ? Theme.GreenSoft : Theme.FromHex("#FFF4DB"), PillText = item.Good is true ? Theme.Green : Theme.Amber, CenterText = true };
                card.Controls.Add(pill);
                int bottom = Math.Max(detail.Bottom, pill.Bottom);
                if (item.Action is not null)
                {
                    var btn = new FlatButton { Text = item.ActionText ?? "", Location = new Point(16, Math.Max(detail.Bottom, pill.Bottom) + 8), Size = new Size(innerWidth, 42), Font = Theme.Body(9.0f), Kind = item.SecondaryAction ? ButtonKind.Secondary : ButtonKind.Outline };
                    btn.Click += (_, _) => item.Action();
                    card.Controls.Add(btn);
                    bottom = Math.Max(bottom, btn.Bottom);
                    if (item.SecondAction is not null)
                    {
                        var second = new FlatButton { Text = item.SecondActionText ?? "", Location = new Point(16, btn.Bottom + 6), Size = new Size(innerWidth, 42), Font = Theme.Body(9.0f), Kind = ButtonKind.Outline };
                        second.Click += (_, _) => item.SecondAction();
                        card.Controls.Add(second);
                        bottom = Math.Max(bottom, second.Bottom);
                    }
                }
                // The card grows when its real content exceeds the estimate; the next card starts
                // 6 px below it.
                card.Height = Math.Max(itemHeight - 6, bottom + 12); Controls.Add(card); top += card.Height + 6;
            }
            if (pages > 1)
            {
                var prev = new FlatButton { Text = "‹", Location = new Point(0, top), Size = new Size(48, 38), Enabled = _page > 0 };
                var next = new FlatButton { Text = "›", Location = new Point(Width - 50, top), Size = new Size(48, 38), Enabled = _page + 1 < pages };
                // The buttons are disabled at either end, so _page stays in range before the next
                // Render clamps it.
                prev.Click += (_, _) => { _page--; Render(); }; next.Click += (_, _) => { _page++; Render(); };
                Controls.Add(prev); Controls.Add(next);
                // Shows "page / pages · total items", for example "2 / 3 · 13".
                Controls.Add(new Label { UseMnemonic = false, Text = $"{_page + 1} / {pages} · {_items.Length}", Location = new Point(60, top + 8), Size = new Size(Width - 120, 28), TextAlign = ContentAlignment.TopCenter, Font = Theme.Body(10), ForeColor = Theme.TextMuted });
            }
            // Sets the panel height to its content, adding 48 for the pager row or 4 without it;
            // the Resize this raises is ignored while _rendering is set.
            ResumeLayout(); Height = top + (pages > 1 ? 48 : 4);
        }
        finally { _rendering = false; }
    }

    private void AdoptVisibleParentWidth()
    {
        // The panel fills the parent's client width, minus its own Left offset and the parent's
        // right padding, and is never narrower than 100.
        if (Parent is not null && Visible && Parent.ClientSize.Width >= 100) Width = Math.Max(100, Parent.ClientSize.Width - Left - Parent.Padding.Right);
        Render();
    }
}
