using CyleTix.Adapter;

namespace CyleTix.ModernUI.Engine;

/// <summary>Scan engine backed by the real PAV bit engine in the service process (pipe-adapted).</summary>
public sealed class PavScanEngineAdapter : IScanEngine
{
    // volatile: RecoverAfterTimeout() swaps this on a different thread while the scan loop polls _client.Faulted.
    private volatile PavServiceClient _client;
    /// <summary>
    /// UI-local settings, modules, quarantine, licence and statistics baseline come from here;
    /// defaults to OfflineScanEngine when none is passed.
    /// </summary>
    private readonly IScanEngine _fallback; // settings/exclusions/etc. that are UI-local
    // Retained so a timed-out scan (see RecoverAfterTimeout) can re-Init/Connect against the same bundle dir or pipe.
    private readonly string _engineDir;
    private readonly string _pipe;
    private readonly string _engineVersion;
    /// <summary>
    /// -1 when Init failed, otherwise what LoadBases reported; refreshed from QueryLoaded and
    /// replaced after a successful recovery or reconnect.
    /// </summary>
    private int _baseCount;
    private long _signatureCount;
    // The engine host answered but has no signatures loaded (e.g. stale image after upgrade): surfaced as an engine
    // error instead of a false "0 signatures" clean scan.
    private volatile bool _engineReady;
    /// <summary>
    /// Reset to zero by every scan that returns, so only an unbroken run of timeouts counts toward
    /// MaxConsecutiveRecoveries.
    /// </summary>
    private int _consecutiveTimeouts;
    // Consecutive recoveries without a successful scan in between; bounds a host that hangs on everything.
    private const int MaxConsecutiveRecoveries = 6;
    private long _objectsScanned;
    private int _threatsFound;
    private readonly DateTime _definitionDate;
    // Serializes the reset in RecoverAfterTimeout; without it a manual scan racing the background update worker can
    // attach to a host that the other caller just killed.
    private readonly object _recoverSync = new();
    /// <summary>
    /// Newest detection first (inserted at index 0); its count feeds the status score and
    /// FilesInVault.
    /// </summary>
    private readonly List<ThreatHit> _live = new();
    private ScanProgress _progress = new ScanProgress("", 0, 0L, 0, 0, TimeSpan.Zero);
    private DateTime _lastScan = DateTime.MinValue;

    public PavScanEngineAdapter(PavServiceClient client, string engineDir, IScanEngine? fallback = null)
    {
        // Read before Init so the definition date is known even when the host does not come up.
        _definitionDate = DefinitionVersion.FileDate(engineDir);
        _client = client;
        _engineDir = engineDir;
        _pipe = client.PipeName;
        _fallback = fallback ?? new OfflineScanEngine();
        var ok = _client.Init(engineDir);
        _engineVersion = _client.EngineVersion;
        _baseCount = ok ? _client.LoadBases("pav.set") : -1;
        _signatureCount = ok ? _client.TotalRecords : -1;
        var ready = ok && (_baseCount > 0 || _signatureCount > 0);
        // Init succeeded but LoadBases and TotalRecords reported nothing, which can mean the host
        // already holds bases; ask it for the loaded counts before declaring it not ready.
        if (ok && !ready)
        {
            var loaded = _client.QueryLoaded();
            // Only positive counts overwrite, so a zero or negative answer keeps the earlier
            // values.
            if (loaded.baseCount > 0)
            {
                _baseCount = loaded.baseCount;
            }

            if (loaded.signatureCount > 0)
            {
                _signatureCount = loaded.signatureCount;
            }

            ready = _baseCount > 0 || _signatureCount > 0;
        }

        _engineReady = ready;
    }

    public string EngineVersion => _engineVersion;
    public int BaseCount => _baseCount;
    public long SignatureCount => _signatureCount;

    /// <summary>Sole scan cancel path (window close calls this).</summary>
    public void Cancel() => RequestCancelScan();
    public bool EngineReady => _engineReady;

    /// <summary>Scan a single path through the PAV engine host.</summary>
    public PavScanResult ScanFile(string path)
    {
        var r = _client.Scan(path);
        // Any scan that returns, clean or not, clears the timeout run; a thrown timeout skips this
        // line.
        _consecutiveTimeouts = 0;
        _objectsScanned++;
        _lastScan = DateTime.Now;
        if (ScanResultPolicy.IsDetection(r.Verdict))
        {
            _threatsFound++;
            // Prefers the display name and falls back to the raw name when the display name is
            // empty.
            _live.Insert(0, new ThreatHit(r.VirusNameDisplay.Length > 0 ? r.VirusNameDisplay : r.VirusName, path, ThreatAction.Review, DetectionSource.Signature, 0d));
        }

        // Single-file progress: always 100 percent, with running totals since construction.
        _progress = new ScanProgress(path, 100, _objectsScanned, _threatsFound, 0, TimeSpan.Zero);
        return r;
    }

    public SecurityStatus GetStatus()
    {
        var (score, state) = SecurityScore.Evaluate(
            _engineReady, _engineReady && _baseCount > 0, _live.Count,
            GetModules(), GuiRealtimeShield.Current?.Running ?? false);
        return new SecurityStatus(state, score, _engineVersion, DateTime.Now, _signatureCount, false,
            _fallback.GetStatus().LicenseDaysRemaining);
    }

    public DefinitionInfo GetDefinitions()
    {
        var version = "";
        try
        {
            // Short timeouts keep a missing update service from stalling the status view; any
            // failure falls through to the local answer.
            var snapshot = PavUpdateStatusClient.TryQuery("BrinoZoPipe", 300, 1500);
            if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.BaseVersion) &&
                !string.Equals(snapshot.BaseVersion, _engineVersion, StringComparison.OrdinalIgnoreCase))
            {
                version = snapshot.BaseVersion;
            }
        }
        catch
        {
        }

        // The host has signatures but the service reported no distinct version: label them as
        // shipped with the engine rather than leave the version blank.
        if (string.IsNullOrEmpty(version) && _engineReady && _signatureCount > 0)
        {
            version = "bundled";
        }

        return DefinitionVersion.Normalize(new DefinitionInfo(version, _engineReady ? _definitionDate : DateTime.MinValue, _signatureCount, _engineReady));
    }

    public UpdateStatusInfo GetUpdateStatus()
    {
        var snapshot = PavUpdateStatusClient.TryQuery("BrinoZoPipe", 300, 1500);
        if (snapshot != null && !string.IsNullOrEmpty(snapshot.StatusKey))
        {
            return new UpdateStatusInfo(snapshot.StatusKey, snapshot.BaseVersion, snapshot.LastUpdate, snapshot.LastSucceeded);
        }

        // No service answer: report up to date only when the local engine has signatures; the time
        // fields stay null.
        return new UpdateStatusInfo(_engineReady ? "update.status.uptodate" : "update.status.idle", _engineReady ? _engineVersion : "", null, null);
    }

    public IReadOnlyList<ThreatHit> GetLiveThreats() => _live;

    public ScanProgress GetScanProgress() => _progress;

    /// <summary>True when the real PAV engine host answered and has signatures loaded.</summary>
    public bool IsEngineAvailable => _engineReady;

    /// <summary>Human label of the scan back-end in use, or an "unavailable" label when the engine is not ready.</summary>
    public string EngineBackendName => _engineReady
        ? EngineBranding.Engine(_engineVersion, "CyleTix PAV Engine " + _engineVersion)
        : EngineBranding.EngineUnavailable("PAV engine unavailable");

    /// <summary>Scan one file and return a UI-mapped result (clean / threat / inaccessible / error). Never throws.</summary>
    public ScanFileResult ScanItem(string path)
    {
        // Not ready covers both a failed start and a recovery that gave up; each file then reports
        // ERROR instead of a clean verdict.
        if (!_engineReady)
        {
            return new ScanFileResult(path ?? "", false, "", "ERROR", "engine unavailable");
        }

        // Harden: a file that vanished between enumeration and scan is skipped, not an "error".
        try
        {
            // File.Exists can throw on odd paths; that exception is swallowed and the scan is
            // attempted anyway.
            if (!string.IsNullOrEmpty(path) && !File.Exists(path))
            {
                return new ScanFileResult(path, false, "", "CLEAN", "");
            }
        }
        catch
        {
        }

        try
        {
            var r = ScanFile(path);
            var name = r.VirusNameDisplay.Length > 0 ? r.VirusNameDisplay : r.VirusName;
            return ScanResultPolicy.Map(path, r.Verdict, name);
        }
        catch (PavEngineTimeoutException)
        {
            // The engine host is occupied by this file (stuck on an unreadable/locked path). Reset it and carry on so
            // one bad file can't halt the run.
            var recovered = RecoverAfterTimeout();
            return new ScanFileResult(path, false, "", "TIMEOUT",
                recovered ? "scan timed out; file skipped (engine reset to continue)" : "scan timed out; file skipped (engine could not be reset)");
        }
        catch (Exception ex)
        {
            // Non-timeout failure: reconnect to the existing host only when the client reports a
            // fault, then retry this file once.
            if (TryReconnectLight())
            {
                try
                {
                    var r = ScanFile(path);
                    var name = r.VirusNameDisplay.Length > 0 ? r.VirusNameDisplay : r.VirusName;
                    return ScanResultPolicy.Map(path, r.Verdict, name);
                }
                catch (PavEngineTimeoutException)
                {
                    var recovered = RecoverAfterTimeout();
                    return new ScanFileResult(path, false, "", "TIMEOUT",
                        recovered ? "scan timed out; file skipped (engine reset to continue)" : "scan timed out; file skipped (engine could not be reset)");
                }
                catch (Exception ex2)
                {
                    // The retry's own error message is reported in place of the first one.
                    return new ScanFileResult(path, false, "", "ERROR", ex2.Message);
                }
            }

            return new ScanFileResult(path ?? "", false, "", "ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Recover from a per-scan timeout: drop the (stuck) client, kill the occupied engine host, start a fresh one and
    /// reconnect. Bounded by <see cref="MaxConsecutiveRecoveries"/> so a file that makes every host unresponsive
    /// cannot spin the process. Returns true when a working engine is back.
    /// </summary>
    private bool RecoverAfterTimeout()
    {
        lock (_recoverSync)
        {
            var oldClient = _client;
            try
            {
                // Abort first so any thread blocked on the stuck request is released before the
                // client is disposed under it.
                oldClient.AbortInFlight();
            }
            catch
            {
            }

            try
            {
                oldClient.Dispose();
            }
            catch
            {
            }

            // Cleared before restarting so concurrent callers see the engine as unavailable while
            // the host is down; it stays false on every failed return below.
            _engineReady = false;
            // Counts this recovery; after six in a row with no scan returning in between, further
            // timeouts return false without restarting the host.
            if (++_consecutiveTimeouts > MaxConsecutiveRecoveries)
            {
                return false;
            }

            if (!EngineHostLauncher.ForceRestartOwnedHost(_pipe, _engineDir, out _))
            {
                return false;
            }

        var fresh = new PavServiceClient(_pipe);
        // Up to 8000 ms, longer than the 3000 ms light reconnect, because a freshly started host
        // has to come up first.
        if (!fresh.Connect(8000))
        {
            fresh.Dispose();
            return false;
        }

        var ok = fresh.Init(_engineDir);
        var baseCount = ok ? fresh.LoadBases("pav.set") : -1;
        var sigCount = ok ? fresh.TotalRecords : -1;
        var ready = ok && (baseCount > 0 || sigCount > 0);
        // Same readiness rule as the constructor: Init plus LoadBases, with QueryLoaded as the
        // fallback source of counts.
        if (ok && !ready)
        {
            var loaded = fresh.QueryLoaded();
            if (loaded.baseCount > 0)
            {
                baseCount = loaded.baseCount;
            }

            if (loaded.signatureCount > 0)
            {
                sigCount = loaded.signatureCount;
            }

            ready = baseCount > 0 || sigCount > 0;
        }

        if (!ready)
        {
            fresh.Dispose();
            return false;
        }

        _baseCount = baseCount;
        _signatureCount = sigCount;
        // Published only after a full successful init, so _client never points at a host without
        // signatures.
        _client = fresh;
        _engineReady = true; // every other PavScanEngineAdapter member keys off _engineReady; _client alone is not enough
        return true;
        }
    }

    private bool TryReconnectLight()
    {
        lock (_recoverSync)
        {
            var oldClient = _client;
            // A client that is not faulted means the error came from the file itself, not the
            // pipe, so no reconnect is attempted.
            if (!oldClient.Faulted)
            {
                return false;
            }

            try
            {
                oldClient.Dispose();
            }
            catch
            {
            }

            try
            {
                var fresh = new PavServiceClient(_pipe);
                if (!fresh.Connect(3000))
                {
                    fresh.Dispose();
                    return false;
                }

                // Does not re-Init: it attaches to the host already running and accepts it only if
                // that host reports loaded bases or signatures.
                var loaded = fresh.QueryLoaded();
                if (loaded.baseCount <= 0 && loaded.signatureCount <= 0)
                {
                    fresh.Dispose();
                    return false;
                }

                if (loaded.baseCount > 0)
                {
                    _baseCount = loaded.baseCount;
                }

                if (loaded.signatureCount > 0)
                {
                    _signatureCount = loaded.signatureCount;
                }

                _client = fresh;
                _engineReady = true;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public void RequestCancelScan()
    {
        // Abort the in-flight request on the current client, then ask the host to cancel over a separate connection.
        var c = _client;
        try
        {
            c?.AbortInFlight();
        }
        catch
        {
        }

        try
        {
            // A separate connection is needed because the current one may be blocked on the
            // request being cancelled.
            using var cancelClient = new PavServiceClient(_pipe);
            if (cancelClient.Connect(1500))
            {
                cancelClient.Cancel();
            }
        }
        catch
        {
        }
    }

    public Statistics GetStatistics()
    {
        var s = _fallback.GetStatistics();
        // LastScan stays the fallback's value until this adapter has scanned at least once.
        return s with { ObjectsScannedTotal = _objectsScanned, ThreatsBlockedTotal = _threatsFound, FilesInVault = _live.Count, LastScan = _lastScan == DateTime.MinValue ? s.LastScan : _lastScan };
    }

    // ---- Enterprise build: UI-local settings/exclusions stay on the fallback (no engine pipe command backs them).
    public LicenseInfo GetLicense() => _fallback.GetLicense() with { EngineVersion = EngineBranding.Engine(_engineVersion, "CyleTix PAV Engine " + _engineVersion) };
    public IReadOnlyList<ProtectionModule> GetModules() => _fallback.GetModules();
    public void SetModuleEnabled(string moduleId, bool enabled) => _fallback.SetModuleEnabled(moduleId, enabled);
    public IReadOnlyList<QuarantineItem> GetQuarantine() => _fallback.GetQuarantine();
    public void RestoreQuarantine(QuarantineItem item) => _fallback.RestoreQuarantine(item);
    public void DeleteQuarantine(QuarantineItem item) => _fallback.DeleteQuarantine(item);
    public void EmptyQuarantine() => _fallback.EmptyQuarantine();
    public string AskAssistant(string prompt) => _fallback.AskAssistant(prompt);
    public ScheduleConfig GetSchedule() => ScanPreferenceStore.LoadSchedule();
    public void SetSchedule(ScheduleConfig schedule) => ScanPreferenceStore.SaveSchedule(schedule);
    public IReadOnlyList<ExclusionItem> GetExclusions() => ScanPreferenceStore.LoadExclusions();
    public void AddExclusion(ExclusionItem item)
    {
        var list = ScanPreferenceStore.LoadExclusions().ToList();
        // Duplicates are matched by Kind plus a case-insensitive Path; the list is saved even when
        // nothing was added.
        if (!list.Any(x => x.Kind == item.Kind && string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(item);
        }

        ScanPreferenceStore.SaveExclusions(list);
    }

    public void RemoveExclusion(ExclusionItem item)
    {
        ScanPreferenceStore.SaveExclusions(ScanPreferenceStore.LoadExclusions()
            .Where(x => x.Kind != item.Kind || !string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    public EngineSettings GetEngineSettings() => _fallback.GetEngineSettings();
    public void SetEngineSettings(EngineSettings settings) => _fallback.SetEngineSettings(settings);

    // ---- The real update-service tuning: IPC commands sent to the update service, so an accepted schedule takes
    // effect and is not only persisted locally.
    private static readonly string[] IntervalLabels = { "Every hour", "Every 2 hours", "Every 4 hours", "Every 12 hours", "Daily" };
    /// <summary>
    /// Parallel to IntervalLabels by index; the two arrays must stay the same length and order.
    /// </summary>
    private static readonly int[] IntervalMinsMap = { 60, 120, 240, 720, 1440 };

    private static string IntervalLabel(int? minutes)
    {
        var idx = minutes.HasValue ? Array.IndexOf(IntervalMinsMap, minutes.Value) : -1;
        // Minute values not in the table, or none, show as "Every 2 hours", matching the
        // 120-minute default below.
        return idx < 0 ? "Every 2 hours" : IntervalLabels[idx];
    }

    private static int IntervalMinutes(string? label)
    {
        var idx = Array.IndexOf(IntervalLabels, label);
        // Unknown or null labels map to 120 minutes; 'Manual only' is handled by SetUpdateSettings
        // before this is called.
        return idx < 0 ? 120 : IntervalMinsMap[idx];
    }

    public UpdateSettings GetUpdateSettings()
    {
        var snapshot = PavUpdateStatusClient.TryQuery("BrinoZoPipe", 300, 1500);
        // The service's schedule is used only when it reports an enabled flag; otherwise the
        // locally stored settings are returned unchanged.
        if (snapshot?.ScheduledEnabled is { } enabled)
        {
            var s = _fallback.GetUpdateSettings();
            var label = enabled ? IntervalLabel(snapshot.IntervalMinutes) : "Manual only";
            return s with { AutoUpdate = enabled, Interval = label };
        }

        return _fallback.GetUpdateSettings();
    }

    public void SetUpdateSettings(UpdateSettings settings)
    {
        // Manual only just disables scheduling and leaves the service's interval as it was; e.g.
        // "Every 4 hours" sends SUCI240 then SUAE1 or SUAE0.
        if (string.Equals(settings.Interval, "Manual only", StringComparison.OrdinalIgnoreCase))
        {
            PavUpdateStatusClient.TrySendCommand("SUAE0", "BrinoZoPipe", 600);
        }
        else
        {
            PavUpdateStatusClient.TrySendCommand("SUCI" + IntervalMinutes(settings.Interval), "BrinoZoPipe", 600);
            PavUpdateStatusClient.TrySendCommand(settings.AutoUpdate ? "SUAE1" : "SUAE0", "BrinoZoPipe", 600);
        }

        // Persisted locally even if the service commands failed, so the local copy can differ from
        // what the service runs.
        _fallback.SetUpdateSettings(settings);
    }

    public IReadOnlyList<LogEntry> GetLogs() => _fallback.GetLogs();
    // Local only: the pipe adapter has no IPC for these.
    public bool IsAiProviderConfigured() => _fallback.IsAiProviderConfigured();
    public ScamResult AnalyzeText(string input) => _fallback.AnalyzeText(input);
    public ScamResult AnalyzeImage(string filePath) => _fallback.AnalyzeImage(filePath);
    public IpsSettings GetIpsSettings() => _fallback.GetIpsSettings();
    public void SetIpsSettings(IpsSettings settings) => _fallback.SetIpsSettings(settings);
    public IReadOnlyList<BlockedConnection> GetBlockedConnections() => _fallback.GetBlockedConnections();
    public IReadOnlyList<string> GetIpExclusions() => _fallback.GetIpExclusions();
    public void AddIpExclusion(string ip) => _fallback.AddIpExclusion(ip);
    public void RemoveIpExclusion(string ip) => _fallback.RemoveIpExclusion(ip);

    public WebSettings GetWebSettings() => _fallback.GetWebSettings();
    public void SetWebSettings(WebSettings settings) => _fallback.SetWebSettings(settings);
    public IReadOnlyList<string> GetUrlExclusions() => _fallback.GetUrlExclusions();
    public void AddUrlExclusion(string url) => _fallback.AddUrlExclusion(url);
    public void RemoveUrlExclusion(string url) => _fallback.RemoveUrlExclusion(url);
    public void AddFileToVault(string filePath) => _fallback.AddFileToVault(filePath);

    public NotificationSettings GetNotificationSettings() => _fallback.GetNotificationSettings();
    public void SetNotificationSettings(NotificationSettings settings) => _fallback.SetNotificationSettings(settings);
    public PrivacySettings GetPrivacySettings() => _fallback.GetPrivacySettings();
    public void SetPrivacySettings(PrivacySettings settings) => _fallback.SetPrivacySettings(settings);
}
