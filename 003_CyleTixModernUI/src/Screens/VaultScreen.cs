/*
 * Shows the quarantine vault, the ransomware rollback snapshots and an embedded Tally backup
 * screen under one tab strip, rebuilding the whole body whenever anything changes. Build disposes
 * the old controls, clears the selection, re-reads the quarantine list and the snapshot list, then
 * lays out a header, a summary line, the tabs and the content of the current tab. Row checkboxes
 * fill _selected, and the batch restore, batch delete and cloud lookup buttons read it. Because
 * Build clears _selected, any action that ends in Build also drops the selection. Layout is
 * absolute: a running y offset grows after each control and ends in SetContentHeight.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Quarantine Vault: a usage header, quarantined-item rows (checkbox, lock icon, detection,
/// file name, size, date, hash, origin path, Restore/Delete), a batch-actions bar with cloud
/// hash lookup, a ransomware recovery tab and a Tally backup tab.
/// </summary>
internal sealed class VaultScreen : ScreenBase
{
    /// <summary>
    /// Every quarantine operation here (List, Quarantine, Restore, Delete, Empty,
    /// ComputeStoredSha256) goes through this one provider instance.
    /// </summary>
    private readonly QuarantineVaultProvider _vault = new();
    /// <summary>
    /// Holds the ids of checked rows, compared case-insensitively. Build empties it because it
    /// recreates every row checkbox unchecked.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These point at the batch buttons from the latest Build so the row checkbox handlers can show
    /// or hide them. When the list is empty those buttons are disposed, so callers check IsDisposed
    /// first.
    /// </summary>
    private FlatButton? _restoreSelection;
    private FlatButton? _deleteSelection;
    private int _tab; // 0 = quarantine, 1 = recovery, 2 = Tally backup

    /// <summary>
    /// The index is not range-checked. Any value other than 1 or 2 renders the quarantine layout,
    /// while the raw value still goes to the tab strip's SelectedIndex.
    /// </summary>
    public void SelectTab(int index)
    {
        _tab = index;
        Build();
    }

    /// <summary>
    /// Assigned on the first Build and then reused. It stays null only if creating the manager
    /// throws, and the index and demo buttons then do nothing.
    /// </summary>
    private RansomwareRollbackManager? _rollback;

    /// <summary>
    /// The screen is fully built as soon as it is constructed, so Body and ContentWidth must
    /// already be usable after the base constructor.
    /// </summary>
    public VaultScreen(IScanEngine engine) : base(engine) => Build();

    private void Build()
    {
        // The previous build's controls are disposed, not just removed, so their handlers and
        // handles go with them before the new set is added.
        DisposeAndClearControls(Body.Controls);
        _selected.Clear();
        var items = _vault.List();

        var pill = new Pill
        {
            Text = L.T("vault.count", items.Count),
            PillColor = Theme.FromHex("#E7F0FB"),
            PillText = Theme.Primary,
            Font = Theme.Small(9f, FontStyle.Bold),
            Size = new Size(96, 30)
        };
        int y = AddHeader(L.T("vault.title"), L.T("vault.subtitle"), pill);
        // Starts empty so the summary and the recovery tab count show zero when the snapshot list
        // can't be read.
        IReadOnlyList<RansomwareRollbackManager.Snapshot> recoverySnapshots = Array.Empty<RansomwareRollbackManager.Snapshot>();
        string? indexError = null;
        try
        {
            // Prefers the rollback manager of the running shield and falls back to a new one. Once
            // set, ??= keeps the same instance across rebuilds.
            _rollback ??= GuiRealtimeShield.Current?.Rollback ?? new RansomwareRollbackManager();
            recoverySnapshots = _rollback.ListSnapshots();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            indexError = L.T("vault.recovery.unreadable");
        }
        // When reading failed, the error text replaces the snapshot and extension counts entirely.
        var usage = MakeLabel(indexError ?? L.T("vault.rollback.summary",
            recoverySnapshots.Count, RansomwareRollbackManager.ProtectedExtensions.Count),
            Theme.Small(9f), Theme.TextMuted, 0, y, ContentWidth);
        usage.AutoSize = false;
        // AutoSize is off so the text wraps to ContentWidth. The height is the measured wrapped
        // height plus 4 pixels.
        usage.Height = LayoutText.Height(usage.Text, usage.Font, ContentWidth) + 4;
        Body.Controls.Add(usage);
        y += usage.Height + 8;

        var tabs = new TabStrip { Location = new Point(0, y), Size = new Size(ContentWidth, 40) };
        tabs.SetTabs(L.T("vault.tab.quarantine", items.Count), L.T("vault.tab.recovery", recoverySnapshots.Count), L.T("lux.tally.title"));
        // SelectedIndex is set before the handler is attached, so this assignment does not trigger
        // another Build.
        tabs.SelectedIndex = _tab;
        // The handler rebuilds the screen, which disposes this very strip and creates a new one
        // with the saved index.
        tabs.SelectedIndexChanged += (_, _) => { _tab = tabs.SelectedIndex; Build(); };
        Body.Controls.Add(tabs);
        // This covers the 40-pixel strip plus a 12-pixel gap.
        y += 52;
        if (_tab == 2)
        {
            // PendingContentWidth holds this screen's width only while TallyBackupScreen is
            // constructed, and the old value is restored right after.
            int old = PendingContentWidth;
            PendingContentWidth = ContentWidth;
            var tally = new TallyBackupScreen(Engine)
            {
                AutoScroll = false,
                Dock = DockStyle.None,
                Location = new Point(0, y),
                Size = new Size(ContentWidth, 1400)
            };
            PendingContentWidth = old;
            Body.Controls.Add(tally);
            SetContentHeight(y + tally.Height + 16);
            return;
        }
        if (_tab == 1)
        {
            BuildRecovery(y, recoverySnapshots);
            return;
        }

        // An empty list shows a 70-pixel card and advances y by 80, the same step as an item row.
        if (items.Count == 0)
        {
            var emptyCard = MakeCard(0, y, ContentWidth, 70, Theme.AppBackground);
            emptyCard.Controls.Add(MakeLabel(L.T("vault.empty"), Theme.Body(10f),
                Theme.TextMuted, 0, 26, ContentWidth).CenterIn(ContentWidth));
            Body.Controls.Add(emptyCard);
            y += 80;
        }
        else
        {
            // Each row card is 68 pixels high and rows are 80 apart, which leaves a 12-pixel gap.
            foreach (var it in items) { AddItemRow(y, it); y += 80; }
        }

        // Batch/global bar — wraps to a second row on narrow windows so no
        // button can overflow.
        int barY = y + 6;
        var addBtn = new FlatButton
        {
            Text = L.T("vault.add"),
            Kind = ButtonKind.Primary, AccentColor = Theme.Primary, IconName = "file",
            Size = new Size(180, 44), Location = new Point(0, barY)
        };
        addBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = L.T("vault.add.dlg"), Filter = "All files|*.*" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Manually added files are quarantined with fixed detection and source strings,
                // then the list is rebuilt to show them.
                _vault.Quarantine(dlg.FileName, "Manually added", "MANUAL", "manual");
                Build();
            }
        };
        var restoreSelection = new FlatButton
        {
            Text = L.T("vault.restore_selected"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
            Size = new Size(150, 44), Location = new Point(190, barY),
            Enabled = items.Count > 0
        };
        restoreSelection.Click += (_, _) => BatchRestore();
        var deleteSelection = new FlatButton
        {
            Text = L.T("vault.delete_selected"), Kind = ButtonKind.Soft, AccentColor = Theme.Red,
            Size = new Size(150, 44), Location = new Point(350, barY),
            Enabled = items.Count > 0
        };
        deleteSelection.Click += (_, _) => BatchDelete();
        _restoreSelection = restoreSelection;
        _deleteSelection = deleteSelection;
        // Both batch buttons start hidden. The row checkbox handler shows them while at least one
        // row is checked.
        restoreSelection.Visible = deleteSelection.Visible = false;
        var submitBtn = new FlatButton
        {
            Text = L.T("vault.submit"),
            Kind = ButtonKind.Soft, AccentColor = Theme.Purple, IconName = "brain",
            Height = 44
        };
        submitBtn.Click += async (_, _) =>
        {
            // The button is disabled while the async lookup runs so it can't be started twice.
            submitBtn.Enabled = false;
            try
            {
                string hash;
                if (_selected.Count > 0) // quarantined item → hash its stored bytes
                {
                    // Only one item is looked up. With several rows checked, First takes whichever
                    // id the set enumerates first.
                    string sid = _selected.First();
                    hash = await Task.Run(() => _vault.ComputeStoredSha256(sid));
                }
                else // no selection → hash any file on disk
                {
                    using var dialog = new OpenFileDialog { Title = L.T("vault.submit"), Filter = "All files|*.*" };
                    // Cancelling returns early, and the finally block still re-enables the button.
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                    hash = await Task.Run(() =>
                    {
                        using var fs = File.OpenRead(dialog.FileName);
                        // SHA-256 of the file's contents as a 64-character uppercase hex string.
                        // It is computed on a worker thread so large files don't block the UI.
                        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
                    });
                }
                // The lookup result becomes part of a localization key, "vault.cloud." plus the
                // result, so each result string needs a matching key. A null result maps to
                // "vault.cloud.unavailable".
                var result = await CloudHashClient.LookupAsync(hash);
                MessageBox.Show(FindForm(),
                    L.T("vault.cloud.result", hash, L.T("vault.cloud." + (result ?? "unavailable"))),
                    L.T("vault.submit"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Hashing a locked/deleted file must not propagate out of an async void
                // handler (it would crash the GUI).
                MessageBox.Show(FindForm(), L.T("vault.cloud.read_error"), L.T("vault.title"));
            }
            finally { if (!submitBtn.IsDisposed) submitBtn.Enabled = true; }
        };
        var emptyBtn = new FlatButton
        {
            Text = L.T("vault.empty_btn"), Kind = ButtonKind.Danger, IconName = "trash",
            Height = 44, Enabled = items.Count > 0
        };
        emptyBtn.Click += (_, _) =>
        {
            // The whole vault is emptied only after an explicit Yes.
            if (MessageBox.Show(FindForm(), L.T("vault.empty.confirm"),
                    L.T("vault.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _vault.Empty();
                Build();
            }
        };
        // Minimum and maximum width are both ContentWidth, so the panel can only grow downward and
        // wraps buttons onto extra rows.
        var flow = new FlowLayoutPanel
        {
            Location = new Point(0, barY),
            Width = ContentWidth, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MinimumSize = new Size(ContentWidth, 0),
            MaximumSize = new Size(ContentWidth, 0),
            Margin = Padding.Empty
        };
        // With no items, only the add button is placed. The other four are built but never added,
        // and are disposed at the end of Build.
        var barButtons = items.Count == 0
            ? new[] { addBtn }
            : new[] { addBtn, restoreSelection, deleteSelection, submitBtn, emptyBtn };
        foreach (var b in barButtons)
        {
            // Width is the text width plus 64 pixels of room for the icon and padding, capped at
            // ContentWidth. For example, 110-pixel text gives a 174-pixel button.
            b.Width = Math.Min(ContentWidth,
                TextRenderer.MeasureText(b.Text, b.Font).Width + 64);
            b.Margin = new Padding(0, 0, 10, 10);
            flow.Controls.Add(b);
        }
        Body.Controls.Add(flow);
        // Forces layout now so flow.Bottom reflects any wrapped rows before it sets the content
        // height.
        flow.PerformLayout();
        SetContentHeight(flow.Bottom + 6);
        if (items.Count == 0)
        {
            // These buttons were never added to a parent, so disposing them here is what releases
            // them.
            foreach (var hidden in new[] { restoreSelection, deleteSelection, submitBtn, emptyBtn })
                hidden.Dispose();
        }
    }

    private void RestoreQuarantine(IEnumerable<string> ids)
    {
        // One warning covers the whole batch. Declining restores nothing.
        if (MessageBox.Show(FindForm(), L.T("vault.restore.warning"),
            L.T("vault.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        int restored = 0; int failed = 0;
        foreach (var id in ids)
        {
            // Restore reports success as a bool, and the two counters tally it for the result
            // message before the rebuild.
            if (_vault.Restore(id)) restored++; else failed++;
        }
        MessageBox.Show(FindForm(), L.T("vault.restore.result", restored, failed), L.T("vault.title"));
        Build();
    }

    /// <summary>Rollback snapshot browser with explicit original/new-path restore paths.</summary>
    private void BuildRecovery(int y, IReadOnlyList<RansomwareRollbackManager.Snapshot> snapshots)
    {
        // The card is a fixed 360 pixels high. Six category rows start at 62 and step by 36, so
        // the text box sits at 284 and ends at 316.
        var extensionsCard = MakeCard(0, y, ContentWidth, 360, Theme.HeroNavy);
        var title = MakeLabel(L.T("lux.recovery.heading"), Theme.Heading(16f), Color.White, 20, 16, ContentWidth - 40);
        title.Height = Math.Max(44, title.Font.Height + 8);
        extensionsCard.Controls.Add(title);
        // Each category's extensions include the leading dot, so they line up with the entries of
        // ProtectedExtensions for Contains and Except.
        var categories = new (string Key, string Extensions)[]
        {
            ("lux.recovery.word", ".doc,.docx,.rtf"),
            ("lux.recovery.excel", ".xls,.xlsx,.csv"),
            ("lux.recovery.powerpoint", ".ppt,.pptx"),
            ("lux.recovery.pdf", ".pdf"),
            ("lux.recovery.tally", ".900,.tsf,.tbk,.bkp,.dbf"),
            ("lux.recovery.text", ".txt,.json,.xml,.sqlite")
        };
        var checks = new List<(CheckBox Box, string[] Extensions)>();
        int rowY = 62;
        foreach (var category in categories)
        {
            var extensions = category.Extensions.Split(',');
            var box = new CheckBox
            {
                Text = L.T(category.Key),
                Checked = extensions.Any(e => RansomwareRollbackManager.ProtectedExtensions.Contains(e)),
                Location = new Point(20, rowY), Size = new Size(ContentWidth - 40, 30),
                ForeColor = Color.White, Font = Theme.Body(10.5f)
            };
            checks.Add((box, extensions));
            extensionsCard.Controls.Add(box);
            rowY += 36;
        }
        var custom = new TextBox
        {
            PlaceholderText = L.T("lux.recovery.custom"),
            Location = new Point(20, rowY + 6), Size = new Size(ContentWidth - 40, 32),
            Font = Theme.Body(11f),
            Text = string.Join(",", RansomwareRollbackManager.ProtectedExtensions.Except(
                categories.SelectMany(g => g.Extensions.Split(','))))
        };
        extensionsCard.Controls.Add(custom);
        Body.Controls.Add(extensionsCard);
        y += 376;

        var save = new FlatButton
        {
            Text = L.T("lux.recovery.save"), Location = new Point(0, y),
            Size = new Size(Math.Min(380, ContentWidth), 44)
        };
        save.Click += (_, _) =>
        {
            // The new list is every extension of the checked categories plus the custom tokens,
            // split on comma, semicolon or space, with duplicates removed case-insensitively.
            string[] selected = checks.Where(c => c.Box.Checked).SelectMany(c => c.Extensions)
                .Concat(custom.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            RansomwareRollbackManager.SetProtectedExtensions(selected);
            // What gets saved is ProtectedExtensions as it stands after SetProtectedExtensions,
            // not the raw array. Saving does not rebuild, so the summary count updates only on the
            // next Build.
            GuiLocalSettings.SetList("recovery.extensions", RansomwareRollbackManager.ProtectedExtensions);
            GuiLocalSettings.SetBool("recovery.extensionsConfigured", true);
        };
        Body.Controls.Add(save);
        y += 56;
        var index = new FlatButton
        {
            Text = L.T("lux.recovery.index"), Location = new Point(0, y),
            Size = new Size(Math.Min(380, ContentWidth), 44)
        };
        index.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog();
            // Nothing happens without a chosen folder or a rollback manager.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK || _rollback == null) return;
            index.Enabled = false;
            try
            {
                // Indexing runs on a worker thread. The rebuild afterwards shows any new
                // snapshots.
                await Task.Run(() => ExtensionAutoBackupService.Index(dialog.SelectedPath, _rollback));
                Build();
            }
            finally { if (!index.IsDisposed) index.Enabled = true; }
        };
        Body.Controls.Add(index);
        y += 56;
        var demo = new FlatButton
        {
            Text = L.T("lux.recovery.demo"), Location = new Point(0, y),
            Size = new Size(Math.Min(480, ContentWidth), 44)
        };
        demo.Click += (_, _) =>
        {
            string dir = Path.Combine(AppPaths.DataDir, "RecoveryDemo");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "CyleTix-Recovery-Demo.doc");
            // An existing demo file stops the demo, so a file already at that path is never
            // overwritten or deleted.
            if (File.Exists(path))
            {
                MessageBox.Show(L.T("lux.recovery.demo.exists"));
                return;
            }
            File.WriteAllText(path, "CyleTix recovery demonstration document");
            // The file is deleted only if the snapshot succeeded. If it fails, no message appears
            // and the file stays, so the next click reports that it exists.
            if (_rollback?.SnapshotFile(path) == true)
            {
                File.Delete(path);
                // The demo restores to the original path without overwrite, which succeeds only
                // because the file was just deleted.
                MessageBox.Show(L.T(_rollback.RestoreSnapshot(path, path, false)
                    ? "lux.recovery.demo.pass" : "vault.recovery.failed"));
                Build();
            }
        };
        Body.Controls.Add(demo);
        y += 56;

        var note = MakeLabel(L.T("lux.recovery.note"),
            Theme.Body(10f), Theme.TextMuted, 0, y, ContentWidth);
        note.Height = 60;
        Body.Controls.Add(note);
        y += 72;
        var restore = new FlatButton
        {
            Text = L.T("vault.recovery.restore"),
            Height = 44, Kind = ButtonKind.Primary, Enabled = false
        };
        var refresh = new FlatButton { Text = L.T("vault.recovery.refresh"), Height = 44, Kind = ButtonKind.Outline };
        int buttonX = 0;
        foreach (var button in new[] { restore, refresh })
        {
            button.Width = Math.Min(ContentWidth, TextRenderer.MeasureText(button.Text, button.Font).Width + 48);
            // A button moves to a new row when it would pass ContentWidth. The buttonX > 0 check
            // keeps the first button on the current row even if it alone is too wide.
            if (buttonX > 0 && buttonX + button.Width > ContentWidth) { buttonX = 0; y += 54; }
            button.Location = new Point(buttonX, y);
            buttonX += button.Width + 10;
            Body.Controls.Add(button);
        }
        y += 56;

        var grid = new DataGridView
        {
            Location = new Point(0, y), Size = new Size(ContentWidth, 390),
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false,
            BackgroundColor = Theme.Card, BorderStyle = BorderStyle.None, AutoGenerateColumns = false,
            AllowUserToResizeRows = false
        };
        foreach (var (key, weight) in new[] { ("name", 22f), ("directory", 34f), ("type", 10f),
            ("size", 12f), ("captured", 22f), ("status", 24f) })
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = L.T("vault.recovery." + key), FillWeight = weight,
                MinimumWidth = 55, SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        // Snapshots whose original no longer exists sort first, because false orders before true.
        // Within each group the newest capture comes first.
        foreach (var snapshot in snapshots.OrderBy(s => File.Exists(s.OriginalPath)).ThenByDescending(s => s.CapturedUtc))
        {
            int row = grid.Rows.Add(Path.GetFileName(snapshot.OriginalPath),
                Path.GetDirectoryName(snapshot.OriginalPath) ?? "", Path.GetExtension(snapshot.OriginalPath),
                FormatSize(snapshot.Length), snapshot.CapturedUtc.ToLocalTime().ToString("g"),
                L.T(File.Exists(snapshot.OriginalPath) ? "lux.recovery.ondisk" : "lux.recovery.deleted"));
            // The snapshot object rides on the row's Tag so the restore handler can get it back.
            grid.Rows[row].Tag = snapshot;
            foreach (DataGridViewCell cell in grid.Rows[row].Cells)
                cell.ToolTipText = Convert.ToString(cell.Value);
        }
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.HeroNavy;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font = Theme.Body(10f, FontStyle.Bold);
        grid.ColumnHeadersHeight = 44;
        grid.DefaultCellStyle.Font = Theme.Body(10f);
        grid.RowTemplate.Height = 48;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.FromHex("#F0F6FC");
        // Nothing starts selected, so restore stays disabled until exactly one row is selected.
        grid.ClearSelection();
        grid.SelectionChanged += (_, _) => restore.Enabled = grid.SelectedRows.Count == 1;
        refresh.Click += (_, _) => Build();
        restore.Click += (_, _) =>
        {
            if (grid.SelectedRows.Count != 1 || grid.SelectedRows[0].Tag is not RansomwareRollbackManager.Snapshot snap) return;
            // Yes restores over the original path, No asks for a new location, and Cancel does
            // nothing.
            var pick = MessageBox.Show(FindForm(),
                L.T("vault.recovery.confirm", snap.OriginalPath), L.T("vault.recovery.restore"),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (pick == DialogResult.Cancel) return;
            string destination = snap.OriginalPath;
            bool overwrite = pick == DialogResult.Yes;
            if (pick == DialogResult.No)
            {
                using var saveAs = new SaveFileDialog { FileName = Path.GetFileName(destination), OverwritePrompt = true };
                if (saveAs.ShowDialog(FindForm()) != DialogResult.OK) return;
                destination = saveAs.FileName;
                // The save dialog already asked about overwriting, so overwrite is forced on.
                overwrite = true;
            }
            bool ok = _rollback?.RestoreSnapshot(snap.OriginalPath, destination, overwrite) ?? false;
            // Only a failed restore to the original path offers saving a copy elsewhere. A failed
            // "new path" restore just reports failure.
            if (!ok && pick == DialogResult.Yes)
            {
                using var saveCopy = new SaveFileDialog
                { Title = L.T("vault.recovery.save_copy"), FileName = Path.GetFileName(destination), OverwritePrompt = true };
                if (saveCopy.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    destination = saveCopy.FileName;
                    ok = _rollback?.RestoreSnapshot(snap.OriginalPath, destination, true) ?? false;
                }
            }
            MessageBox.Show(FindForm(),
                ok ? L.T("vault.recovery.success", destination) : L.T("vault.recovery.failed"),
                L.T("vault.recovery.restore"), MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        Body.Controls.Add(grid);
        // The empty-list message sits at y + 400, just below the 390-pixel grid.
        if (snapshots.Count == 0)
            Body.Controls.Add(MakeLabel(L.T("vault.recovery.empty"), Theme.Small(9f), Theme.TextMuted, 0, y + 400, ContentWidth));
        SetContentHeight(y + 450);
    }

    private void AddItemRow(int y, VaultRecord it)
    {
        // Each card is 68 pixels high, which fits the 80-pixel row step in Build.
        var card = MakeCard(0, y, ContentWidth, 68);

        // True selection checkbox (a11y).
        var selectBox = new CheckBox { Location = new Point(14, 22), Size = new Size(22, 22), FlatStyle = FlatStyle.Flat, BackColor = Theme.Card };
        // The id is copied into a local so each handler closes over its own row's id.
        string id = it.Id;
        selectBox.CheckedChanged += (_, _) =>
        {
            if (selectBox.Checked) _selected.Add(id); else _selected.Remove(id);
            // The batch buttons show only while something is checked. The IsDisposed check matters
            // because they are disposed when the list is empty.
            if (_restoreSelection is { IsDisposed: false }) _restoreSelection.Visible = _selected.Count > 0;
            if (_deleteSelection is { IsDisposed: false }) _deleteSelection.Visible = _selected.Count > 0;
            // A visibility change alters how the button bar wraps, so a reflow is queued.
            QueueReflow();
        };
        card.Controls.Add(selectBox);

        card.Controls.Add(IconBadge("lock", Theme.TextMuted, Theme.FromHex("#EEF2F8"), 42, 13, 42));
        card.Controls.Add(MakeLabel(it.DetectionName, Theme.Body(10.5f, FontStyle.Bold),
            Theme.TextDark, 98, 13));
        string size = FormatSize(it.Size);
        // Only the first 12 hex characters of the hash are shown. Shorter strings are shown whole.
        string hash = it.Sha256.Length >= 12 ? it.Sha256[..12] : it.Sha256;
        // The date is local time, for example "03 Mar 2024, 14:05". An ellipsis marks the
        // truncated hash, and the origin path is appended only when present.
        string meta = $"{it.FileName} · {size} · {it.QuarantinedUtc.ToLocalTime():dd MMM yyyy, HH:mm} · {hash}…";
        if (!string.IsNullOrEmpty(it.OriginalPath)) meta += " · " + it.OriginalPath;
        // The label is ContentWidth − 320 wide, leaving room for the two right-aligned buttons.
        card.Controls.Add(MakeLabel(meta, Theme.Small(9f),
            Theme.TextMuted, 98, 37, ContentWidth - 320));

        var delBtn = new FlatButton
        {
            Text = L.T("vault.delete"), Kind = ButtonKind.Soft, AccentColor = Theme.Red,
            Size = new Size(90, 38), Location = new Point(ContentWidth - 104, 15)
        };
        delBtn.Click += (_, _) =>
        {
            string title = L.T("vault.delete.confirm.title");
            string extra = L.T("vault.delete.confirm.body", it.FileName);
            var preview = new List<string> { it.FileName };
            using var confirm = new ConfirmDialog(title, extra, preview, L.T("vault.delete"), Theme.Red);
            if (confirm.ShowDialog(FindForm()) != DialogResult.OK) return;
            // The record is deleted only after the confirm dialog returns OK, and the whole list
            // is rebuilt afterwards.
            _vault.Delete(id);
            Build();
        };
        var restoreBtn = new FlatButton
        {
            Text = L.T("vault.restore"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
            Size = new Size(96, 38), Location = new Point(ContentWidth - 104 - 104, 15)
        };
        // A single-row restore goes through the same confirmation and result report as a batch
        // restore.
        restoreBtn.Click += (_, _) => RestoreQuarantine([id]);
        card.Controls.Add(restoreBtn);
        card.Controls.Add(delBtn);
        Body.Controls.Add(card);
    }

    private void BatchRestore()
    {
        // These buttons are visible only while something is checked, but an empty selection is
        // still answered with a message.
        if (_selected.Count == 0)
        {
            MessageBox.Show(FindForm(), L.T("vault.select_none"), L.T("vault.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        RestoreQuarantine([.. _selected]);
    }

    private void BatchDelete()
    {
        if (_selected.Count == 0)
        {
            MessageBox.Show(FindForm(), L.T("vault.select_none"), L.T("vault.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var confirm = new ConfirmDialog(L.T("vault.delete.confirm.title"),
            L.T("vault.delete_selected.confirm", _selected.Count),
            [.. _selected.Take(8)], L.T("vault.delete"), Theme.Red);
        if (confirm.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Every selected id is deleted one by one, and the screen is rebuilt once at the end.
        foreach (var id in _selected.ToList()) _vault.Delete(id);
        Build();
    }

    private static string FormatSize(long bytes)
    {
        // Thresholds are binary. For example, 1,572,864 bytes gives "1.5 MB", 2048 gives "2 KB"
        // and 1023 gives "1023 B".
        if (bytes >= 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0} KB";
        return $"{bytes} B";
    }
}
