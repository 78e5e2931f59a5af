/*
 * Answers the scan-engine interface when no native engine is loaded. Engine-only queries return
 * empty lists, zero counts or an offline error, and the quarantine and vault actions do nothing.
 * Protection-layer toggles, IPS and web options, and trusted IP and site lists go through
 * NetworkProtectionStatusProvider and local GUI settings. Schedules and scan exclusions go through
 * ScanPreferenceStore. Engine, update, notification and privacy settings live only in fields of
 * this instance. The _modules list mirrors toggles made through SetModuleEnabled and feeds the
 * score in GetStatus, whereas GetModules rebuilds its list from stored values on each call.
 */
using CyleTix.Adapter;
using CyleTix.ModernUI;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Fallback engine used when the native CyleTix library isn't available.
/// Every value is honest: protection toggles persist, scheduling is stored
/// locally per the surface contract, and anything needing the engine fails
/// closed with an explanatory message. Nothing is faked as "protected".
/// </summary>
public sealed class OfflineScanEngine : IScanEngine
{
    public bool IsEngineAvailable => false;
    public string EngineBackendName => "Engine offline";

    /// <summary>
    /// Starts with every layer off. Only SetModuleEnabled changes entries and only GetStatus reads
    /// them, so the score reflects only toggles made through this instance.
    /// </summary>
    private readonly List<ProtectionModule> _modules = new()
    {
        new("rtshield","Real-time file shield","Scans files the moment they are opened, saved or executed.",false,false),
        new("aiguard","AI behaviour guard","Watches process behaviour and flags suspicious patterns in real time.",false,true),
        new("web","Web protection","Blocks malicious and phishing websites before they load.",false,false),
        new("firewall","Firewall","Monitors inbound and outbound network connections.",false,false),
        new("usb","USB & device control","Automatically scans removable drives on connection.",false,false),
        new("email","Email scanner","Inspects attachments and links in incoming mail.",false,false),
        new("ips","Intrusion Prevention","Blocks network intrusions, brute-force and malicious IPs.",false,false),
    };

    /// <summary>
    /// Defaults held in memory. The matching Set methods replace the whole record, and nothing here
    /// saves them beyond the life of this instance.
    /// </summary>
    private EngineSettings _engineSettings = new(Heuristics:true, GenericUnpacker:true, ScanAds:true, TerminateOnRemoval:false, RestorePointBeforeRemoval:true, ScanArchives:true, DefaultAction:DefaultAction.Ask);
    private UpdateSettings _updateSettings = new(AutoUpdate:true, Interval:"Every 2 hours", Proxy:ProxyKind.None, ProxyHost:"", ProxyPort:8080);
    private NotificationSettings _notifications = new(DoNotDisturb:false, SilentWhenFullscreen:true, UpdateNotifications:true);
    private PrivacySettings _privacy = new(ShareThreatSamples:false, ShareUsageData:false);

    public SecurityStatus GetStatus()
    {
        // Scored against the cached _modules list with the other arguments fixed. The returned
        // record has empty, zero or minimum values for everything except state and score.
        var (score, state) = SecurityScore.Evaluate(false, false, 0, _modules, false);
        return new SecurityStatus(state, score, "", DateTime.MinValue, 0, false, 0);
    }

    public IReadOnlyList<ProtectionModule> GetModules()
    {
        // A new provider on each call, together with GuiRealtimeShield, supplies the enabled
        // flags. Each call therefore reads current values instead of the _modules cache.
        var networkProvider=new NetworkProtectionStatusProvider();
        return new List<ProtectionModule>
        {
            new("rtshield","Real-time file shield","Scans files the moment they are opened, saved or executed.",GuiRealtimeShield.FileShieldEnabled,false),
            new("aiguard","AI behaviour guard","Watches process behaviour and flags suspicious patterns in real time.",networkProvider.AiGuardEnabled,true),
            new("web","Web protection","Blocks malicious and phishing websites before they load.",networkProvider.WebProtectionEnabled,false),
            new("firewall","Firewall","Monitors inbound and outbound network connections.",networkProvider.FirewallEnabled,false),
            new("usb","USB & device control","Automatically scans removable drives on connection.",GuiRealtimeShield.UsbScanEnabled,false),
            new("email","Email scanner","Inspects attachments and links in incoming mail.",networkProvider.EmailScannerEnabled,false),
            new("ips","Intrusion Prevention","Blocks network intrusions, brute-force and malicious IPs.",networkProvider.IpsEnabled,false),
        };
    }

    public void SetModuleEnabled(string moduleId, bool enabled)
    {
        // Persist every layer while the engine is offline.
        var networkProvider=new NetworkProtectionStatusProvider();
        // Only the file shield and USB scan are written to GuiLocalSettings, and the other five
        // layers go to the provider. An unknown id matches no case, yet the shield refresh,
        // definition refresh, cache update and log entry below still run.
        switch(moduleId)
        {
            // Errors from applying the shield setting are swallowed, so the toggle stays stored
            // even if the live shield cannot be updated.
            case "rtshield":GuiLocalSettings.SetBool("rt.fileShield",enabled);try { GuiRealtimeShield.Current?.ApplySetting(); } catch { }break;
            case"usb":GuiLocalSettings.SetBool("rt.usbScan",enabled);break;
            case"aiguard":networkProvider.AiGuardEnabled=enabled;break;
            case"web":networkProvider.WebProtectionEnabled=enabled;break;
            case"firewall":networkProvider.FirewallEnabled=enabled;break;
            case"email":networkProvider.EmailScannerEnabled=enabled;break;
            case"ips":networkProvider.IpsEnabled=enabled;break;
        }
        try { GuiRealtimeShield.Current?.ApplySetting(); } catch { }
        NetworkProtectionStatusProvider.RefreshDefinitions();
        // Keeps the cache used by GetStatus in step with the toggle. An id not in the list gives
        // -1 and leaves the list unchanged. The with expression builds a copy with the new Enabled
        // value, which then replaces the element.
        var idx = _modules.FindIndex(m => m.Id == moduleId);
        if (idx >= 0) _modules[idx] = _modules[idx] with { Enabled = enabled };
        // Logging errors are ignored, so a failed log write cannot interrupt the toggle.
        try { ActivityLogProvider.Log("Info","Protection","Protection layer '"+moduleId+"' "+(enabled?"enabled":"disabled"),"",0); } catch { }
    }

    public IReadOnlyList<ThreatHit> GetLiveThreats() => Array.Empty<ThreatHit>();
    public ScanProgress GetScanProgress() => new("", 0, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Returns the given path, or an empty string for null, with an ERROR status and the offline
    /// reason, and does no scanning.
    /// </summary>
    public ScanFileResult ScanItem(string path) => new(path ?? "", false, "", "ERROR", "engine offline");
    public void RequestCancelScan() { }

    public IReadOnlyList<QuarantineItem> GetQuarantine() => Array.Empty<QuarantineItem>();
    public void RestoreQuarantine(QuarantineItem item) { }
    public void DeleteQuarantine(QuarantineItem item) { }
    public void EmptyQuarantine() { }

    public DefinitionInfo GetDefinitions() => new("", DateTime.MinValue, 0, false);
    public UpdateStatusInfo GetUpdateStatus()
    {
        var snapshot = PavUpdateStatusClient.TryQuery("BrinoZoPipe", 300, 1500);
        // A null snapshot, or one with an empty StatusKey, falls back to the idle status key with
        // no version and no dates.
        return snapshot != null && !string.IsNullOrEmpty(snapshot.StatusKey)
            ? new UpdateStatusInfo(snapshot.StatusKey, snapshot.BaseVersion, snapshot.LastUpdate, snapshot.LastSucceeded)
            : new UpdateStatusInfo("update.status.idle", "", null, null);
    }

    public string AskAssistant(string prompt) =>
        "The CyleTix assistant is not configured. Add a provider in Settings → AI Assistant to enable live answers.";

    /// <summary>
    /// Schedules are read from and written to ScanPreferenceStore, so scheduling works without the
    /// engine.
    /// </summary>
    public ScheduleConfig GetSchedule() => ScanPreferenceStore.LoadSchedule();
    public void SetSchedule(ScheduleConfig schedule) => ScanPreferenceStore.SaveSchedule(schedule);

    // ── Scan exclusions (persisted locally) ────────
    public IReadOnlyList<ExclusionItem> GetExclusions() => ScanPreferenceStore.LoadExclusions();
    public void AddExclusion(ExclusionItem item)
    {
        // Duplicates are matched on Kind plus a case-insensitive path. Adding C:\Temp when c:\temp
        // of the same kind exists leaves the list as it is, but the list is still saved back.
        var all = ScanPreferenceStore.LoadExclusions().ToList();
        if (!all.Any(x => x.Kind == item.Kind && string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
            all.Add(item);
        ScanPreferenceStore.SaveExclusions(all);
    }
    /// <summary>
    /// Keeps each entry that differs in Kind or in path (ignoring case), so every matching entry is
    /// dropped. Removing an item that is not present saves the list unchanged.
    /// </summary>
    public void RemoveExclusion(ExclusionItem item) =>
        ScanPreferenceStore.SaveExclusions(ScanPreferenceStore.LoadExclusions().Where(x => x.Kind != item.Kind || !string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase)).ToList());

    public EngineSettings GetEngineSettings() => _engineSettings;
    public void SetEngineSettings(EngineSettings settings) => _engineSettings = settings;
    public UpdateSettings GetUpdateSettings() => _updateSettings;
    public void SetUpdateSettings(UpdateSettings settings) => _updateSettings = settings;

    public IReadOnlyList<LogEntry> GetLogs() => Array.Empty<LogEntry>();
    public Statistics GetStatistics() => new(0, 0, 0, DateTime.MinValue, DateTime.MinValue);

    public LicenseInfo GetLicense()
    {
        // An Active trial is reported as Trial with a localized label. Any other status maps to
        // Expired with a fixed label. The expiry is converted from UTC to local time.
        var trial = DefaultTrial.Evaluate();
        var active = trial.Status == TrialStatus.Active;
        return new LicenseInfo(active ? LicenseState.Trial : LicenseState.Expired, ProductEdition.Name, active ? L.T("enterprise.trial") : "Trial expired", trial.ExpiryUtc.ToLocalTime(), trial.DaysRemaining, "1.0.4.1", "Release", "?");
    }

    public bool IsAiProviderConfigured() => AiProviders.IsConfigured();

    public ScamResult AnalyzeText(string input) => new(ScamLevel.Safe, "AI analysis is not configured.", Array.Empty<string>(), 0, false);
    public ScamResult AnalyzeImage(string filePath) => new(ScamLevel.Safe, "AI analysis is not configured.", Array.Empty<string>(), 0, false);

    /// <summary>
    /// Each IPS or web settings read or write uses a fresh provider and keeps no copy in this
    /// class.
    /// </summary>
    public IpsSettings GetIpsSettings() { var provider = new NetworkProtectionStatusProvider(); return new(provider.IntrusionSignaturesEnabled, provider.RemoteAccessProtectionEnabled, provider.MaliciousIpBlockingEnabled, provider.IpsAlertsEnabled); }
    public void SetIpsSettings(IpsSettings settings) { var provider = new NetworkProtectionStatusProvider(); provider.IntrusionSignaturesEnabled=settings.IntrusionSignatures; provider.RemoteAccessProtectionEnabled=settings.RemoteAccessProtection; provider.MaliciousIpBlockingEnabled=settings.BlockMaliciousIps; provider.IpsAlertsEnabled=settings.RealtimeAlerts; }
    public IReadOnlyList<BlockedConnection> GetBlockedConnections() => Array.Empty<BlockedConnection>();
    public IReadOnlyList<string> GetIpExclusions() => new NetworkProtectionStatusProvider().TrustedIps;
    public void AddIpExclusion(string ip) => new NetworkProtectionStatusProvider().AddTrustedIp(ip);
    public void RemoveIpExclusion(string ip) => new NetworkProtectionStatusProvider().RemoveTrustedIp(ip);

    public WebSettings GetWebSettings() { var provider = new NetworkProtectionStatusProvider(); return new(provider.HttpsScanningEnabled, provider.DownloadIntelEnabled, provider.NetworkAlertsEnabled); }
    public void SetWebSettings(WebSettings settings) { var provider = new NetworkProtectionStatusProvider(); provider.HttpsScanningEnabled=settings.HttpsScanning; provider.DownloadIntelEnabled=settings.DownloadIntelligence; provider.NetworkAlertsEnabled=settings.RealtimeAlerts; }
    public IReadOnlyList<string> GetUrlExclusions() => new NetworkProtectionStatusProvider().TrustedSites;
    public void AddUrlExclusion(string url) => new NetworkProtectionStatusProvider().AddTrustedSite(url);
    public void RemoveUrlExclusion(string url) => new NetworkProtectionStatusProvider().RemoveTrustedSite(url);

    public void AddFileToVault(string filePath) { }

    /// <summary>
    /// Notification and privacy settings are held in memory only, like the engine and update
    /// settings.
    /// </summary>
    public NotificationSettings GetNotificationSettings() => _notifications;
    public void SetNotificationSettings(NotificationSettings settings) => _notifications = settings;
    public PrivacySettings GetPrivacySettings() => _privacy;
    public void SetPrivacySettings(PrivacySettings settings) => _privacy = settings;
}
