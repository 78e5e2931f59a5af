/*
 * Builds the activity-log page: summary stat cards, a filter bar, a paged list of log entries
 * grouped by day, and a text export. The constructor loads the entries once into _logs and lays
 * out each control at fixed offsets down a running y coordinate. It wires the category, severity,
 * search and paging controls so each change calls RebuildList. RebuildList filters and sorts
 * _logs, clamps _page, recreates the visible day headers and rows, then calls LayoutRows to stack
 * them. Row clicks toggle a detail line and re-run LayoutRows, while ExportLog reads the activity
 * log again from its provider and writes it out through Redact.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Logs: summary stats + filterable, paginated activity list with expandable
/// detail and export.
/// </summary>
internal sealed class LogsScreen : ScreenBase
{
    /// <summary>
    /// Entries are fixed at construction, possibly with baseline rows prepended; every filter and
    /// page works from this list, so newer activity appears only in a new instance of the screen.
    /// </summary>
    private readonly IReadOnlyList<LogEntry> _logs;
    /// <summary>
    /// Set once the first rendered row has been shown expanded, so later rebuilds from filter or
    /// page changes start with every row collapsed.
    /// </summary>
    private bool _firstRowExpanded; // first row expands by default

    private const int PageSize = 40;
    /// <summary>
    /// Zero-based page index; the paging handlers may push it out of range and RebuildList clamps
    /// it back.
    /// </summary>
    private int _page;
    private readonly ComboBox _category = new();
    private readonly ComboBox _severity = new();
    private readonly TextBox _search = new();
    private readonly Panel _list = new();
    private readonly Label _pageInfo = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Button _previous = new();
    private readonly Button _next = new();

    public LogsScreen(IScanEngine engine) : base(engine)
    {
        var logs = ActivityLogProvider.GetLogEntries();
        bool hasScanRows = logs.Any(e => e.Category == "Scan");
        if (!hasScanRows)
        {
            // Without scan rows, show the current product state at the top.
            NetworkProtectionStatusProvider.RefreshReadOnlyStatus();
            var defs = DefinitionVersion.Normalize(engine.GetDefinitions());
            var now = DateTime.Now;
            var baseline = new List<LogEntry>
            {
                new(now, LogSeverity.Info, "Protection", CyleTix.ModernUI.Localization.L.T(LabCli.ServiceRunning() ? "logs.baseline.service_on"
                    : (GuiRealtimeShield.Current?.Running == true) ? "logs.baseline.shield_on" : "logs.baseline.shield_off")),
                new(now, LogSeverity.Info, "Update", CyleTix.ModernUI.Localization.L.T("logs.baseline.definitions", defs.SignatureCount.ToString("N0"))),
                new(now, LogSeverity.Info, "Network", CyleTix.ModernUI.Localization.L.T("web.live_profiles", NetworkProtectionStatusProvider.FirewallProfileStatus)),
            };
            // Baseline rows are stamped with the current time, so the newest-first sort in
            // RebuildList places them ahead of older loaded entries, and their categories also
            // appear in the category filter.
            logs = baseline.Concat(logs).ToList();
        }
        _logs = logs;
        var (scanned, blocked, lastScan) = ActivityLogProvider.Aggregate();
        int vaultCount = new QuarantineVaultProvider().Count;

        var export = new Pill
        {
            Text = L.T("logs.export"), PillColor = Theme.FromHex("#E7F0FB"), PillText = Theme.Primary,
            Font = Theme.Small(9f, FontStyle.Bold), Size = new Size(110, 30),
        };
        export.Cursor = Cursors.Hand;
        export.Click += (_, _) => ExportLog();

        int y = AddHeader(L.T("logs.title"), L.T("logs.subtitle"), export);

        // Stat cards
        int gap = 16;
        // Four equal cards with three gaps between them; for example a ContentWidth of 1000 gives
        // (1000 - 48) / 4 = 238 pixels, placing cards at x = 0, 254, 508 and 762.
        int statW = (ContentWidth - gap * 3) / 4;
        // Counts of a million or more are shortened to one decimal, so 1,234,567 becomes "1.2M",
        // while smaller counts use grouped digits.
        AddStat(0, y, statW, L.T("logs.stat.scanned"), scanned >= 1_000_000 ? $"{scanned / 1_000_000.0:0.0}M" : scanned.ToString("N0"), Theme.Primary);
        AddStat(statW + gap, y, statW, L.T("logs.stat.blocked"), blocked.ToString(), Theme.Red);
        AddStat(2 * (statW + gap), y, statW, L.T("logs.stat.vault"), vaultCount.ToString(), Theme.Amber);
        // A last-scan time at or below DateTime.MinValue shows the localized never text instead of
        // a date.
        AddStat(3 * (statW + gap), y, statW, L.T("logs.stat.lastscan"), lastScan <= DateTime.MinValue ? L.T("logs.never") : lastScan.ToString("dd MMM HH:mm"), Theme.TextDark);
        // Advances by the stat cards' base height of 112 plus a 16-pixel gap.
        y += 112 + 16;

        // Filter bar
        var filter = MakeCard(0, y, ContentWidth, 58);
        filter.Controls.Add(MakeLabel(L.T("logs.cat"), Theme.Small(8.5f, FontStyle.Bold), Theme.TextMuted, 18, 8));
        _category.DropDownStyle = ComboBoxStyle.DropDownList;
        _category.FlatStyle = FlatStyle.Flat;
        _category.Font = Theme.Body(9.5f);
        _category.Location = new Point(18, 26);
        _category.Width = 150;
        _category.Items.Add(L.T("logs.all_categories"));
        // Item 0 is the all-categories entry; the rest are the distinct categories present in
        // _logs, sorted, so RebuildList can compare the selected text directly with
        // LogEntry.Category.
        foreach (string c in _logs.Select(l => l.Category).Distinct().OrderBy(c => c)) { _category.Items.Add(c); }
        _category.SelectedIndex = 0;
        // Any filter change returns to the first page, since the old page index may not exist in
        // the new result.
        _category.SelectedIndexChanged += (_, _) => { _page = 0; RebuildList(); };
        filter.Controls.Add(_category);

        filter.Controls.Add(MakeLabel(CyleTix.ModernUI.Localization.L.T("logs.sev"), Theme.Small(8.5f, FontStyle.Bold), Theme.TextMuted, 184, 8));
        _severity.DropDownStyle = ComboBoxStyle.DropDownList;
        _severity.FlatStyle = FlatStyle.Flat;
        _severity.Font = Theme.Body(9.5f);
        _severity.Location = new Point(184, 26);
        _severity.Width = 140;
        // The order here must match the sevs array in RebuildList, which maps the selected index
        // back to a LogSeverity name.
        _severity.Items.AddRange(new object[] { L.T("logs.all_severities"), L.T("logs.sev.detection"), L.T("logs.sev.blocked"), L.T("logs.sev.update"), L.T("logs.sev.info") });
        _severity.SelectedIndex = 0;
        _severity.SelectedIndexChanged += (_, _) => { _page = 0; RebuildList(); };
        filter.Controls.Add(_severity);

        filter.Controls.Add(MakeLabel(L.T("logs.search"), Theme.Small(8.5f, FontStyle.Bold), Theme.TextMuted, 340, 8));
        var box = new Card { Location = new Point(340, 24), Size = new Size(ContentWidth - 340 - 18, 28), CornerRadius = 8, FillColor = Theme.AppBackground };
        _search.BorderStyle = BorderStyle.None;
        _search.Font = Theme.Body(9.5f);
        _search.BackColor = Theme.AppBackground;
        _search.ForeColor = Theme.TextDark;
        _search.Location = new Point(10, 6);
        // The text box sits 10 pixels inside a rounded card that is ContentWidth - 358 wide, and
        // is 24 pixels narrower than that card.
        _search.Width = ContentWidth - 340 - 18 - 24;
        _search.Text = "";
        _search.TextChanged += (_, _) => { _page = 0; RebuildList(); };
        box.Controls.Add(_search);
        filter.Controls.Add(box);
        Body.Controls.Add(filter);
        y += 58 + 14;

        // Column headers + list
        var columnHeaders = new Panel { Location = new Point(2, y), Size = new Size(ContentWidth, 18), BackColor = Theme.AppBackground };
        columnHeaders.Controls.Add(MakeLabel("ACTIVITY", Theme.Small(7.5f, FontStyle.Bold), Theme.TextMuted, 50, 0));
        columnHeaders.Controls.Add(MakeLabel("CATEGORY", Theme.Small(7.5f, FontStyle.Bold), Theme.TextMuted, ContentWidth - 250, 0));
        columnHeaders.Controls.Add(MakeLabel("TIME", Theme.Small(7.5f, FontStyle.Bold), Theme.TextMuted, ContentWidth - 110, 0));
        Body.Controls.Add(columnHeaders);
        y += 18 + 4;

        var panel = MakeCard(0, y, ContentWidth, 330);
        _list.Location = new Point(8, 8);
        _list.Size = new Size(ContentWidth - 16, 274);
        _list.BackColor = Theme.Card;
        _list.AutoScroll = true;
        panel.Controls.Add(_list);
        _previous.Text = L.T("common.previous");
        _previous.SetBounds(8, 294, 110, 28);
        _next.Text = L.T("common.next");
        _next.SetBounds(ContentWidth - 126, 294, 110, 28);
        _pageInfo.SetBounds(126, 294, ContentWidth - 260, 28);
        // These can step past either end only briefly; RebuildList clamps _page and disables the
        // button at each end.
        _previous.Click += (_, _) => { _page--; RebuildList(); };
        _next.Click += (_, _) => { _page++; RebuildList(); };
        panel.Controls.AddRange(new Control[] { _previous, _pageInfo, _next });
        Body.Controls.Add(panel);

        RebuildList();
        // Content height covers everything above the list card plus its 330-pixel height and a
        // 10-pixel bottom margin.
        SetContentHeight(y + 330 + 10);
    }

    private void RebuildList()
    {
        _list.SuspendLayout();
        // Snapshot first, because disposing a child removes it from _list.Controls, which would
        // break enumeration of the live collection.
        foreach (Control c in _list.Controls.Cast<Control>().ToArray())
        {
            c.Dispose();
        }

        string? cat = _category.SelectedIndex <= 0 ? null : _category.SelectedItem!.ToString();
        string[] sevs = { "", "Detection", "Blocked", "Update", "Info" };
        // Index 0 means all severities and maps to null; other indexes give the enum name that
        // l.Severity.ToString() is compared with.
        string? sev = _severity.SelectedIndex <= 0 ? null : sevs[_severity.SelectedIndex];
        string q = _search.Text.Trim();

        // Search is a trimmed, case-insensitive substring match on Message or Detail, where a null
        // Detail counts as no match; results are ordered newest first.
        var filtered = _logs.Where(l =>
            (cat == null || l.Category == cat) &&
            (sev == null || l.Severity.ToString() == sev) &&
            (q.Length == 0 || l.Message.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || (l.Detail?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderByDescending(l => l.When)
            .ToList();

        // Ceiling division with a floor of one page: 85 matches give (85 + 39) / 40 = 3 pages, and
        // 0 matches still give 1 so the clamp below has a valid range.
        int pages = Math.Max(1, (filtered.Count + PageSize - 1) / PageSize);
        _page = Math.Clamp(_page, 0, pages - 1);
        _previous.Enabled = _page > 0;
        _next.Enabled = _page + 1 < pages;
        _pageInfo.Text = L.T("logs.page", _page + 1, pages, filtered.Count);

        int w = _list.ClientSize.Width - 24;

        // The filter hides everything -> contained empty state.
        if (filtered.Count == 0)
        {
            var emptyState = new Label
            {
                Text = CyleTix.ModernUI.Localization.L.T("logs.empty"),
                Font = Theme.Body(10f), ForeColor = Theme.TextMuted, AutoSize = false,
                Size = new Size(w, 60), TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Card,
            };
            // Returns before the row loop and LayoutRows, so only this label is in the list.
            _list.Controls.Add(emptyState);
            _list.ResumeLayout();
            return;
        }

        DateTime? lastDay = null;
        bool isFirst = true;
        // Because the list is newest first, a day header is inserted whenever the date changes;
        // headers restart on each page, so a page that begins mid-day repeats that day's header.
        foreach (var e in filtered.Skip(_page * PageSize).Take(PageSize))
        {
            if (lastDay is null || lastDay.Value != e.When.Date)
            {
                lastDay = e.When.Date;
                _list.Controls.Add(DayHeader(e.When.Date, w));
            }

            // True only for the first row of the first rebuild that shows any rows.
            bool expanded = isFirst && !_firstRowExpanded;
            _list.Controls.Add(LogRow(e, w, expanded));
            if (expanded)
            {
                _firstRowExpanded = true;
            }

            isFirst = false;
        }
        LayoutRows();
        _list.ResumeLayout(true);
    }

    private void LayoutRows()
    {
        // Child locations in an auto-scrolling panel are relative to the current scroll offset, so
        // the scroll is reset to the top before rows are placed from y = 0.
        _list.AutoScrollPosition = Point.Empty;
        int y = 0;
        foreach (Control c in _list.Controls)
        {
            c.Location = new Point(2, y);
            // Stacks controls in collection order, which is the insertion order from RebuildList,
            // with a 4-pixel gap.
            y += c.Height + 4;
        }

        // Gives the panel a scroll height equal to the stacked content so rows past the visible
        // 274 pixels can be reached.
        _list.AutoScrollMinSize = new Size(0, y);
    }

    private Panel DayHeader(DateTime day, int w)
    {
        // Today and yesterday get localized names; other dates use the full weekday form, and the
        // label is upper-cased before display.
        string label = day == DateTime.Today ? L.T("logs.today") : day == DateTime.Today.AddDays(-1) ? L.T("logs.yesterday") : day.ToString("dddd, dd MMM yyyy");
        var p = new Panel { Size = new Size(w, 26), BackColor = Theme.Card, Margin = new Padding(2, 6, 0, 2) };
        p.Controls.Add(MakeLabel(label.ToUpperInvariant(), Theme.Small(8f, FontStyle.Bold), Theme.Primary, 4, 6));
        return p;
    }

    private Panel LogRow(LogEntry e, int w, bool expanded)
    {
        // Rows are 44 pixels collapsed and 84 with the detail line shown.
        int collapsedH = 44, detailH = 40;
        // Any severity not listed, including Info, falls to the green check style.
        var (glyph, fg, bg, label) = e.Severity switch
        {
            LogSeverity.Detection => ("warning", Theme.Red, Theme.RedSoft, "Detection"),
            LogSeverity.Blocked => ("shield", Theme.Amber, Theme.AmberSoft, "Blocked"),
            LogSeverity.Update => ("update", Theme.Primary, Theme.FromHex("#E7F0FB"), "Update"),
            _ => ("check", Theme.Green, Theme.GreenSoft, "Info"),
        };

        var detail = new Label
        {
            Text = ScanDisplay.Detail(e.Detail), Font = Theme.Small(9f),
            ForeColor = Theme.TextMuted, AutoSize = false, MaximumSize = new Size(w - 316, 0),
            Size = new Size(w - 316, 34), AutoEllipsis = true, Location = new Point(50, 40),
            BackColor = Theme.Card, UseMnemonic = false,
        };

        Panel row = new() { Size = new Size(w, expanded ? collapsedH + detailH : collapsedH), BackColor = Theme.Card, Margin = new Padding(2, 0, 0, 2), Cursor = Cursors.Hand };
        // Human-readable message (no "(capped)" markers), a severity pill,
        // then category and time.
        row.Controls.Add(IconBadge(glyph, fg, bg, 8, 8, 30));
        // The " (capped)" marker is stripped only from the displayed message; search in
        // RebuildList still matches the raw text.
        row.Controls.Add(MakeLabel(e.Message.Replace(" (capped)", ""), Theme.Body(9.5f, FontStyle.Bold), Theme.TextDark, 50, 6, w - 320));
        row.Controls.Add(new Pill { Text = label, PillColor = bg, PillText = fg, Font = Theme.Small(7.5f, FontStyle.Bold), Size = new Size(76, 20), Location = new Point(w - 250, 8) });
        row.Controls.Add(MakeLabel(e.Category, Theme.Small(8.5f), Theme.TextMuted, w - 168, 12, 60));
        row.Controls.Add(MakeLabel($"{e.When:HH:mm}", Theme.Mono(8.5f), Theme.TextMuted, w - 100, 12, 80));
        detail.Visible = expanded;
        row.Controls.Add(detail);

        // Flips the detail line, resizes the row, then reflows every row because later rows must
        // move to make room.
        void Toggle(object? s, EventArgs a)
        {
            bool show = !detail.Visible;
            detail.Visible = show;
            row.Height = show ? collapsedH + detailH : collapsedH;
            LayoutRows();
        }

        row.Click += Toggle;
        // The detail label gets no handler, so clicking the detail text itself does not collapse
        // the row.
        foreach (Control child in row.Controls)
        {
            if (child != detail)
            {
                child.Click += Toggle;
            }
        }

        return row;
    }

    private void ExportLog()
    {
        try
        {
            using var dialog = new SaveFileDialog
            {
                Title = CyleTix.ModernUI.Localization.L.T("logs.export"),
                Filter = "Text|*.txt",
                FileName = "cyletix-activity-log.txt",
            };
            // Cancelling the dialog returns without writing anything.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CyleTix activity log (exported locally; secrets redacted)");
            // The full activity log; secrets are redacted before export.
            foreach (var e in ActivityLogProvider.GetEntries())
            {
                // One tab-separated line per entry: local time, severity, category, message and
                // detail, each text field passed through Redact; a null Detail becomes an empty
                // field.
                sb.AppendLine($"{e.WhenUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}\t{e.Severity}\t{e.Category}\t{Redact(e.Message)}\t{Redact(e.Detail ?? "")}");
            }
            System.IO.File.WriteAllText(dialog.FileName, sb.ToString());
        }
        catch (Exception ex)
        {
            // A failure from the dialog, building the text or writing the file is reported in an
            // error box rather than thrown.
            MessageBox.Show(FindForm(), ex.Message, L.T("logs.export"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Replaces a keyword followed by ":" or "=" and its next run of non-space characters, keeping
    /// the keyword as typed: "Token: abc123 ok" becomes "Token=[REDACTED] ok". The match has no
    /// word boundary, so "apikey=x" becomes "apikey=[REDACTED]".
    /// </summary>
    private static string Redact(string s)
    {
        // Null and empty input pass through unchanged.
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        // Defensive: never emit anything that looks like a raw secret.
        return System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(password|key|token|secret|pwd)\s*[:=]\s*\S+", "$1=[REDACTED]");
    }

    private void AddStat(int x, int y, int w, string label, string value, Color valueColor)
    {
        var card = MakeCard(x, y, w, 112);
        // Size labels to their own font so neither the big number nor the tiny
        // caption clips its descender; grow the card rather than squash copy.
        var num = MakeLabel(value, Theme.Display(value.Length > 6 ? 14f : 22f, FontStyle.Bold), valueColor, 14, 12, w - 28);
        // Values longer than six characters use the 14-point font instead of 22, so "999,999"
        // renders smaller than "1.2M"; the fixed height is at least 44 pixels or the font height
        // plus 8.
        num.AutoSize = false;
        num.Height = Math.Max(44, num.Font.Height + 8);
        card.Controls.Add(num);
        // The caption sits 4 pixels below the number label's bottom edge.
        var lbl = MakeLabel(label, Theme.Small(9f), Theme.TextMuted, 14, num.Bottom + 4, w - 28);
        lbl.AutoSize = false;
        lbl.Height = Math.Max(24, lbl.Font.Height + 4);
        // The card keeps its 112 pixels unless the caption's bottom plus 12 needs more.
        card.Height = Math.Max(card.Height, lbl.Bottom + 12);
        card.Controls.Add(lbl);
        Body.Controls.Add(card);
    }
}
