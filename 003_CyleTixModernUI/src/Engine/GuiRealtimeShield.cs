using System.Collections.Concurrent;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// User-mode real-time protection. Tries <see cref="FileThreatInspector"/> first, then
/// falls back to the engine hash DB + YARA rules so WannaCry/Eicar are always caught.
/// </summary>
public sealed class GuiRealtimeShield : IDisposable
{
    public const string FileShieldKey = "rt.fileShield";
    public const string UsbScanKey = "rt.usbScan";

    private readonly FileThreatInspector _inspector = new();
    private readonly RansomwareRollbackManager _rollback = new();
    private readonly IScanEngine _engine;
    private readonly Action<ThreatHit>? _onDetection;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// The queue holds at most 2,000 paths. TryAdd fails once it is full, so Enqueue never blocks
    /// the watcher callback thread.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>(), boundedCapacity: 2_000);
    // A single burst (e.g. pip unpacking a wheel) can emit thousands of events; without a cap
    // memory grows without bound. 2,000 covers normal workloads; extra events are dropped safely.
    private readonly ConcurrentDictionary<string, byte> _inflight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each path to the UTC ticks when its scan finished. Enqueue uses it to ignore events for
    /// that path for RecentSuppressMs afterwards, since the worker's own reads and a writer's last
    /// flushes fire events too.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _recentDoneUtcTicks = new(StringComparer.OrdinalIgnoreCase);
    private const int RecentSuppressMs = 2500;

    // Drop counter: logged on the first drop and every 50th after that, so a flood of saves
    // can't grow an event log and can't balloon memory (each drop just bumps an integer).
    private const int DroppedEventLogInterval = 50;
    /// <summary>
    /// This is incremented with Interlocked because FileSystemWatcher events can arrive on several
    /// thread-pool threads at once.
    /// </summary>
    private long _droppedForFullQueue;
    /// <summary>
    /// Re-entrancy flag for CheckExternalDrives. It is 1 while a poll runs, so an overlapping timer
    /// tick returns at once.
    /// </summary>
    private int _driveCheckRunning;
    private readonly object _watcherGate = new();
    private DriveArrivalTracker _driveTracker = new();
    private Thread? _worker;
    private System.Threading.Timer? _driveTimer;
    private System.Threading.Timer? _serviceTimer;
    private volatile bool _running;
    private volatile bool _disposed;
    private volatile bool _paused;
    /// <summary>
    /// Starts as true, so the first service poll after launch is not mistaken for a restart.
    /// </summary>
    private bool _serviceWasRunning = true;
    public IReadOnlyList<string> WatchedRoots { get; private set; } = Array.Empty<string>();
    public event Action<string, string>? DriveArrived;

    public long FilesScanned { get; private set; }
    public int Detections { get; private set; }
    public DateTime LastActivityUtc { get; private set; }
    public bool Running => _running;
    // Files waiting because the real engine is still loading. They are RE-QUEUED here
    // (not just scanned) so a threat queued during startup — e.g. an EICAR dropped
    // while the app launches — is not silently missed just because the engine wasn't ready yet.
    private readonly ConcurrentDictionary<string, long> _waitingForEngine = new(StringComparer.OrdinalIgnoreCase);
    public RansomwareRollbackManager Rollback => _rollback;

    public static bool FileShieldEnabled => GuiLocalSettings.GetBool(FileShieldKey, true);
    public static bool UsbScanEnabled => GuiLocalSettings.GetBool(UsbScanKey, true);
    public static bool EmailScannerEnabled => GuiLocalSettings.GetBool("prot.email", true);
    public static GuiRealtimeShield? Current { get; private set; }
    /// <summary>
    /// File analysis runs if any one of the four protections is on. The shield stops only when all
    /// of them are off.
    /// </summary>
    private static bool FileAnalysisEnabled => FileShieldEnabled ||
        EmailScannerEnabled || new NetworkProtectionStatusProvider().DownloadIntelEnabled ||
        new NetworkProtectionStatusProvider().AiGuardEnabled;

    public GuiRealtimeShield(IScanEngine engine, Action<ThreatHit>? onDetection = null)
    {
        _engine = engine;
        _onDetection = onDetection;
        // Current always points to the most recently constructed shield.
        Current = this;
    }

    public void Start()
    {
        // Security monitors are independent of file analysis and must survive the file-shield
        // toggle. Starting them here (before the gates below, which return early)
        // is what still guards the pipe after every file protection is switched off.
        NetworkProtectionStatusProvider.EnsureMonitorStarted();
        // Start is idempotent: a running or disposed shield is left as it is.
        if (_running || _disposed) return;
        if (!FileAnalysisEnabled) return;
        try
        {
            _running = true;
            // The service timer is created once and survives Stop. It first fires after 10 s and
            // then every 10 s, so it can call Start again later.
            _serviceTimer ??= new System.Threading.Timer(_ => RecoverAfterServiceRestart(), null, 10_000, 10_000);
            _ = Task.Run(CloudHashClient.InspectStartupAsync);
            // Stop does not end the worker thread. It idles, so a restart reuses it instead of
            // creating a second consumer.
            if (_worker?.IsAlive != true)
            {
                _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "CyleTix-RT-Shield" };
                _worker.Start();
            }

            foreach (var path in ResolveRoots())
                AddWatcher(path);

            if (UsbScanEnabled)
                _driveTimer = new System.Threading.Timer(_ => CheckExternalDrives(), null, 3_000, 5_000);

            WatchedRoots = _watchers.Select(w => w.Path).ToArray();
            try { ActivityLogProvider.Log("Info", "Shield", "Real-time file shield started (user-mode)",
                string.Join(", ", WatchedRoots), 0); } catch { }
        }
        catch { }
    }

    private void RecoverAfterServiceRestart()
    {
        try
        {
            using var service = new System.ServiceProcess.ServiceController("BrinoZo");
            bool running = service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            // A restart is the move from not running to running between two polls.
            bool restarted = running && !_serviceWasRunning;
            // The state is recorded before the gates below. A transition is still tracked while
            // analysis is disabled and is not reported twice.
            _serviceWasRunning = running;
            if (_disposed || !FileAnalysisEnabled) return;
            if (!_running)
            {
                Start();
                return;
            }
            // Watchers are rebuilt only after a real service restart, and never while a manual
            // scan has them paused.
            if (!restarted || _paused) return;
            lock (_watcherGate)
            {
                foreach (var watcher in _watchers)
                {
                    try { watcher.Dispose(); } catch { }
                }
                _watchers.Clear();
                foreach (var path in ResolveRoots())
                    AddWatcher(path, protectFromRansomware: false);
                WatchedRoots = _watchers.Select(w => w.Path).ToArray();
            }
            try { ActivityLogProvider.Log("Info", "Shield", "Real-time file shield restarted after service restart",
                string.Join(", ", WatchedRoots), 0); } catch { }
        }
        catch { }
    }

    public void Stop()
    {
        _running = false;
        try { _driveTimer?.Dispose(); } catch { }
        foreach (var w in _watchers)
        {
            try { w.EnableRaisingEvents = false; w.Dispose(); }
            catch { }
        }
        _watchers.Clear();
        // The drives that the stopped watchers covered count as new again on the next Start.
        _driveTracker = new();

        // Discard queued, not-yet-scanned files so they are not left pending
        // after the shield has been stopped.
        while (_queue.TryTake(out var pending))
            _inflight.TryRemove(pending, out _);
    }

    /// <summary>
    /// Only a DeferredEngine can be "still loading". Any other engine is treated as ready or
    /// unavailable, never as pending.
    /// </summary>
    private bool EngineStillLoading => _engine is DeferredEngine d && !d.RealEngineReady && d.IsStarting;

    internal static string? MatchHashRulesWithoutEngine(string path, string? engineDirectory = null)
    {
        // With no directory given, the hash rules are read from
        // <CommonApplicationData>\CyleTix\engine.
        var directory = engineDirectory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "CyleTix", "engine");
        return BrinoZo.CyleTixHashRules.MatchFile(path, directory, message => System.Diagnostics.Trace.WriteLine(message));
    }

    /// <summary>Pause watchers (while a manual scan runs) without locking anything.</summary>
    public void Pause()
    {
        // The flag is set before the watchers are disabled, so events already in flight are
        // rejected by Enqueue.
        _paused = true;
        try { foreach (var w in _watchers) w.EnableRaisingEvents = false; }
        catch { }
    }

    public void Resume()
    {
        try
        {
            if (_running) foreach (var w in _watchers) w.EnableRaisingEvents = true;
        }
        catch { }
        // The flag is cleared only after the watchers are re-enabled. If the shield was stopped
        // meanwhile, they stay off.
        _paused = false;
    }

    public void ApplySetting()
    {
        if (FileAnalysisEnabled && !_running)
            Start();
        else if (!FileAnalysisEnabled && _running)
            Stop();
    }

    private static IEnumerable<string> ResolveRoots()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var d in new[] { "Downloads", "Desktop", "Documents" })
        {
            var p = Path.Combine(profile, d);
            if (Directory.Exists(p)) yield return p;
        }

        var temp = Path.GetTempPath();
        if (Directory.Exists(temp)) yield return temp;

        // A semicolon-separated list. Blank entries and folders that do not exist are skipped.
        var extra = Environment.GetEnvironmentVariable("CYLETIX_RT_WATCH_DIR") ?? "";
        foreach (var p in extra.Split(';'))
        {
            var t = p.Trim();
            if (t != "" && Directory.Exists(t)) yield return t;
        }
    }

    private void AddWatcher(string root, bool inspectExisting = false, bool protectFromRansomware = true)
    {
        try
        {
            // The same root, compared case-insensitively, is never watched twice.
            if (_watchers.Any(w => string.Equals(root, w.Path, StringComparison.OrdinalIgnoreCase))) return;
            // Temp is never put under rollback protection, even when it is a watched root.
            if (protectFromRansomware &&
                new NetworkProtectionStatusProvider().AiGuardEnabled &&
                !root.Equals(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                _rollback.ProtectFolder(root);
            var w = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            w.Created += (_, e) => Enqueue(e.FullPath, "CREATE");
            w.Changed += (_, e) => Enqueue(e.FullPath, "WRITE");
            w.Renamed += (_, e) =>
            {
                if (new NetworkProtectionStatusProvider().AiGuardEnabled)
                    _rollback.ObserveChange(e.FullPath, e.OldFullPath);
                Enqueue(e.FullPath, "RENAME");
            };
            // Deleted files are only reported to rollback and logged. They are never queued, since
            // there is nothing left to scan.
            w.Deleted += (_, e) =>
            {
                if (new NetworkProtectionStatusProvider().AiGuardEnabled)
                    _rollback.ObserveChange(e.FullPath);
                try { ActivityLogProvider.Log("Info", "Shield", "Real-time observe DELETE", e.FullPath, 0); }
                catch { }
            };
            w.EnableRaisingEvents = true;
            _watchers.Add(w);
        }
        catch { }
    }

    private void Enqueue(string path, string op = "EVENT")
    {
        try
        {
            if (!_running || _paused || string.IsNullOrEmpty(path)) return;
            if (!FileAnalysisEnabled) return;
            if (CyleTix.Detection.ScriptInspectionPolicy.IsDevelopmentPath(path)) return;
            if (AppPaths.IsExcludedFromScan(path)) return;
            // The rollback observer sees every change, including directories, before the directory
            // filter below.
            if (new NetworkProtectionStatusProvider().AiGuardEnabled)
                _rollback.ObserveChange(path);
            if (Directory.Exists(path)) return;
            if (_recentDoneUtcTicks.TryGetValue(path, out var doneTicks))
            {
                var since = DateTime.UtcNow.Ticks - doneTicks;
                if (since < TimeSpan.FromMilliseconds(RecentSuppressMs).Ticks)
                    return; // just inspected — skip the duplicate event
            }
            // Already pending? Files are often written in many chunks (each = one Changed event),
            // so skip duplicates instead of re-scanning the same half-written file.
            if (!_inflight.TryAdd(path, 0)) return;
            try
            {
                ActivityLogProvider.Log("Info", "Shield",
                    "Real-time observe " + op,
                    path, 0);
            }
            catch { }
            // Bounded queue is full (burst of many new files). Drop further events instead
            // of growing without limit — re-saving a file is rare, so the gap is small.
            // A queue that no longer accepts items must not throw.
            if (_queue.IsAddingCompleted) { _inflight.TryRemove(path, out _); return; }
            if (!_queue.TryAdd(path))
            {
                _inflight.TryRemove(path, out _);
                long dropped = Interlocked.Increment(ref _droppedForFullQueue);
                // Logs the 1st, 50th, 100th drop and so on.
                if (dropped == 1 || dropped % DroppedEventLogInterval == 0)
                {
                    try
                    {
                        ActivityLogProvider.Log("Warning", "Shield",
                            "Real-time queue full — event dropped (resource limit)",
                            path + " · dropped=" + dropped.ToString(), 0);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    private void WorkerLoop()
    {
        // The worker owns the inspector and disposes it when the loop ends. Dispose disposes it
        // directly only when no worker was ever started.
        using var inspector = _inspector;
        while (!_disposed)
        {
            // Never block Stop/Dispose for 500ms — check the flag first so shutdown is instant.
            if (!_running)
            {
                Thread.Sleep(200);
                continue;
            }

            // The 500 ms timeout makes the loop re-check _disposed and _running even when no
            // events arrive.
            if (!_queue.TryTake(out var path, millisecondsTimeout: 500)) continue;
            var requeued = false;
            try
            {
                // Engine still loading and the file is unchanged since it was parked:
                // put it back in the queue and try again a little later.
                if (EngineStillLoading && _waitingForEngine.TryGetValue(path, out var seenTicks)
                    && File.Exists(path))
                {
                    var mtimeNow = File.GetLastWriteTimeUtc(path).Ticks;
                    // A file that changed since it was parked falls through and is inspected as
                    // new content. If the queue is full, it is also inspected now.
                    if (mtimeNow == seenTicks && _queue.TryAdd(path))
                    {
                        requeued = true;
                        Thread.Sleep(100);
                        continue;
                    }
                }
                if (CyleTix.Detection.ScriptInspectionPolicy.IsDevelopmentPath(path))
                    continue;
                // A file that vanished is skipped. Tiny files (< 64 bytes) are ignored only after
                // the stability wait, since a file may be created empty and filled moments later.
                if (!File.Exists(path)) continue;

                // Wait for the writer to finish before any scan, so the file is complete
                // and still there when it is read.
                if (!WaitUntilFileStable(path))
                {
                    try
                    {
                        ActivityLogProvider.Log("Info", "Shield", "Skip unstable/partial download", path, 0);
                    }
                    catch { }
                    continue;
                }

                if (!File.Exists(path)) continue;

                // Do not trust the size seen before the stability wait either: a file may be
                // created empty and the payload written moments later. Re-stat now,
                // AFTER the stability wait, which is the first time the real size is known.
                try
                {
                    var liveLen = new FileInfo(path).Length;
                    // Only files from 64 bytes to 256 MiB (268,435,456 bytes) reach the scanners.
                    if (liveLen < 64 || liveLen > 256L * 1024 * 1024) continue;
                }
                catch { continue; }

                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".crdownload" || ext == ".part" || ext == ".partial" || ext == ".download")
                {
                    try { ActivityLogProvider.Log("Info", "Shield", "Skip incomplete download extension", path, 0); }
                    catch { }
                    continue;
                }

                if (!FileAnalysisEnabled) continue;
                bool emailContainer = ext is ".eml" or ".msg" or ".dbx" or ".pst";
                if (emailContainer && EmailScannerEnabled)
                    ActivityLogProvider.Log("Info", "Email", "Scanning saved email container", path, 0);

                var networkProtection = new NetworkProtectionStatusProvider();
                // Sources are tried in order: script rules, encrypted hash rules, download origin
                // or threat feeds, behaviour guard, then the engine, then the cloud. The first
                // non-null verdict wins.
                string? verdict = networkProtection.AiGuardEnabled ? RansomwareRollbackManager.InspectScript(path) : null;
                // Always match encrypted hash rules, even if the consumer engine is absent/stale.
                // WannaCry must not disappear just because user-mode ModernUI came up while the
                // background service is down or the bundled DB is an older signed generation.
                verdict ??= MatchHashRulesWithoutEngine(path);
                try
                {
                    // When the bundled database is in use and the engine is ready or loading, the
                    // local threat-feed lookup is skipped and left to the engine.
                    bool serviceFirstRoute = _inspector.UsesBundledDatabase && (EngineStillLoading || _engine.IsEngineAvailable);
                    if (verdict is null && networkProtection.DownloadIntelEnabled)
                        verdict = FileThreatInspector.InspectDownloadOrigin(path) ??
                            (serviceFirstRoute ? null : _inspector.InspectThreatFeeds(path));
                    if (verdict is null && networkProtection.AiGuardEnabled)
                        verdict = FileThreatInspector.InspectWithAiBehaviourGuard(path);
                }
                catch (Exception optionalEx) { ActivityLogProvider.Log("Info", "Shield", "Additional file analysis incomplete", optionalEx.GetType().Name, 0); }

                if (verdict is null && EngineStillLoading)
                {
                    // No local signature yet. Requeue the file so a threat only the engine
                    // can identify gets the authoritative engine scan once the engine is
                    // ready. The marker prevents an endless loop if the engine never arrives,
                    // and an edited file is recognised as new content by its timestamp.
                    _waitingForEngine[path] = File.GetLastWriteTimeUtc(path).Ticks;
                    if (_queue.TryAdd(path))
                    {
                        requeued = true;
                        Thread.Sleep(100);
                        continue;
                    }

                    // If the queue is full and the path cannot be requeued, the worker blocks here
                    // until loading ends or the shield stops.
                    while (!_disposed && _running && EngineStillLoading)
                        Thread.Sleep(500);
                }
                _waitingForEngine.TryRemove(path, out _);

                // Without an engine, the result is an undetected "UNAVAILABLE" result. Earlier
                // verdicts can still turn it into a detection below.
                var result = _engine.IsEngineAvailable && (FileShieldEnabled || EmailScannerEnabled || networkProtection.DownloadIntelEnabled) ? _engine.ScanItem(path) : new ScanFileResult(path, false, "", "UNAVAILABLE", "Engine unavailable");
                if (!result.Detected && verdict is null)
                {
                    // The cloud lookup runs synchronously, and only when every local check came
                    // back clean.
                    try { verdict = FileThreatInspector.InspectCloudReputationAsync(path).GetAwaiter().GetResult(); }
                    catch (Exception cloudEx) { ActivityLogProvider.Log("Info", "Shield", "Cloud lookup unavailable", cloudEx.GetType().Name, 0); }
                }
                if (!result.Detected && verdict is not null)
                    result = new ScanFileResult(path, true, verdict, "HEURISTIC", "");

                // Only files judged clean are snapshotted, so a later rollback restores clean
                // content.
                if (!result.Detected && networkProtection.AiGuardEnabled)
                    _rollback.SnapshotFile(path);

                // Only the worker thread writes these counters, so no interlocking is used.
                FilesScanned++;
                LastActivityUtc = DateTime.UtcNow;

                if (result.Detected)
                {
                    Detections++;
                    try
                    {
                        ActivityLogProvider.Log("Detection", "Shield",
                            "Real-time detection: " + result.ThreatName, result.Path, 0);
                    }
                    catch { }
                    var quarantine = new QuarantineVaultProvider().QuarantineAndRemove(
                        result.Path, result.ThreatName, result.Verdict, source: "realtime");
                    bool removed = quarantine.Outcome == QuarantineOutcome.Quarantined;
                    ActivityLogProvider.Log(removed ? "Blocked" : "Detection", "Shield",
                        removed ? "Threat quarantined and removed" : "Threat requires attention",
                        result.ThreatName + " - " + quarantine.Outcome, 0);
                    try
                    {
                        _onDetection?.Invoke(new ThreatHit(result.ThreatName, result.Path,
                            removed ? ThreatAction.Quarantined : ThreatAction.Review,
                            verdict is null ? DetectionSource.Signature : DetectionSource.Heuristic, 0));
                    }
                    catch { }
                }
            }
            catch { /* keep running */ }
            finally
            {
                // Keep the in-flight entry only while the file is actually requeued.
                if (!requeued)
                {
                    _inflight.TryRemove(path, out _);
                    _recentDoneUtcTicks[path] = DateTime.UtcNow.Ticks;
                    // Once there are more than 4,000 entries, those older than two minutes are
                    // evicted. Newer entries stay, so the map can grow beyond 4,000 in a burst.
                    if (_recentDoneUtcTicks.Count > 4000)
                    {
                        // Evict entries older than two minutes.
                        var cutoff = DateTime.UtcNow.AddMinutes(-2).Ticks;
                        foreach (var kv in _recentDoneUtcTicks)
                            if (kv.Value < cutoff) _recentDoneUtcTicks.TryRemove(kv.Key, out _);
                    }
                }
            }
        }
    }

    private void CheckExternalDrives()
    {
        if (!_running || !UsbScanEnabled) return;
        // Exchange returns the previous value. 1 means another poll is still in progress.
        if (Interlocked.Exchange(ref _driveCheckRunning, 1) == 1) return;
        try
        {
            var ready = new List<DriveInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try { if (drive.IsReady) ready.Add(drive); }
                catch { }
            }

            var (arrivals, removed) = _driveTracker.Update(
                ready.Select(d => new DriveSnapshot(d.RootDirectory.FullName, d.DriveType)),
                Path.GetPathRoot(Environment.SystemDirectory));

            lock (_watcherGate)
            {
                foreach (var root in removed)
                    foreach (var watcher in _watchers.Where(w => string.Equals(
                        w.Path, root, StringComparison.OrdinalIgnoreCase)).ToArray())
                    {
                        try { watcher.Dispose(); } catch { }
                        _watchers.Remove(watcher);
                    }
                foreach (var root in arrivals)
                    AddWatcher(root, protectFromRansomware: false);
                WatchedRoots = _watchers.Select(w => w.Path).ToArray();
            }

            foreach (var root in arrivals)
            {
                try
                {
                    var drive = ready.First(d => string.Equals(
                        d.RootDirectory.FullName, root, StringComparison.OrdinalIgnoreCase));
                    UsbVaccineHelper.InspectRemovableDrive(drive, path => Enqueue(path, "USB-AUTORUN"));
                    try
                    {
                        ActivityLogProvider.Log("Info", "Shield",
                            "External drive connected - watching and scanning (user-mode)", root, 0);
                    }
                    catch { }
                    // Only the top-level files of a new drive are queued. Deeper files are scanned
                    // only when a watcher event fires for them.
                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
                        Enqueue(file, "EVENT");
                    var label = drive.VolumeLabel;
                    // An unlabeled drive is shown by its root alone.
                    DriveArrived?.Invoke(root, label.Length == 0 ? root : $"{label} ({root})");
                }
                catch { }
            }
        }
        catch { /* next arrival poll retries */ }
        finally
        {
            Interlocked.Exchange(ref _driveCheckRunning, 0);
        }
    }

    /// <summary>
    /// Waits briefly for a file to stop growing and become openable.
    /// Browsers/updaters write files in chunks; scanning too early gives engine errors.
    /// </summary>
    internal static bool WaitUntilFileStable(string path, int timeoutMs = 15_000, int pollMs = 350)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastLen = -1;
            int stableCount = 0;
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!File.Exists(path)) return false;
                long len;
                try
                {
                    // Opening with ReadWrite and Delete sharing lets the writer keep writing, or
                    // delete the file, while its length is read.
                    using var fs = new FileStream(
                        path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    len = fs.Length;
                }
                catch (IOException)
                {
                    Thread.Sleep(pollMs);
                    continue;
                }
                catch
                {
                    return false;
                }

                // The same length must be seen three times in a row. At the default 350 ms poll
                // that takes at least about 700 ms.
                if (len == lastLen && len >= 0)
                {
                    stableCount++;
                    // The length stayed the same over two further polls = writer finished.
                    if (stableCount >= 2) return true;
                }
                else
                {
                    stableCount = 0;
                    lastLen = len;
                }

                Thread.Sleep(pollMs);
            }
            // A file still changing or locked after 15 s counts as unstable and is skipped.
            return false;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        Stop();
        _disposed = true;
        try { _serviceTimer?.Dispose(); } catch { }
        if (_worker is not null)
            _worker.Join(2000);
        else
            _inspector.Dispose();
    }
}
