/*
 * Stands in for the scan engine behind IScanEngine by forwarding every interface call to whichever
 * engine _inner holds. That is first the initial engine passed to the constructor, then the one a
 * background factory produces. BeginBackgroundInit stores the factory and starts a worker thread.
 * RunInit keeps at most one factory call in flight through _initializing, and a failed attempt
 * re-runs itself every 15 seconds. Retry clears the ready flag, the launcher's shared start error
 * and the grace clock, then starts another attempt, while IsStarting and LastError combine this
 * state for display.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Engine wrapper that serves a lightweight initial engine while the real engine is
/// created on a background thread. Once the factory succeeds, all calls are forwarded
/// to the real engine.
/// </summary>
public sealed class DeferredEngine : IScanEngine
{
    /// <summary>
    /// Volatile so that calls on any thread see the real engine as soon as the worker assigns it.
    /// </summary>
    private volatile IScanEngine _inner;
    private volatile bool _initStarted;
    private Func<IScanEngine>? _factory;
    /// <summary>
    /// 0 while no factory call is in flight and 1 while one is; RunInit and the worker switch it
    /// atomically.
    /// </summary>
    private int _initializing;
    /// <summary>
    /// Set at construction, so the grace window counts from creating this object until a Retry
    /// resets it.
    /// </summary>
    private long _startTick = Environment.TickCount64;

    /// <summary>
    /// Grace window for IsStarting in seconds; it is compared as 600000 ms against TickCount64
    /// differences.
    /// </summary>
    public const int StartupGraceSeconds = 600;

    public DeferredEngine(IScanEngine initial)
    {
        _inner = initial;
    }

    public bool RealEngineReady { get; private set; }

    public event Action? Ready;

    /// <summary>
    /// Before the real engine is ready this reports the launcher's shared start error, which Retry
    /// clears.
    /// </summary>
    public string? LastError => RealEngineReady ? null : EngineHostLauncher.LastStartError;

    /// <summary>
    /// True only after an attempt has begun, while the real engine is not ready, no attempt has
    /// failed with a start error, and less than the grace window has passed since the last start.
    /// </summary>
    public bool IsStarting =>
        _initStarted && !RealEngineReady && EngineHostLauncher.LastStartError is null
        && Environment.TickCount64 - _startTick < StartupGraceSeconds * 1000L;

    public void BeginBackgroundInit(Func<IScanEngine> factory)
    {
        _factory = factory;
        RunInit();
    }

    public void Retry()
    {
        if (_factory == null)
        {
            return;
        }
        RealEngineReady = false;
        EngineHostLauncher.LastStartError = null;
        _startTick = Environment.TickCount64;
        RunInit();
    }

    private void RunInit()
    {
        // A call made while an attempt runs returns here, so a Retry during an attempt only resets
        // the flags and the clock.
        if (Interlocked.CompareExchange(ref _initializing, 1, 0) != 0)
        {
            return;
        }
        _initStarted = true;
        Thread worker = new Thread(() =>
        {
            try
            {
                // Exceptions from the factory are swallowed, and a null result leaves the initial
                // engine in place; both count as a failed attempt.
                IScanEngine engine = _factory!.Invoke();
                if (engine != null)
                {
                    _inner = engine;
                    RealEngineReady = true;
                }
            }
            catch
            {
            }
            // Released before Ready fires and before the sleep, so a Retry during the 15 seconds
            // can start its own attempt.
            Interlocked.Exchange(ref _initializing, 0);
            try
            {
                // Raised on the worker thread after every attempt, successful or not; handler
                // exceptions are swallowed so the retry loop still runs.
                Ready?.Invoke();
            }
            catch
            {
            }
            // On failure the worker sleeps 15 seconds and tries again, which repeats without a limit
            // until the factory succeeds; unlike the user's Retry it keeps the start error and the
            // grace window, so a failed start is shown as failed.
            if (!RealEngineReady)
            {
                Thread.Sleep(15000);
                // Checked again after the sleep because an attempt started by Retry may have
                // succeeded meanwhile; if that attempt is still running, RunInit returns at once.
                if (!RealEngineReady)
                {
                    RunInit();
                }
            }
        })
        {
            // A background thread, so a pending or sleeping attempt does not keep the process
            // alive.
            IsBackground = true,
            Name = "CyleTix-EngineInit",
        };
        worker.Start();
    }

    /// <summary>
    /// Each forwarder reads _inner at call time, so callers move to the real engine without
    /// re-subscribing, and until then the initial engine answers.
    /// </summary>
    public SecurityStatus GetStatus() => _inner.GetStatus();

    public IReadOnlyList<ProtectionModule> GetModules() => _inner.GetModules();

    public void SetModuleEnabled(string moduleId, bool enabled) => _inner.SetModuleEnabled(moduleId, enabled);

    public IReadOnlyList<ThreatHit> GetLiveThreats() => _inner.GetLiveThreats();

    public ScanProgress GetScanProgress() => _inner.GetScanProgress();

    public bool IsEngineAvailable => _inner.IsEngineAvailable;

    public string EngineBackendName => _inner.EngineBackendName;

    public ScanFileResult ScanItem(string path) => _inner.ScanItem(path);

    public void RequestCancelScan() => _inner.RequestCancelScan();

    public IReadOnlyList<QuarantineItem> GetQuarantine() => _inner.GetQuarantine();

    public void RestoreQuarantine(QuarantineItem item) => _inner.RestoreQuarantine(item);

    public void DeleteQuarantine(QuarantineItem item) => _inner.DeleteQuarantine(item);

    public void EmptyQuarantine() => _inner.EmptyQuarantine();

    public DefinitionInfo GetDefinitions() => _inner.GetDefinitions();

    public UpdateStatusInfo GetUpdateStatus() => _inner.GetUpdateStatus();

    public string AskAssistant(string prompt) => _inner.AskAssistant(prompt);

    public ScheduleConfig GetSchedule() => _inner.GetSchedule();

    public void SetSchedule(ScheduleConfig schedule) => _inner.SetSchedule(schedule);

    public IReadOnlyList<ExclusionItem> GetExclusions() => _inner.GetExclusions();

    public void AddExclusion(ExclusionItem item) => _inner.AddExclusion(item);

    public void RemoveExclusion(ExclusionItem item) => _inner.RemoveExclusion(item);

    public EngineSettings GetEngineSettings() => _inner.GetEngineSettings();

    public void SetEngineSettings(EngineSettings settings) => _inner.SetEngineSettings(settings);

    public UpdateSettings GetUpdateSettings() => _inner.GetUpdateSettings();

    public void SetUpdateSettings(UpdateSettings settings) => _inner.SetUpdateSettings(settings);

    public IReadOnlyList<LogEntry> GetLogs() => _inner.GetLogs();

    public Statistics GetStatistics() => _inner.GetStatistics();

    public LicenseInfo GetLicense() => _inner.GetLicense();

    public bool IsAiProviderConfigured() => _inner.IsAiProviderConfigured();

    public ScamResult AnalyzeText(string input) => _inner.AnalyzeText(input);

    public ScamResult AnalyzeImage(string filePath) => _inner.AnalyzeImage(filePath);

    public IpsSettings GetIpsSettings() => _inner.GetIpsSettings();

    public void SetIpsSettings(IpsSettings settings) => _inner.SetIpsSettings(settings);

    public IReadOnlyList<BlockedConnection> GetBlockedConnections() => _inner.GetBlockedConnections();

    public IReadOnlyList<string> GetIpExclusions() => _inner.GetIpExclusions();

    public void AddIpExclusion(string ip) => _inner.AddIpExclusion(ip);

    public void RemoveIpExclusion(string ip) => _inner.RemoveIpExclusion(ip);

    public WebSettings GetWebSettings() => _inner.GetWebSettings();

    public void SetWebSettings(WebSettings settings) => _inner.SetWebSettings(settings);

    public IReadOnlyList<string> GetUrlExclusions() => _inner.GetUrlExclusions();

    public void AddUrlExclusion(string url) => _inner.AddUrlExclusion(url);

    public void RemoveUrlExclusion(string url) => _inner.RemoveUrlExclusion(url);

    public void AddFileToVault(string filePath) => _inner.AddFileToVault(filePath);

    public NotificationSettings GetNotificationSettings() => _inner.GetNotificationSettings();

    public void SetNotificationSettings(NotificationSettings settings) => _inner.SetNotificationSettings(settings);

    public PrivacySettings GetPrivacySettings() => _inner.GetPrivacySettings();

    public void SetPrivacySettings(PrivacySettings settings) => _inner.SetPrivacySettings(settings);
}
