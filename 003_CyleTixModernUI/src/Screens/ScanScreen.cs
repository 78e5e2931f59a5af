/*
 * Runs malware scans from a screen of six action tiles and two external entry points, each
 * building a ScanJob that StartScanJob hands to one background task. That task streams entries
 * from RecursiveFileEnumerator, sends each file to the engine and counts skips, failures and
 * detections in shared fields. It pushes status, progress ring, stats and detection rows back
 * through the UI marshal. It also picks the final verdict colour, reports incomplete counts to
 * telemetry and logs the run. The _scanning flag allows one scan at a time. Once a scan ends,
 * OnQuarantineAll can move the collected detections into the vault on a second background task and
 * rebuild the detections list from the files it could not handle.
 */
using System.Diagnostics;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;
using CyleTix.OfflineLicensing;
using CyleTix.Telemetry;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Scan screen: a status banner, six action tiles (file, folder, quick, drives, USB, memory),
/// a big progress ring with a STATUS readout, three stat readouts and a detections list.
/// Scans are cancellable and run on a background thread.
/// </summary>
internal sealed class ScanScreen : ScreenBase
{
    /// <summary>
    /// Scan-scope tiles; every one is enabled only while the engine is available and no scan is
    /// running (see SetButtons).
    /// </summary>
    private readonly FlatButton _btnFile;
    private readonly FlatButton _btnFolder;
    private readonly FlatButton _btnQuick;
    private readonly FlatButton _btnDrives;
    private readonly FlatButton _btnUsb;
    private readonly FlatButton _btnMemory;
    /// <summary>
    /// Cancel and quarantine share one spot on the ring card; SetButtons and ShowQuarantineButton
    /// keep them from both showing during a scan.
    /// </summary>
    private readonly FlatButton _btnCancel;
    private readonly FlatButton _btnQuarantine;
    private readonly CircularGauge _ring;
    private readonly Label _statusLabel;
    private readonly Label _filesValue;
    private readonly Label _threatsValue;
    private readonly Label _verdictValue;
    private readonly Label _detEmpty;
    private readonly Panel _detHost;

    /// <summary>
    /// Replaced by each StartScanJob; OnCancel cancels it, and OnQuarantineAll compares against it
    /// to tell whether a newer scan has started since its batch began.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because the worker's finally block clears it while UI-thread handlers read it to
    /// refuse a second scan.
    /// </summary>
    private volatile bool _scanning;
    /// <summary>
    /// Per-scan counters written by the worker task and reset at the start of each StartScanJob.
    /// </summary>
    private long _filesScanned;
    private int _threatsFound;
    private int _skipped;
    // Scan progress-event counters (resilience).
    private long _enumerated;
    private long _submitted;
    private long _dirSkipped;
    private long _failed;
    /// <summary>
    /// Skip and error tallies handed to SentryHealth.ReportScanIncomplete when the walk ends.
    /// </summary>
    private ScanIncompleteCounts _incomplete = new ScanIncompleteCounts();
    private DateTime _scanStartUtc;
    private int _detRowY;
    /// <summary>
    /// Starting value only; the constructor replaces it with the real top of the detections host,
    /// which ResetDetections and AddDetectionRow use to size the page.
    /// </summary>
    private int _detTop = 400; // anchor for the detections card
    /// <summary>
    /// Tags every vault entry and log line from the quarantine batch so they can be tied to the
    /// scan that found them.
    /// </summary>
    private string _scanId = "";
    /// <summary>
    /// Detections from the latest scan, read by OnQuarantineAll; after a batch it keeps only the
    /// files that could not be handled.
    /// </summary>
    private readonly List<ScanFileResult> _detections = new();

    /// <summary>
    /// Builds the whole layout top to bottom, each block placed from the bottom of the one above
    /// it, and disables every scan tile when the engine is unavailable at construction.
    /// </summary>
    public ScanScreen(IScanEngine engine) : base(engine)
    {
        // Read once here for the pill, banner and initial tile state; SetButtons reads it again
        // each time a scan starts or ends.
        bool ok = engine.IsEngineAvailable;

        string pillText = ok ? L.T("scan.pill.ready") : L.T("scan.engine_pill.offline");
        // A third of the content width, clamped to 160–280 px: 600 px content gives 200, 300 px
        // gives 160 and 1200 px gives 280.
        int pillWidth = Math.Min(280, Math.Max(160, ContentWidth / 3));
        var pill = new Pill
        {
            Text = pillText,
            PillColor = ok ? Theme.Green : Theme.Amber,
            Font = Draw.FitFont(pillText, Theme.Small(8.5f, FontStyle.Bold), pillWidth - 16, 7f),
            Size = new Size(pillWidth, 28),
        };
        // AddHeader returns the y coordinate below the header, where the banner starts.
        int y = AddHeader(L.T("scan.title"), null, pill);

        // Engine status banner.
        var banner = MakeCard(0, y, ContentWidth, 86, ok ? Theme.GreenSoft : Theme.AmberSoft);
        banner.Controls.Add(IconBadge(ok ? "check" : "warning", ok ? Theme.Green : Theme.Amber,
            ok ? Theme.GreenSoft : System.Drawing.Color.FromArgb(255, 244, 219), 14, 12, 42));
        var msg = MakeLabel(ok
                ? L.T("scan.database.active", DefinitionVersion.Normalize(engine.GetDefinitions()).SignatureCount.ToString("N0"))
                : L.T("scan.engine_unavailable"),
            Theme.Body(10.5f, FontStyle.Bold), ok ? Theme.TextDark : Theme.Amber,
            70, 12, ContentWidth - 100);
        // A fixed 34 px height ends the message at y 46, just above the second line placed at y
        // 50.
        msg.AutoSize = false; msg.Height = 34;
        banner.Controls.Add(msg);

        // Second line: engine unreachable, definitions older than a week, or the memory-scan scope note.
        string bannerNote;
        if (!ok)
        {
            bannerNote = L.T("scan.engine_unreachable");
        }
        else
        {
            // A Released of DateTime.MinValue skips the age check, so the scope note appears
            // instead of the stale-definitions warning.
            DateTime released = DefinitionVersion.Normalize(engine.GetDefinitions()).Released;
            bannerNote = released > DateTime.MinValue && DateTime.UtcNow - released > TimeSpan.FromDays(7)
                ? L.T("scan.definitions_old")
                : L.T("scan.memory.scope");
        }
        var sub = MakeLabel(bannerNote,
            Theme.Small(9f), Theme.TextMuted, 70, 50, ContentWidth - 100);
        sub.AutoEllipsis = true;
        banner.Controls.Add(sub);
        Body.Controls.Add(banner);
        // Banner height plus a 14 px gap; the tile grid starts here.
        int bannerBottom = y + 86 + 14;

        // Action tiles — 3 per row at every width (cells size to ContentWidth so nothing clips
        // on small windows).
        _btnFile = new FlatButton
        {
            Text = L.T("scan.btn.file"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary,
            IconName = "scan", Size = new Size(160, 44), Enabled = ok,
        };
        _btnFolder = new FlatButton
        {
            Text = L.T("scan.btn.folder"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
            Size = new Size(160, 44), Enabled = ok,
        };
        _btnQuick = new FlatButton
        {
            Text = L.T("scan.btn.quick"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            IconName = "bolt", Size = new Size(150, 44), Enabled = ok,
        };
        _btnDrives = new FlatButton
        {
            Text = L.T("scan.btn.drives"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            IconName = "scan", Size = new Size(160, 44), Enabled = ok,
        };
        _btnUsb = new FlatButton
        {
            Text = L.T("scan.btn.usb"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            IconName = "usb", Size = new Size(140, 44), Enabled = ok,
        };
        _btnMemory = new FlatButton
        {
            Text = L.T("scan.btn.memory"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            Size = new Size(150, 44), Enabled = ok,
        };
        _btnCancel = new FlatButton
        {
            Text = L.T("common.cancel"), Kind = ButtonKind.Danger, Size = new Size(120, 44),
            Enabled = false, Visible = false,
        };
        _btnQuarantine = new FlatButton
        {
            Text = L.T("scan.btn.quarantine"), Kind = ButtonKind.Primary, AccentColor = Theme.Red,
            IconName = "shield-check", Size = new Size(190, 44), Enabled = false, Visible = false,
        };

        var tiles = new[] { _btnFile, _btnFolder, _btnQuick, _btnDrives, _btnUsb, _btnMemory };
        int gap = 12;
        const int cols = 3;
        // With 700 px of content, tileW is (700 − 24) / 3 = 225.
        int tileW = (ContentWidth - gap * (cols - 1)) / cols;
        int tileH = 42;
        for (int i = 0; i < tiles.Length; i++)
        {
            // The third column takes whatever width is left, so integer rounding never leaves a
            // gap on the right: with 700 px it gets 700 − 2·237 = 226.
            tiles[i].Size = new Size(i % cols == cols - 1 ? ContentWidth - 2 * (tileW + gap) : tileW, tileH);
            // Rows sit 52 px apart (42 tile plus 10 gap); i / cols gives row 0 for the first three
            // tiles and row 1 for the rest.
            tiles[i].Location = new Point((i % cols) * (tileW + gap), bannerBottom + (i / cols) * (tileH + 10));
        }
        // Bottom of the second tile row: two 42 px tiles and one 10 px gap below bannerBottom.
        int tilesBottom = bannerBottom + 2 * tileH + 10;
        // Both buttons go in the ring card's top-right corner; their visibility flags decide which
        // one, if either, shows.
        _btnCancel.Location = new Point(ContentWidth - _btnCancel.Width - 18, 14);
        _btnQuarantine.Location = new Point(ContentWidth - _btnQuarantine.Width - 18, 14);

        _btnFile.Click += (_, _) => OnScanFile();
        _btnFolder.Click += (_, _) => OnScanFolder();
        _btnQuick.Click += (_, _) => OnQuickScan();
        _btnDrives.Click += (_, _) => OnScanDrives();
        _btnUsb.Click += (_, _) => OnScanUsb();
        _btnMemory.Click += (_, _) => OnMemoryScan();
        _btnCancel.Click += (_, _) => OnCancel();
        _btnQuarantine.Click += (_, _) => OnQuarantineAll();
        Body.Controls.Add(_btnFile);
        Body.Controls.Add(_btnFolder);
        Body.Controls.Add(_btnQuick);
        Body.Controls.Add(_btnDrives);
        Body.Controls.Add(_btnUsb);
        Body.Controls.Add(_btnMemory);

        var quickHint = MakeLabel(L.T("scan.quick_hint"), Theme.Small(8f), Theme.TextMuted, 0, tilesBottom + 6, ContentWidth - 8);
        Body.Controls.Add(quickHint);

        // Leaves room for the quick-scan hint line under the tiles.
        int ringCardY = tilesBottom + 32;
        const int ringCardH = 164;
        var ringCard = MakeCard(0, ringCardY, ContentWidth, ringCardH);
        ringCard.Controls.Add(_btnCancel);
        ringCard.Controls.Add(_btnQuarantine);
        // Big progress ring with percent readout.
        _ring = new CircularGauge
        {
            Value = 0f,
            Max = 100f,
            CenterText = "0",
            ShowPercentSign = true,
            CaptionText = L.T("scan.complete"),
            RingColor = Theme.Primary,
            CenterColor = Theme.TextDark,
            CenterFontSize = 24f,
            Size = new Size(118, 118),
            Location = new Point(16, 23),
        };
        ringCard.Controls.Add(_ring);

        int col2X = 156;
        ringCard.Controls.Add(MakeLabel(L.T("scan.status"), Theme.Small(8.5f, FontStyle.Bold), Theme.TextMuted, col2X, 18));
        _statusLabel = MakeLabel(L.T("scan.idle"), Theme.Body(10.5f, FontStyle.Regular), Theme.TextDark,
            col2X, 48, ContentWidth - 180);
        _statusLabel.AutoSize = false;
        _statusLabel.Height = 26;
        ringCard.Controls.Add(_statusLabel);

        const int statsX = 156;
        // Splits the width right of the ring into three stat columns: 700 px content gives (700 −
        // 156 − 16) / 3 = 176 px each.
        int statColumnW = (ContentWidth - statsX - 16) / 3;
        ringCard.Controls.Add(MakeLabel(L.T("scan.files_scanned"), Theme.Small(8.5f), Theme.TextMuted, statsX, 80));
        _filesValue = MakeLabel("0", Theme.Display(20f, FontStyle.Bold), Theme.TextDark, statsX, 108);
        ringCard.Controls.Add(_filesValue);

        ringCard.Controls.Add(MakeLabel(L.T("scan.threats_found"), Theme.Small(8.5f), Theme.TextMuted, statsX + statColumnW, 80));
        _threatsValue = MakeLabel("0", Theme.Display(20f, FontStyle.Bold), Theme.Red, statsX + statColumnW, 108);
        ringCard.Controls.Add(_threatsValue);

        ringCard.Controls.Add(MakeLabel(L.T("scan.session_result"), Theme.Small(8.5f), Theme.TextMuted, statsX + statColumnW * 2, 80));
        // The verdict label is width-limited to its column, because session results such as
        // quarantine summaries can be long.
        _verdictValue = MakeLabel("—", Theme.Body(13f, FontStyle.Bold), Theme.TextMuted, statsX + statColumnW * 2, 108, statColumnW - 6);
        ringCard.Controls.Add(_verdictValue);
        Body.Controls.Add(ringCard);

        // The detections heading is placed 28 px above detY, inside the 40 px gap below the ring
        // card.
        int detY = ringCardY + ringCard.Height + 40;
        _detTop = detY;
        Body.Controls.Add(MakeLabel(L.T("scan.detections"), Theme.Heading(12f, FontStyle.Bold), Theme.TextDark, 0, detY - 28));
        _detHost = new Panel { Location = new Point(0, detY), Width = ContentWidth, Height = 60, BackColor = Theme.AppBackground };
        _detEmpty = MakeLabel(L.T("scan.no_threats"), Theme.Body(9.5f), Theme.TextMuted, 2, 6);
        _detHost.Controls.Add(_detEmpty);
        Body.Controls.Add(_detHost);

        // Matches the height ResetDetections restores, so an empty detections list looks the same
        // before and after a scan.
        SetContentHeight(detY + 80);
    }

    /// <summary>
    /// Posts the route to the UI thread; unknown routes do nothing, and any exception from posting
    /// is swallowed, so a caller on another thread never sees a failure.
    /// </summary>
    public void RunDashboardAction(string route)
    {
        try
        {
            BeginInvoke(() =>
            {
                switch (route)
                {
                    case "scan:quick": OnQuickScan(); break;
                    case "scan:full": OnFullComputerScan(); break;
                    case "scan:drives": OnScanDrives(); break;
                    case "scan:custom": OnScanFolder(); break;
                    case "scan:usb": OnScanUsb(); break;
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Returns false only when a scan is already running or the engine is unavailable; otherwise it
    /// returns true once the request has been handed to a scan path.
    /// </summary>
    public bool RunExplorerTargets(IReadOnlyList<string> targets)
    {
        if (_scanning || !Engine.IsEngineAvailable) return false;
        // Sentinel for a full computer scan: it has no ScanScopeKind of its
        // own — reuse the Dashboard route's confirmation prompt.
        if (targets.Contains("::computer"))
        {
            OnFullComputerScan();
            return true;
        }
        // A single target shows its own path as the label; several show a localized count.
        string label = targets.Count == 1 ? targets[0] : L.T("scan.label.files", targets.Count);
        StartScanJob(new ScanJob
        {
            Kind = ScanScopeKind.Custom,
            Roots = targets.ToList(),
            Label = label,
        });
        return true;
    }

    /// <summary>
    /// Scans the executables of running processes; the count of processes whose path could not be
    /// read is carried to the end-of-scan coverage text and verdict.
    /// </summary>
    private void OnMemoryScan()
    {
        if (_scanning || !Engine.IsEngineAvailable) return;
        var targets = ProcessScan.Paths(out int inaccessible);
        if (targets.Count == 0)
        {
            // With nothing readable, no job starts and only the inaccessible count is reported.
            SetStatus(L.T("scan.memory.none", inaccessible));
            return;
        }
        // processScan: true switches the final summary to the memory wording and makes any skip or
        // inaccessible process count toward the attention verdict.
        StartScanJob(ScanJob.Files(targets) with { Label = L.T("scan.btn.memory") }, processScan: true, inaccessibleProcesses: inaccessible);
    }

    private void OnScanFile()
    {
        if (_scanning) return;
        using var dlg = new OpenFileDialog { Title = L.T("scan.dlg.file"), CheckFileExists = true, Multiselect = true };
        // Cancelling the dialog or selecting nothing leaves the screen unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FileNames.Length == 0) return;

        var job = ScanJob.Files(dlg.FileNames) with
        {
            Label = dlg.FileNames.Length == 1
                ? L.T("scan.label.file", Path.GetFileName(dlg.FileNames[0]))
                : L.T("scan.label.files", dlg.FileNames.Length),
        };
        StartScanJob(job);
    }

    private void OnScanFolder()
    {
        if (_scanning) return;
        // The folder job is recursive, as the dialog text and label state.
        using var dlg = new FolderBrowserDialog { Description = L.T("scan.dlg.folder_recursive") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var job = ScanJob.Folder(dlg.SelectedPath) with
        {
            Label = L.T("scan.label.folder_recursive", dlg.SelectedPath),
        };
        StartScanJob(job);
    }

    private void OnQuickScan()
    {
        if (_scanning) return;
        // The label names the landing folders only, though QuickScanRoots also adds
        // running-process executables.
        var job = ScanJob.Quick(QuickScanRoots()) with { Label = L.T("scan.label.quick", "Downloads, Desktop, Temp") };
        StartScanJob(job);
    }

    private static List<string> QuickScanRoots()
    {
        // Common malware landing zones plus temp and running-process executables.
        var roots = new List<string>();
        // Downloads and Desktop are added only when they exist under the profile; the temp path is
        // added without a check.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var name in new[] { "Downloads", "Desktop" })
        {
            var p = Path.Combine(home, name);
            if (Directory.Exists(p)) roots.Add(p);
        }
        roots.Add(Path.GetTempPath());
        // Roots here mix folders with individual executable paths; the inaccessible count is
        // dropped for quick scans.
        roots.AddRange(ProcessScan.Paths(out _));
        return roots;
    }

    /// <summary>
    /// Full Computer Scan: every fixed drive at once, one recursive job — no
    /// per-drive dialog. Gated behind an explicit confirmation, since this can
    /// run for a very long time on a large disk.
    /// </summary>
    private void OnFullComputerScan()
    {
        if (_scanning) return;
        // Only Fixed drives qualify, so removable and network drives are left to the USB and
        // drive-picker scans.
        var roots = DriveScanScope.ListSelectableDrives()
            .Where(d => d.Type == DriveType.Fixed).Select(d => d.Root).ToList();
        if (roots.Count == 0)
        {
            SetStatus(L.T("scan.drives.none_selected"));
            return;
        }
        string scope = DriveScanScope.ScopeLabel(roots);
        // Owned by the containing form so the prompt stays on top of the app; anything other than
        // Yes aborts.
        var answer = MessageBox.Show(FindForm(), L.T("scan.full.confirm", scope),
            L.T("scan.full.confirm_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (answer != DialogResult.Yes) return;

        var job = ScanJob.FullComputer(roots) with { Label = L.T("scan.label.full", scope) };
        StartScanJob(job);
    }

    private void OnCancel()
    {
        // Disabled at once so repeated clicks do nothing; the worker loop sets the final verdict
        // once it notices the token.
        UI(() => _btnCancel.Enabled = false);
        // Two-layer cancel: the CTS stops the worker loop between files,
        // RequestCancelScan stops the engine inside its current item.
        try { _cts?.Cancel(); } catch { }
        // Each layer is wrapped separately so a failing engine call cannot stop the token from
        // being cancelled, or the other way round.
        try { Engine.RequestCancelScan(); } catch { }
        SetStatus(L.T("scan.cancelling"));
        SetSessionResult(L.T("scan.result.cancelling"), Theme.Amber);
    }

    private void OnScanDrives()
    {
        if (_scanning) return;
        using var dlg = new DrivePickerDialog();
        // The status is set the same way whether the dialog was cancelled or confirmed with no
        // drives.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.SelectedRoots.Count == 0)
        {
            SetStatus(L.T("scan.drives.none_selected"));
            return;
        }
        var roots = dlg.SelectedRoots.ToList();
        string label = DriveScanScope.ScopeLabel(roots);
        var job = ScanJob.Drives(roots, label) with { Label = L.T("scan.label.drives_recursive", label) };
        StartScanJob(job);
    }

    private void OnScanUsb()
    {
        if (_scanning) return;
        var roots = RemovableDrives();
        if (roots.Count == 0)
        {
            SetStatus(L.T("scan.usb.none"));
            return;
        }
        string label = DriveScanScope.ScopeLabel(roots);
        var job = ScanJob.Usb(roots, label) with { Label = L.T("scan.label.usb_recursive", label) };
        StartScanJob(job);
    }

    /// <summary>
    /// Lists ready removable drive roots; the inner catch drops only a drive that throws while
    /// being queried, and the outer catch turns a failing drive enumeration into an empty list.
    /// </summary>
    private static List<string> RemovableDrives()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try { if (d.DriveType == DriveType.Removable && d.IsReady) list.Add(d.RootDirectory.FullName); } catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Single entry point for every scan: checks the gates, resets per-scan state on the calling
    /// thread, then runs the walk on a pool thread that reports only through UI().
    /// </summary>
    private void StartScanJob(ScanJob job, bool processScan = false, int inaccessibleProcesses = 0)
    {
        if (_scanning) return;
        // A dead pipe makes every scan complete "clean" — refuse up front so a
        // wrong verdict cannot be recorded as a real one.
        if (!Engine.IsEngineAvailable)
        {
            SetStatus(L.T("scan.cannot_scan"));
            return;
        }
        // An empty root list ends here with the same "none selected" status the drive paths use.
        if (job.Roots.Count == 0)
        {
            SetStatus(L.T("scan.drives.none_selected"));
            return;
        }

        _scanning = true;
        // All counters and the detection list are reset before the worker starts, so it never sees
        // values from the previous scan.
        _filesScanned = 0; _threatsFound = 0; _skipped = 0;
        _incomplete = new ScanIncompleteCounts();
        _enumerated = 0; _submitted = 0; _dirSkipped = 0; _failed = 0;
        _scanStartUtc = DateTime.UtcNow;
        _detRowY = 0;
        // Second-resolution timestamp; used as the scan tag for quarantine entries and logs.
        _scanId = "scan-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        _detections.Clear();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        SetButtons(scanning: true);
        ResetDetections();
        UpdateStats(0, 0);
        SetSessionResult(L.T("scan.result.scanning"), Theme.TextMuted);
        UpdateRing(0);

        // Capped recursive jobs name their cap, uncapped recursive jobs say full, and
        // non-recursive jobs say files only.
        string scopeDetail = job.Recursive
            ? job.MaxFiles.HasValue ? L.T("scan.scope.capped_recursive", job.MaxFiles.Value) : L.T("scan.scope.full_recursive")
            : L.T("scan.scope.files_only");
        SetStatus(L.T("scan.starting_stream", job.Label, scopeDetail));

        // One walk with skip-rows, per-file status + progress + live detections
        // on UI marshal, cancel checked between files (stream, never buffer the whole list).
        _ = Task.Run(() =>
        {
            // Highest percentage shown so far, kept so the ring never moves backward.
            int pct = 0;
            // "Needs your attention" is paused protection, a fully ineligible
            // scan, or a broken pipe - never an ordinary per-file miss.
            bool needsAttention = false;
            try
            {
                // USB jobs first inspect each root's autorun entry and recover shortcut-hidden
                // documents, then run the same file walk as other scopes; cancelling stops between
                // roots.
                if (job.Kind == ScanScopeKind.Usb)
                {
                    foreach (var root in job.Roots)
                    {
                        token.ThrowIfCancellationRequested();
                        var usb = UsbVaccineHelper.InspectAutorun(root);
                        int healed = UsbVaccineHelper.HealShortcutDocuments(root, usb.Suspicious);
                        ActivityLogProvider.Log(
                            usb.Suspicious ? "Warning" : "Info",
                            "USB",
                            $"USB scan: autorun suspicious={usb.Suspicious}; documents recovered={healed}",
                            detail: root);
                    }
                }

                // Running-process executables ride the same recursive pipeline
                // as named folders, with their own counters.
                var opts = job.ToEnumOptions();
                // Only Processes jobs load the process list, so other jobs skip the per-process
                // bookkeeping.
                var processTargets = job.Kind == ScanScopeKind.Processes
                    ? ProcessScan.Paths(out _)
                    : Array.Empty<string>();
                var processSet = new HashSet<string>(processTargets, StringComparer.OrdinalIgnoreCase);
                // Adding a path to this set succeeds only once, so a process path reached twice is
                // counted once as blocked or failed.
                var processesScanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int processesBlocked = 0, processesFailed = 0;

                foreach (var item in RecursiveFileEnumerator.Enumerate(job.Roots, opts, token))
                {
                    // Cancellation is also checked inside the enumerator; this check stops the
                    // loop before the next item is handled.
                    if (token.IsCancellationRequested) break;
                    if (item.Kind == RecursiveFileEnumerator.EntryKind.DirectorySkipped)
                    {
                        _dirSkipped++;
                        _skipped++;
                        _incomplete.AddSkipped();
                        Log($"dir-skip '{item.Path}': {item.Reason}");
                        // Status updates on the 1st, 26th, 51st skipped directory and so on, so a
                        // tree full of denied folders does not flood the label.
                        if (_dirSkipped % 25 == 1)
                            SetStatus(L.T("scan.dir_skipped_status", _dirSkipped, item.Path));
                        continue;
                    }
                    if (item.Kind == RecursiveFileEnumerator.EntryKind.FileSkipped)
                    {
                        _skipped++;
                        Log($"file-skip '{item.Path}': {item.Reason}");
                        continue;
                    }

                    // Counts every file entry that reached this point, even ones later dropped as
                    // vanished or excluded; the capped and file-only progress formulas use this
                    // count.
                    _enumerated++;
                    var path = item.Path;
                    // A file can disappear between enumeration and scanning; it counts as skipped,
                    // not failed.
                    if (!File.Exists(path)) { _skipped++; Log($"vanished '{path}'"); continue; }
                    if (ScanPreferenceStore.IsExcluded(path))
                    {
                        _skipped++;
                        Log($"exclusion '{path}'");
                        continue;
                    }
                    _submitted++;
                    SetStatus(L.T("scan.scanning", path));
                    var result = Engine.ScanItem(path);
                    if (processSet.Contains(path) && processesScanned.Add(path))
                    {
                        if (result.Detected) processesBlocked++;
                        if (!string.IsNullOrEmpty(result.Error)) processesFailed++;
                    }
                    // A bad filename, permission change or unreadable sample is
                    // local to the file; only engine-wide trouble needs attention.
                    if (!Engine.IsEngineAvailable ||
                        result.Verdict is "ERROR_KERNEL" or "UNAVAILABLE" or "TIMEOUT" ||
                        result.Error.Contains("pipe", StringComparison.OrdinalIgnoreCase) ||
                        result.Error.Contains("engine offline", StringComparison.OrdinalIgnoreCase))
                    {
                        needsAttention = true;
                    }
                    // Counts failed files too; the memory summary later subtracts _failed to get
                    // the files actually checked.
                    _filesScanned++;
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        // A per-file error counts as both skipped and failed and adds to the
                        // telemetry error tally, but is never shown as a detection.
                        _skipped++; _failed++;
                        _incomplete.AddError(result.Error);
                        Log($"failed '{path}': {result.Error}");
                    }
                    else if (result.Detected)
                    {
                        _threatsFound++;
                        _detections.Add(result);
                        AddDetectionRow(result);
                        ActivityLogProvider.Log("Detection", "Scan", "Detected " + result.ThreatName, result.Path);
                        var hit = new ThreatHit(result.ThreatName, result.Path, ThreatAction.Review, DetectionSource.Signature, 0);
                        // The notification is marshalled to the UI thread; nothing happens if the
                        // screen is not hosted in a MainForm.
                        UI(() => (FindForm() as MainForm)?.NotifyDetection(hit));
                    }
                    UpdateStats(_filesScanned, _threatsFound);
                    int next;
                    // A cap of 500 with 250 files enumerated gives 250·99/500 = 49; the 99 ceiling
                    // leaves 100 for the end of the scan.
                    if (job.MaxFiles is > 0)
                        next = (int)Math.Clamp(_enumerated * 99 / job.MaxFiles.Value, 1, 99);
                    else if (!job.Recursive && job.Roots.Count > 0)
                        next = (int)Math.Clamp(_enumerated * 99 / Math.Max(1, job.Roots.Count), 1, 99);
                    else
                    {
                        // Approaching 95%, never reaching it: throughput varies wildly by
                        // machine, so the ring reports progress rather than a fake estimate.
                        double scaleCount = job.Kind is ScanScopeKind.Folder or ScanScopeKind.Custom
                            ? 25_000
                            : 2_500;
                        // The curve is 1 + 94·(1 − e^(−n/scaleCount)), which rises quickly at first
                        // and then flattens. With scaleCount 25,000, 25,000 files gives 1 +
                        // 94·0.632 ≈ 60%, and 100,000 files gives ≈ 93%. The clamp allows 95, but
                        // the formula never quite reaches it.
                        next = Math.Clamp(1 + (int)Math.Round(
                            94.0 * (1.0 - Math.Exp(-((double)_filesScanned) / scaleCount))), 1, 95);
                    }
                    // Keeps the ring from dropping when a formula briefly yields less than the
                    // value already shown.
                    pct = Math.Max(pct, next);
                    UpdateRing(pct);
                }

                bool cancelled = token.IsCancellationRequested;
                // ResultKey picks the verdict from threats, cancellation and the attention flag;
                // process scans also raise attention for any skipped file or unreadable process.
                string resultKey = ScanDisplay.ResultKey(_threatsFound, cancelled, needsAttention ||
                    (processScan && (_skipped > 0 || inaccessibleProcesses > 0)));
                // Clean maps to green and threats to red; every other key, such as cancelled or
                // needs attention, maps to amber.
                var colour = resultKey == "scan.result.clean" ? Theme.Green
                    : resultKey == "scan.result.threats" ? Theme.Red : Theme.Amber;
                SetSessionResult(L.T(resultKey), colour);
                int sec = Math.Max(0, (int)(DateTime.UtcNow - _scanStartUtc).TotalSeconds);
                string doneLabel = ScanDisplay.Summary(_filesScanned, _skipped, _threatsFound, sec);
                // A cancelled scan replaces the normal summary with the cancelled wording.
                if (cancelled) doneLabel = L.T("scan.cancelled_summary", _filesScanned, _threatsFound);
                if (job.Kind == ScanScopeKind.Processes)
                    doneLabel += "  " + L.T("scan.processes.result", processesScanned.Count, processesBlocked, processesFailed);
                // Memory scans rebuild the label from scratch, discarding the lines above and
                // appending the cancel note themselves.
                if (processScan)
                {
                    doneLabel = L.T("scan.memory.result", _filesScanned - _failed, _threatsFound) + " " +
                        L.T("scan.memory.coverage", inaccessibleProcesses, _skipped) +
                        (cancelled ? " " + L.T("scan.cancelled_summary", _filesScanned, _threatsFound) : "");
                }
                SetStatus(doneLabel);
                // A cancelled scan leaves the ring where it stopped; a finished one jumps to 100.
                UpdateRing(cancelled ? pct : 100);
                SentryHealth.ReportScanIncomplete(job.Kind.ToString(), _incomplete);
                ActivityLogProvider.Log(
                    "Info",
                    "Scan",
                    (cancelled ? "Scan cancelled" : "Scan completed") + " — " + job.Label,
                    ScanDisplay.Summary(_filesScanned, _skipped, _threatsFound, sec),
                    _filesScanned);
            }
            catch (Exception ex)
            {
                // Any exception escaping the walk, including the cancellation thrown from the USB
                // loop, lands here and shows the errors verdict.
                Log($"scan loop failed: {ex}");
                SetSessionResult(L.T("scan.result.errors"), Theme.Amber);
                SetStatus(L.T("scan.failed"));
            }
            finally
            {
                // Runs on every path that reaches the task body, so the screen is never stuck in
                // scanning mode after a failure.
                _scanning = false;
                SetButtons(scanning: false);
                // Offered only when the scan found threats and the detection list holds them.
                ShowQuarantineButton(_threatsFound > 0 && _detections.Count > 0);
            }
        }, token);
    }

    // UI-thread marshal that survives the form closing mid-scan.
    private void UI(Action a)
    {
        // Checked first because updates from the worker can arrive after the screen is disposed; a
        // race that slips past is caught below.
        if (IsDisposed) return;
        // BeginInvoke queues the action without waiting, so the worker keeps scanning while the UI
        // catches up; calls already on the UI thread run straight away.
        try { if (InvokeRequired) BeginInvoke(a); else a(); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void SetStatus(string text) => UI(() => _statusLabel.Text = text);

    private void UpdateRing(int percent)
    {
        UI(() =>
        {
            // Clamped to 0–100 so the gauge and its centre number always agree.
            int v = Math.Max(0, Math.Min(100, percent));
            _ring.Value = v;
            _ring.CenterText = v.ToString();
            _ring.Invalidate();
        });
    }

    private void UpdateStats(long files, int threats)
    {
        UI(() =>
        {
            _filesValue.Text = files.ToString("N0");
            _threatsValue.Text = threats.ToString();
        });
    }

    private void SetSessionResult(string text, System.Drawing.Color color)
    {
        UI(() =>
        {
            _verdictValue.Text = text;
            _verdictValue.ForeColor = color;
        });
    }

    private void SetButtons(bool scanning)
    {
        UI(() =>
        {
            // Re-reads engine availability so tiles stay disabled after a scan if the engine went
            // down during it.
            bool ok = Engine.IsEngineAvailable;
            _btnFile.Enabled = ok && !scanning;
            _btnFolder.Enabled = ok && !scanning;
            _btnQuick.Enabled = ok && !scanning;
            _btnDrives.Enabled = ok && !scanning;
            _btnUsb.Enabled = ok && !scanning;
            _btnMemory.Enabled = ok && !scanning;
            _btnCancel.Enabled = scanning;
            _btnCancel.Visible = scanning;
            // The quarantine button is only hidden here; after a scan ShowQuarantineButton decides
            // whether it reappears.
            if (scanning)
            {
                _btnQuarantine.Visible = false; _btnQuarantine.Enabled = false;
            }
        });
    }

    private void ShowQuarantineButton(bool show)
    {
        UI(() =>
        {
            _btnQuarantine.Visible = show;
            _btnQuarantine.Enabled = show;
        });
    }

    /// <summary>
    /// Quarantine-all moves each detected file into the vault one at a time and
    /// reports what actually happened, per file: a file can be locked, already
    /// gone, or owned by Windows antivirus. Files that could not be handled stay
    /// in the detections list.
    /// </summary>
    private void OnQuarantineAll()
    {
        // Refused while a scan runs, so the batch works on a complete detection list.
        if (_scanning) return;
        // Deduplicate by resolved path, preserving order — the same physical
        // file can appear more than once in _detections.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new List<ScanFileResult>();
        foreach (var d in _detections)
        {
            string key;
            // If the path cannot be resolved the raw path is the key; a null or empty path gives
            // an empty key and the entry is dropped.
            try { key = Path.GetFullPath(d.Path); } catch { key = d.Path ?? ""; }
            if (key.Length == 0 || !seen.Add(key)) continue;
            pending.Add(d);
        }
        // Nothing left to move, so the button is hidden and no batch starts.
        if (pending.Count == 0) { ShowQuarantineButton(false); return; }
        int total = pending.Count;
        UI(() => _btnQuarantine.Enabled = false);
        SetSessionResult(L.T("scan.quarantine.progress", 0, total), Theme.Amber);
        SetStatus(L.T("scan.quarantine.progress", 0, total));
        // Captured so the UI step at the end can tell whether a new scan has replaced _cts while
        // the batch ran.
        var batchCts = _cts;
        _ = Task.Run(() =>
        {
            // Pause the GUI's own real-time shield for the whole batch so its
            // watcher never holds a file while it is being moved.
            var shield = GuiRealtimeShield.Current;
            // Pause failures are ignored; the batch runs either way, and the finally below resumes
            // the shield.
            try { shield?.Pause(); } catch { }
            var vault = new QuarantineVaultProvider();
            int quarantined = 0, pendingRestart = 0, already = 0, failed = 0, winAv = 0;
            var remaining = new List<ScanFileResult>();
            var sw = Stopwatch.StartNew();
            // Cumulative wall budget for this whole batch. Once it is spent, the
            // remaining files are scheduled for removal on restart instead.
            var budget = TimeSpan.FromSeconds(45);
            int done = 0;
            try
            {
                foreach (var d in pending)
                {
                    done++;
                    // Status updates on files 1, 4, 7 and so on, plus the last one: a batch of 5
                    // reports at 1, 4 and 5.
                    if (done % 3 == 1 || done == total)
                    {
                        // Copied into a local so the queued status text keeps the number for this
                        // file.
                        int p = done;
                        SetStatus(L.T("scan.quarantine.progress", p, total));
                    }
                    QuarantineActionResult r;
                    try
                    {
                        // Once 45 s have passed in total, each remaining file is scheduled for
                        // removal on restart instead of moved now.
                        r = sw.Elapsed > budget
                            ? vault.QuarantineForRestart(d.Path, d.ThreatName, d.Verdict, _scanId)
                            : vault.QuarantineAndRemove(d.Path, d.ThreatName, d.Verdict, _scanId);
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception becomes a Failed result carrying the exception type
                        // and message, so one bad file does not end the batch.
                        r = new QuarantineActionResult(QuarantineOutcome.Failed, null,
                            ex.GetType().Name + ": " + ex.Message);
                    }
                    switch (r.Outcome)
                    {
                        case QuarantineOutcome.Quarantined: quarantined++; break;
                        case QuarantineOutcome.PendingRemoval: pendingRestart++; break;
                        // A file that was already gone and a skipped file both count as already
                        // handled and leave the list.
                        case QuarantineOutcome.AlreadyRemoved:
                        case QuarantineOutcome.Skipped: already++; break;
                        // Files held by Windows antivirus stay in the detections list and get
                        // their own count and warning.
                        case QuarantineOutcome.WindowsAntivirusOwned:
                            winAv++; remaining.Add(d);
                            ActivityLogProvider.Log("Warning", "Vault", "Windows antivirus-owned (not CyleTix quarantine): " + Path.GetFileName(d.Path) + " — " + r.Reason, d.Path);
                            break;
                        // Every other outcome counts as failed and the file stays listed.
                        default:
                            failed++; remaining.Add(d);
                            ActivityLogProvider.Log("Warning", "Vault", "Quarantine failed: " + Path.GetFileName(d.Path) + " — " + r.Reason, d.Path);
                            break;
                    }
                }
            }
            finally
            {
                try { shield?.Resume(); } catch { }
            }
            ActivityLogProvider.Log("Info", "Vault",
                $"Quarantine action — {quarantined} quarantined, {pendingRestart} on-restart, {already} already-gone, " +
                $"{failed} failed, {winAv} Windows-AV-owned ({sw.ElapsedMilliseconds} ms)",
                "scan " + _scanId, quarantined + pendingRestart);
            UI(() =>
            {
                // If a new scan started during the batch, its detection list is left alone and
                // this batch's results are not shown.
                if (!ReferenceEquals(_cts, batchCts)) return;
                _detections.Clear();
                _detections.AddRange(remaining);
                DisposeAndClearControls(_detHost.Controls);
                _detRowY = 0;
                // The empty label is re-added by default and removed again below when files
                // remain, so the host never shows both.
                _detHost.Controls.Add(_detEmpty);
                _detEmpty.Location = new Point(2, 6);
                if (_detHost.Controls.Contains(_detEmpty) && remaining.Count > 0)
                    _detHost.Controls.Remove(_detEmpty);
                foreach (var d in remaining) AddDetectionRow(d);
                // The threat count now shows only the files still needing action.
                _threatsFound = remaining.Count;
                UpdateStats(_filesScanned, _threatsFound);

                var message = winAv > 0
                    ? L.T("scan.quarantine.summary3", quarantined, pendingRestart, already, failed, winAv)
                    : L.T("scan.quarantine.summary2", quarantined, pendingRestart, already, failed);
                // Amber when any file failed or is owned by Windows antivirus, green otherwise.
                SetSessionResult(message, failed > 0 || winAv > 0 ? Theme.Amber : Theme.Green);
                SetStatus(message);
                // The button reappears only when files are left, letting the user retry them.
                ShowQuarantineButton(remaining.Count > 0);
            });
        });
    }

    /// <summary>
    /// Disposes every row, restores the 60 px empty state and shrinks the page back to the size set
    /// in the constructor.
    /// </summary>
    private void ResetDetections()
    {
        UI(() =>
        {
            DisposeAndClearControls(_detHost.Controls);
            _detHost.Height = 60;
            _detEmpty.Location = new Point(2, 6);
            _detHost.Controls.Add(_detEmpty);
            SetContentHeight(_detTop + 80);
        });
    }

    /// <summary>
    /// Appends one 50 px card per detection on an 8 px gap, so rows sit 58 px apart; three rows
    /// give a 174 px host and a page height of _detTop + 198.
    /// </summary>
    private void AddDetectionRow(ScanFileResult r)
    {
        UI(() =>
        {
            // Removed only on the first row; later rows find it gone.
            if (_detHost.Controls.Contains(_detEmpty)) _detHost.Controls.Remove(_detEmpty);
            var row = MakeCard(0, _detRowY, ContentWidth, 50);
            row.Controls.Add(IconBadge("warning", Theme.Red, Theme.RedSoft, 12, 8, 34));
            // Falls back to the verdict when the engine reported no threat name.
            row.Controls.Add(MakeLabel(string.IsNullOrEmpty(r.ThreatName) ? r.Verdict : r.ThreatName,
                Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 58, 8));
            // Width is ContentWidth − 230 so the path label stops short of the status pill placed
            // at ContentWidth − 106.
            row.Controls.Add(MakeLabel(r.Path, Theme.Mono(8.5f), Theme.TextMuted, 58, 28, ContentWidth - 230));
            var pill = new Pill
            {
                Text = L.T("scan.detected"),
                PillColor = Theme.RedSoft, PillText = Theme.Red,
                Font = Theme.Small(8.5f, FontStyle.Bold),
                Size = new Size(92, 26),
                Location = new Point(ContentWidth - 106, 12),
            };
            row.Controls.Add(pill);
            _detHost.Controls.Add(row);
            _detRowY += 58;
            _detHost.Height = Math.Max(60, _detRowY);
            SetContentHeight(_detTop + _detHost.Height + 24);
        });
    }

    /// <summary>
    /// Diagnostic lines go to standard error with a "[scan-ui]" prefix, not to the activity log.
    /// </summary>
    private static void Log(string m) =>
        Console.Error.WriteLine("[scan-ui] " + m);
}
