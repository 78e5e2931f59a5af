/*
 * Builds a performance screen with four tabs: startup programs, disk cleanup plus network repair,
 * and two embedded booster pages. The constructor builds one panel per tab, stacks them in a
 * shared host panel, and shows only the selected one. After each tab switch, a local Fit routine
 * resizes the host and the scrollable content to the visible panel. The startup panel pages its
 * list and rebuilds itself in place on paging. The cleanup panel keeps ticked state and byte sizes
 * in two dictionaries keyed by category name, which the total, cleaning and rescan code all read.
 */
using System.Drawing;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;
using static CyleTix.ModernUI.Engine.StartupPersistenceMonitor;

namespace CyleTix.ModernUI.Screens;

internal sealed class PerformanceScreen : ScreenBase
{
    private readonly IPerformanceService _perf;
    /// <summary>
    /// One panel per tab, in the same order as the tab captions: 0 startup, 1 cleanup, 2 RAM
    /// booster, 3 privacy booster.
    /// </summary>
    private readonly Panel[] _panels;
    private System.Windows.Forms.Label? _totalLabel;

    /// <summary>
    /// The index uses the same order as _panels.
    /// </summary>
    public void SelectTab(int index)
        => _tabs.SelectedIndex = index;
    private readonly Panel _host = new();
    private readonly PillTabBar _tabs = new();
    /// <summary>
    /// Keyed by cleanup category Name; each key is added to both dictionaries together, so
    /// UpdateTotal can index _cleanupSizes for every tick box.
    /// </summary>
    private readonly Dictionary<string, CheckTick> _cleanupChecks = new();
    private readonly Dictionary<string, long> _cleanupSizes = new();
    private System.Windows.Forms.Label? _cleanupStatus;
    /// <summary>
    /// Holds the constructor's Fit routine so that a startup page rebuilt later can resize the
    /// host.
    /// </summary>
    private Action? _fit;

    public PerformanceScreen(IScanEngine engine, IPerformanceService perf) : base(engine)
    {
        _perf = perf;
        var y = AddHeader(L.T("perf.title"), L.T("perf.subtitle"));

        _tabs.Location = new Point(0, y);
        _tabs.Size = new Size(ContentWidth, 40);
        _tabs.SetTabs(new[] { L.T("perf.tab.startup"), L.T("perf.tab.cleanup"), L.T("booster.tab.ram"), L.T("booster.tab.privacy") });
        Body.Controls.Add(_tabs);

        var hostY = y + 50;
        _host.Location = new Point(0, hostY);
        _host.Size = new Size(ContentWidth, 560);
        _host.BackColor = Theme.AppBackground;
        Body.Controls.Add(_host);

        // The panels are built while PendingContentWidth equals ContentWidth, and the previous
        // value is restored afterwards.
        var savedPendingWidth = PendingContentWidth;
        PendingContentWidth = ContentWidth;

        PendingContentWidth = ContentWidth;
        _panels = new[] { BuildStartup(), BuildCleanup(), BuildEmbeddedTab(engine, 0), BuildEmbeddedTab(engine, 1) };
        PendingContentWidth = savedPendingWidth;
        // Every panel starts hidden and only the first tab's panel is shown, matching the initial
        // tab selection.
        foreach (var panel in _panels)
        {
            panel.Visible = false;
            _host.Controls.Add(panel);
        }
        _panels[0].Visible = true;

        // This handler is attached before the Fit handler, so visibility is already switched when
        // Fit measures the selected panel.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            for (var i = 0; i < _panels.Length; i++)
                _panels[i].Visible = i == _tabs.SelectedIndex;
        };
        // Sizes the selected panel to its lowest child's Bottom plus 16, or 200 + 16 when it has
        // no children. Example: a startup card 694 px tall gives 710, and the content height
        // becomes hostY + 720.
        void Fit()
        {
            var p = _panels[_tabs.SelectedIndex];
            var height = p.Controls.Cast<System.Windows.Forms.Control>().Select(c => c.Bottom).DefaultIfEmpty(200).Max() + 16;
            p.Height = height;
            _host.Height = height;
            SetContentHeight(hostY + height + 10);
        }
        _tabs.SelectedIndexChanged += (_, _) => Fit();
        _fit = Fit;
        Fit();
    }

    private Panel BuildStartup(int page = 0)
    {
        const int startupPageSize = 40;
        var panel = NewPanel();
        var apps = _perf.GetStartupApps();
        var monitored = StartupPersistenceMonitor.Classify(apps);
        var enabledCount = apps.Count(a => a.Enabled);
        var aiCount = StartupPersistenceMonitor.CountByClass(monitored, Class.AiAgentRelated);
        var suspiciousCount = StartupPersistenceMonitor.CountByClass(monitored, Class.SuspiciousPath);
        // Ceiling division. Example: 85 entries gives (85 + 39) / 40 = 3 pages, and page 2 shows
        // 85 − 80 = 5 rows. With no entries there is still one page, and visibleCount stays at 1.
        var pages = Math.Max(1, (monitored.Count + startupPageSize - 1) / startupPageSize);
        page = Math.Clamp(page, 0, pages - 1);
        var visibleCount = Math.Max(1, Math.Min(startupPageSize, monitored.Count - (page * startupPageSize)));
        // 100px per row regardless of which metadata lines a row has.
        var listHeight = visibleCount * 100;
        // 144 px of header labels sit above the rows, and the remaining 50 px leave room for the
        // pager. Five rows give a card 694 px tall.
        var card = MakeCard(0, 0, ContentWidth, 194 + listHeight);

        card.Controls.Add(MakeLabel(L.T("perf.startup.title"), Theme.Heading(12f, FontStyle.Bold), Theme.TextDark, 22, 14));
        card.Controls.Add(MakeLabel(L.T("perf.startup.count", enabledCount, apps.Count), Theme.Small(), Theme.TextMuted, 22, 52));
        card.Controls.Add(MakeLabel(L.T("perf.startup.monitor_note", aiCount, suspiciousCount), Theme.Small(8.5f), Theme.TextMuted, 22, 82));
        card.Controls.Add(MakeLabel(L.T("perf.startup.readonly"), Theme.Small(8.5f), Theme.Amber, 22, 110));

        // The empty case returns before any rows or pager are added.
        if (monitored.Count == 0)
        {
            var empty = MakeCard(22, 144, ContentWidth - 44, 60, Theme.AppBackground);
            empty.Controls.Add(MakeLabel(L.T("perf.startup.empty"), Theme.Body(9.5f), Theme.TextMuted, 0, 20, ContentWidth - 44).CenterIn(ContentWidth - 44));
            card.Controls.Add(empty);
            panel.Controls.Add(card);
            return panel;
        }

        var rowY = 144;
        foreach (var e in monitored.Skip(page * startupPageSize).Take(startupPageSize))
        {
            var row = MakeCard(22, rowY, ContentWidth - 44, 90, Theme.AppBackground);
            row.Controls.Add(IconBadge("dashboard", Theme.Primary, Theme.Card, 10, 16, 32));

            row.Controls.Add(MakeLabel(e.Name, Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 52, 6, ContentWidth - 340));
            // Falls back to the publisher/source text when there is no command. Text longer than
            // 72 characters keeps its first 69 characters plus an ellipsis.
            var commandText = string.IsNullOrWhiteSpace(e.Command) ? e.PublisherOrSource : e.Command;
            row.Controls.Add(MakeLabel(commandText.Length > 72 ? commandText[..69] + "…" : commandText, Theme.Small(8f), Theme.TextMuted, 52, 36, ContentWidth - 340));
            // The classification colours the badge, but its caption only distinguishes Microsoft
            // entries, CyleTix entries and everything else.
            var (textColor, pillColor) = ClassColors(e.Classification);
            row.Controls.Add(new CyleTix.ModernUI.Controls.Pill
            {
                Text = L.T(e.Classification == Class.KnownMicrosoft ? "perf.badge.system"
                    : e.Classification == Class.KnownCyleTix ? "perf.badge.verified" : "perf.badge.startup"),
                PillColor = pillColor, PillText = textColor, Font = Theme.Small(7.5f, FontStyle.Bold), Size = new Size(118, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ContentWidth - 44 - 220, 8)
            });
            var statePill = new CyleTix.ModernUI.Controls.Pill
            {
                Text = e.Enabled ? L.T("perf.state.enabled") : L.T("perf.state.disabled"),
                PillColor = e.Enabled ? Theme.GreenSoft : Color.FromArgb(0xEE, 0xF1, 0xF5),
                PillText = e.Enabled ? Theme.Green : Theme.TextMuted,
                Font = Theme.Small(8f, FontStyle.Bold), Size = new Size(86, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ContentWidth - 44 - 90, 8)
            };
            row.Controls.Add(statePill);

            // Takes the element of apps at the position e holds in monitored, so the toggle acts
            // on that entry.
            var entry = apps[monitored.ToList().IndexOf(e)];
            var toggle = new ToggleSwitch { Checked = entry.Enabled, Location = new Point(row.Width - 66, 46), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Set while the handler reverts the toggle, so the CheckedChanged raised by that
            // revert returns at once instead of applying the opposite state to the service.
            var changing = false;
            toggle.CheckedChanged += (_, _) =>
            {
                if (changing) return;
                var nextEnabled = toggle.Checked;
                var approved = true;
                // CyleTix/security-software entries are still shown and still
                // toggle-able; disabling one asks for confirmation first.
                if (!nextEnabled)
                {
                    // The name and command are matched case-insensitively. Only disabling asks for
                    // confirmation; enabling goes straight through.
                    var scope = $"{entry.Name} {entry.Command}";
                    if (scope.Contains("CyleTix", System.StringComparison.OrdinalIgnoreCase) ||
                        scope.Contains("SecurityHealth", System.StringComparison.OrdinalIgnoreCase))
                    {
                        using var warning = new ConfirmDialog(L.T("perf.startup.security_title"),
                            L.T("perf.startup.security_warning"), new[] { entry.Name },
                            L.T("perf.startup.disable"), Theme.Amber, false);
                        approved = warning.ShowDialog(FindForm()) == DialogResult.OK;
                    }
                }
                var error = "";
                if (approved)
                {
                    // The Windows service reports success and an error message. Any other service
                    // is called by name only and is treated as approved.
                    if (_perf is WindowsPerformanceService windows)
                        approved = windows.SetStartupItemEnabled(entry, nextEnabled, out error);
                    else
                        _perf.SetStartupEnabled(entry.Name, nextEnabled);
                }
                changing = true;
                // On refusal or failure the toggle is set back to its old state, and the state
                // pill below is then drawn from the toggle's final value.
                if (!approved) toggle.Checked = !nextEnabled;
                changing = false;
                statePill.Text = toggle.Checked ? L.T("perf.state.enabled") : L.T("perf.state.disabled");
                statePill.PillColor = toggle.Checked ? Theme.GreenSoft : Theme.AppBackground;
                statePill.PillText = toggle.Checked ? Theme.Green : Theme.TextMuted;
                statePill.Invalidate();
                if (!approved && error.Length > 0)
                    MessageBox.Show(FindForm(), error, L.T("perf.startup.failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            row.Controls.Add(toggle);
            card.Controls.Add(row);
            rowY += 100;
        }

        if (pages > 1)
        {
            // Previous is enabled only after the first page, and Next only before the last one.
            var previous = new FlatButton { Text = L.T("common.previous"), Location = new Point(22, rowY), Size = new Size(100, 32), Enabled = page > 0 };
            var next = new FlatButton { Text = L.T("common.next"), Location = new Point(140, rowY), Size = new Size(100, 32), Enabled = page + 1 < pages };
            // Builds a fresh panel for the target page, which reads the startup apps again. It
            // disposes the old panel and swaps it into _panels[0]. The new panel is made visible
            // and refitted only while the startup tab is selected.
            void Replace(int nextPage)
            {
                var oldPage = _panels[0];
                var replacement = BuildStartup(nextPage);
                _host.Controls.Remove(oldPage);
                oldPage.Dispose();
                _panels[0] = replacement;
                _host.Controls.Add(replacement);
                replacement.Visible = _tabs.SelectedIndex == 0;
                if (_tabs.SelectedIndex == 0) _fit?.Invoke();
            }
            previous.Click += (_, _) => Replace(page - 1);
            next.Click += (_, _) => Replace(page + 1);
            card.Controls.Add(previous); card.Controls.Add(next);
            card.Controls.Add(MakeLabel(L.T("logs.page", page + 1, pages, monitored.Count), Theme.Small(), Theme.TextMuted, 260, rowY, 300));
        }

        panel.Controls.Add(card);
        return panel;
    }

    /// <summary>
    /// Gives the text and background colours for a classification badge. Classes not listed get
    /// muted grey.
    /// </summary>
    private static (Color Text, Color Background) ClassColors(Class c) => c switch
    {
        Class.KnownCyleTix => (Theme.Green, Theme.GreenSoft),
        Class.KnownMicrosoft => (Theme.Primary, Color.FromArgb(0xE8, 0xF0, 0xFE)),
        Class.AiAgentRelated => (Theme.Amber, Theme.AmberSoft),
        Class.SuspiciousPath => (Theme.Red, Theme.RedSoft),
        _ => (Theme.TextMuted, Color.FromArgb(0xEE, 0xF1, 0xF5))
    };

    // ---- Embedded booster pages (rendered inside this screen's tab host) --
    private Panel BuildEmbeddedTab(IScanEngine engine, int tab)
    {
        var panel = NewPanel();
        // The embedded booster screen has auto-scroll turned off and a fixed 1380 px height, so
        // the outer screen does the scrolling. Fit later replaces this height with the embedded
        // control's bottom plus 16.
        panel.Height = 1400;
        var embedded = new BoosterToolsScreen(engine)
        {
            AutoScroll = false,
            Dock = System.Windows.Forms.DockStyle.None,
            Size = new Size(ContentWidth, 1380)
        };
        // The tab argument 0 or 1 selects the RAM or privacy page, matching tabs 2 and 3.
        embedded.ShowOnlyPage(tab);
        panel.Controls.Add(embedded);
        return panel;
    }

    // ---- Disk cleanup / network repair ------------------------------------
    private Panel BuildCleanup()
    {
        var panel = NewPanel();
        // For the Windows service the rows start at 0 bytes, and the sizes are filled in by
        // RefreshEstimatesAsync. These names must equal the names that GetCleanupCategories
        // returns, or the size labels of those rows are never updated.
        IReadOnlyList<CleanupCategory> cats = _perf is WindowsPerformanceService ? new[]
        {
            new CleanupCategory("Temporary files", L.T("perf.category.temp"), 0),
            new CleanupCategory("Thumbnail cache", L.T("perf.category.thumbs"), 0),
            new CleanupCategory("Crash dumps", L.T("perf.category.dumps"), 0),
            new CleanupCategory("Browser caches", L.T("perf.category.browsers"), 0)
        } : _perf.GetCleanupCategories();

        var total = MakeCard(0, 0, ContentWidth, 184, Theme.HeroNavy);
        total.Controls.Add(MakeLabel(L.T("perf.cleanup.reclaimable"), Theme.Body(10f, FontStyle.Bold), Theme.TextOnDarkDim, 24, 22));
        _totalLabel = MakeLabel("", Theme.Display(26f, FontStyle.Bold), Color.White, 24, 58);
        _totalLabel.AutoSize = false;
        // The label is at least 56 px tall, or the font height plus 12 px if that is larger.
        _totalLabel.Size = new Size(ContentWidth - 290, Math.Max(56, _totalLabel.Font.Height + 12));
        total.Controls.Add(_totalLabel);
        var safety = MakeLabel(L.T("perf.cleanup.safety"), Theme.Small(), Theme.TextOnDarkDim, 24, 128, ContentWidth - 48);
        safety.Height = 44;
        total.Controls.Add(safety);
        // Stays disabled until the first estimate has finished.
        var clean = new FlatButton { Text = L.T("perf.clean_btn"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary, IconName = "dashboard", Size = new Size(210, 46), Location = new Point(ContentWidth - 234, 25), Enabled = false };
        clean.Click += async (_, _) => await CleanNowAsync(clean);
        var rescan = new FlatButton { Text = L.T("perf.rescan"), Size = new Size(110, 34), Location = new Point(ContentWidth - 134, 82) };
        // Rescan is disabled while the estimates are refreshing and is re-enabled even if the
        // refresh throws.
        rescan.Click += async (_, _) => { rescan.Enabled = false; try { await RefreshEstimatesAsync(); } finally { rescan.Enabled = true; } };
        total.Controls.Add(rescan);
        total.Controls.Add(clean);
        panel.Controls.Add(total);

        // 120 px of heading and note, plus 72 px per category row. Four categories give 408 px.
        var card = MakeCard(0, 200, ContentWidth, 120 + cats.Count * 72);
        card.Controls.Add(MakeLabel(L.T("perf.cleanup.select"), Theme.Heading(12f, FontStyle.Bold), Theme.TextDark, 22, 18));
        _cleanupStatus = MakeLabel(L.T("perf.cleanup.note"), Theme.Small(), Theme.TextMuted, 22, 56, ContentWidth - 44);
        card.Controls.Add(_cleanupStatus);
        var cy = 100;
        foreach (var c in cats)
        {
            var row = MakeCard(22, cy, ContentWidth - 44, 64, Theme.AppBackground);
            var chk = new CheckTick { Checked = true, Accent = Theme.Primary, Location = new Point(12, 11) };
            chk.CheckedChanged += (_, _) => UpdateTotal();
            row.Controls.Add(chk);
            row.Controls.Add(MakeLabel(c.Name, Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 48, 7));
            row.Controls.Add(MakeLabel(c.Description, Theme.Small(8.5f), Theme.TextMuted, 48, 34, ContentWidth - 240));
            // The Tag lets RefreshEstimatesAsync find this row's size label through the tick box's
            // parent.
            var sizeLabel = MakeLabel(FormatSize(c.Bytes), Theme.Body(10f, FontStyle.Bold), Theme.Primary, ContentWidth - 44 - 110, 14);
            sizeLabel.Tag = "cleanupSize";
            row.Controls.Add(sizeLabel);
            card.Controls.Add(row);
            _cleanupChecks[c.Name] = chk;
            _cleanupSizes[c.Name] = c.Bytes;
            cy += 72;
        }
        panel.Controls.Add(card);

        var repair = new FlatButton { Text = L.T("perf.network.repair"), Location = new Point(0, card.Bottom + 16), Size = new Size(230, 40) };
        var repairStatus = MakeLabel("", Theme.Small(), Theme.TextMuted, 0, repair.Bottom + 8, ContentWidth);
        repairStatus.Height = 52;
        repair.Click += async (_, _) =>
        {
            repair.Enabled = false;
            try
            {
                // The repair runs on a worker thread. The status text is written only if the
                // screen was not disposed during the wait.
                var ok = await Task.Run(NetworkRepair.Run);
                if (!IsDisposed) repairStatus.Text = L.T(ok ? "perf.network.ok" : "perf.network.failed");
            }
            finally { if (!IsDisposed) repair.Enabled = true; }
        };
        panel.Controls.Add(repair);
        panel.Controls.Add(repairStatus);
        UpdateTotal();
        // Measuring the cleanup categories walks directory trees, so it runs
        // the first time the cleanup panel actually shows.
        var loaded = false;
        // The loaded flag limits the first measurement to the first time the panel is visible when
        // VisibleChanged fires. Until that finishes, the total shows a calculating message.
        panel.VisibleChanged += async (_, _) =>
        {
            if (!panel.Visible || loaded) return;
            loaded = true;
            _totalLabel!.Text = L.T("perf.calculating");
            await RefreshEstimatesAsync();
            if (!IsDisposed) clean.Enabled = true;
        };
        return panel;
    }

    // Sums the sizes of the ticked categories.
    private void UpdateTotal()
    {
        // Only ticked categories count. Example: 1.5 GB ticked plus 5 MB unticked displays 1.5 GB.
        var bytes = _cleanupChecks.Where(kv => kv.Value.Checked).Sum(kv => _cleanupSizes[kv.Key]);
        if (_totalLabel is not null) _totalLabel.Text = FormatSize(bytes);
    }

    // Confirms about everything ticked, then cleans that whole selection.
    private async Task CleanNowAsync(System.Windows.Forms.Control button)
    {
        // Returns without a dialog when nothing is ticked. The dialog lists each selected category
        // with its current estimate and the combined total.
        var selected = _cleanupChecks.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
        if (selected.Count == 0) return;
        var total = selected.Sum(n => _cleanupSizes[n]);
        var lines = selected.Select(n => $"{n}  —  {FormatSize(_cleanupSizes[n])}").ToList();
        using var dlg = new ConfirmDialog(L.T("perf.cleanup.dlg.title"),
            L.T("perf.cleanup.dlg.body", FormatSize(total), selected.Count),
            lines, L.T("perf.clean_btn"), Theme.Primary);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // Cleaning is done only through WindowsPerformanceService; for any other service the
        // method ends after the dialog.
        if (_perf is not WindowsPerformanceService cleanup) return;
        button.Enabled = false;
        try
        {
            // After cleaning, the estimates are measured again. The status then reports the freed
            // bytes and the counts of files cleaned and skipped.
            var result = await Task.Run(() => cleanup.CleanSelectedCategories(selected));
            await RefreshEstimatesAsync();
            if (!IsDisposed) _cleanupStatus!.Text = L.T("perf.cleanup.done", FormatSize(result.Bytes), result.Files, result.Skipped);
        }
        finally { button.Enabled = true; }
    }

    private async Task RefreshEstimatesAsync()
    {
        // Measuring the categories walks directory trees, so it runs off the
        // UI thread.
        var categories = await Task.Run(() => _perf.GetCleanupCategories());
        // The screen may have closed during the measurement, so nothing is touched after disposal.
        if (IsDisposed) return;
        foreach (var category in categories)
        {
            // Sizes are stored even for names that have no row. UpdateTotal only sums ticked rows,
            // so such extras never reach the total.
            _cleanupSizes[category.Name] = category.Bytes;
            if (!_cleanupChecks.TryGetValue(category.Name, out var check)) continue;
            foreach (var label in check.Parent!.Controls.OfType<System.Windows.Forms.Label>().Where(l => Equals(l.Tag, "cleanupSize")))
                label.Text = FormatSize(category.Bytes);
        }
        UpdateTotal();
    }

    /// <summary>
    /// Binary units, with GB from 1024 MB upwards. Example: 1,610,612,736 bytes is 1536 MB and
    /// shows "1.5 GB"; 5,242,880 bytes shows "5 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        var mb = bytes / 1024.0 / 1024.0;
        return mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB";
    }

    /// <summary>
    /// Fit replaces the 560 px default height once the panel's content is known.
    /// </summary>
    private Panel NewPanel()
        => new() { Size = new Size(ContentWidth, 560), BackColor = Theme.AppBackground, AutoScroll = false };
}
