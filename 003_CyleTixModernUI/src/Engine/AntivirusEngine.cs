/*
 * Declares the contract between the screens and the protection engine, along with the enums and
 * small provider interfaces its results and settings use. IScanEngine is the single surface a
 * screen calls for status, scans, quarantine, exclusions, settings, and text or image analysis.
 * Most settings travel as a Get/Set pair of one settings object. The three reputation providers
 * share one shape: an Available flag plus a lookup that returns a ReputationVerdict. Several enums
 * describe licensing from different angles (trial, cache, account, verification, UI), and they are
 * separate types with unrelated numbering.
 */
using System.Collections.Concurrent;


using System.IO.Compression;


using System.Net.Http;

using System.Net.Sockets;


using System.Security.Cryptography;

using System.Security.Principal;

using System.ServiceProcess;



using System.Text.Json;

using System.Threading.Channels;

using System.Windows.Forms;

using CyleTix.ModernUI.Localization;

using Microsoft.Win32;

using CyleTix.Vapt;

using CyleTix.OfflineLicensing;

using CyleTix.ModernUI.Engine.AiAgentGuard;

using CyleTix.Telemetry;

using ZipDataVerification = CyleTix.Vapt.ZipDataVerification;

using ZipTestPolicy = CyleTix.Vapt.ZipTestPolicy;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// A screen needs only this one reference; PrivacyProtectionScreen, for example, receives it in its
/// constructor and passes it to its base.
/// </summary>
public interface IScanEngine
{
    SecurityStatus GetStatus();
    IReadOnlyList<ProtectionModule> GetModules();
    void SetModuleEnabled(string moduleId, bool enabled);
    IReadOnlyList<ThreatHit> GetLiveThreats();
    ScanProgress GetScanProgress();

    bool IsEngineAvailable { get; }

    string EngineBackendName { get; }
    ScanFileResult ScanItem(string path);
    void RequestCancelScan();
    IReadOnlyList<QuarantineItem> GetQuarantine();
    /// <summary>
    /// Restore and delete take a QuarantineItem, the same type GetQuarantine lists, rather than a
    /// path.
    /// </summary>
    void RestoreQuarantine(QuarantineItem item);
    void DeleteQuarantine(QuarantineItem item);
    void EmptyQuarantine();
    DefinitionInfo GetDefinitions();
    UpdateStatusInfo GetUpdateStatus();
    string AskAssistant(string prompt);
    ScheduleConfig GetSchedule();
    void SetSchedule(ScheduleConfig schedule);
    IReadOnlyList<ExclusionItem> GetExclusions();
    /// <summary>
    /// File exclusions are ExclusionItem objects, while the IP and URL exclusions further down are
    /// plain strings.
    /// </summary>
    void AddExclusion(ExclusionItem item);
    void RemoveExclusion(ExclusionItem item);
    EngineSettings GetEngineSettings();
    void SetEngineSettings(EngineSettings settings);
    UpdateSettings GetUpdateSettings();
    void SetUpdateSettings(UpdateSettings settings);
    IReadOnlyList<LogEntry> GetLogs();
    Statistics GetStatistics();
    LicenseInfo GetLicense();
    bool IsAiProviderConfigured();
    ScamResult AnalyzeText(string input);
    /// <summary>
    /// Text and image analysis return the same ScamResult type; the image is given as a file path,
    /// not as bytes.
    /// </summary>
    ScamResult AnalyzeImage(string filePath);
    IpsSettings GetIpsSettings();
    void SetIpsSettings(IpsSettings settings);
    IReadOnlyList<BlockedConnection> GetBlockedConnections();
    IReadOnlyList<string> GetIpExclusions();
    void AddIpExclusion(string ip);
    void RemoveIpExclusion(string ip);
    WebSettings GetWebSettings();
    void SetWebSettings(WebSettings settings);
    IReadOnlyList<string> GetUrlExclusions();
    void AddUrlExclusion(string url);
    void RemoveUrlExclusion(string url);
    void AddFileToVault(string filePath);
    NotificationSettings GetNotificationSettings();
    void SetNotificationSettings(NotificationSettings settings);
    PrivacySettings GetPrivacySettings();
    void SetPrivacySettings(PrivacySettings settings);
}
public enum ProtectionState { Protected, AtRisk, Scanning }

public enum ScanKind { Quick, Full, System, Custom }

public enum ImpactLevel { High, Medium, Low, Unknown }

public enum TrialStatus { Active, Expired, TamperLocked }
/// <summary>
/// Absent is 0, so an unset CacheLoadState reads as Absent; Ok has to be assigned explicitly.
/// </summary>
public enum CacheLoadState { Absent, Legacy, Tampered, WrongDevice, Ok }
public enum LicenseAccountUiState { SignedOut, SignedInNoSubscription, SignedInActivationPending, DeviceActivated, Expired, ActivationFailed, OfflineCached, SeatLimit }
/// <summary>
/// Ask is 0, so an unset DefaultAction means asking rather than quarantining automatically.
/// </summary>
public enum DefaultAction { Ask, AutoQuarantine }

public enum ThreatAction { Quarantined, Review, Removed }

public enum LogSeverity { Info, Detection, Blocked, Update }

/// <summary>
/// Finer-grained than ScanKind: eight scopes, including drives, folders, files, USB and processes,
/// against four scan kinds.
/// </summary>
public enum ScanScopeKind { Quick, FullComputer, SelectedDrives, Folder, Files, Usb, Custom, Processes }

public enum DetectionSource { Signature, Heuristic, Ai }

public interface ICloudReputationProvider { bool Available { get; } ReputationVerdict CheckHash(string sha256); }

public interface IIpReputationProvider { bool Available { get; } ReputationVerdict CheckIp(string ip); }

public interface IWebReputationProvider { bool Available { get; } ReputationVerdict CheckUrl(string url); }

/// <summary>
/// Unknown is 0, so a verdict left at its default reads as Unknown, never as Clean.
/// </summary>
public enum ReputationVerdict { Unknown, Clean, Suspicious, Malicious }

public enum ProxyKind { None, Http, Socks5 }

/// <summary>
/// Extends IDisposable, so whoever holds a bridge must dispose it; each of the three calls reports
/// its outcome as a bool.
/// </summary>
public interface IWscRegistrationBridge : IDisposable
{
    bool RegisterProvider();
    bool UpdateHealthStatus(bool rtpEnabled, bool defsUpToDate);
    bool UnregisterProvider();
}

public interface ISampleSubmissionProvider
{
    bool Enabled { get; }
    bool Available { get; }
    string Status { get; }
}

public enum NotifyCategory { Info, Protection, Update, Detection }
public enum LicenseUiState { Unlicensed, EntitledPendingActivation, Activating, LicensedOnline, LicensedOffline, RecheckRequired, Expired, Error, SeatLimit }

public enum AiProviderMode { Disabled, LocalRulesOnly, ProviderConfigured, ProviderUnavailable }
public enum ExclusionKind { File, Folder, Extension }

public enum LicenseState { Licensed, Trial, Expired }public enum LicenseStatus { Active, Trial, Expired, Blocked, Invalid, DeviceLimit, ProductNotAllowed, ServerError, NotActivated }
public enum LicenseVerification { NotActivated, EntitledPendingProtect, ServerVerified, OfflineGrace, RecheckRequired, CacheInvalid, SeatLimit }

public enum CommercialFeatureState { Active, Monitoring, RequiresDriver, Off }

/// <summary>
/// Values run 0 to 12 and are not bit flags, so a variable holds one state; OR-ing two states gives
/// no meaningful combination.
/// </summary>
public enum ProductHealthState
{
    Licensed, EngineReady, EngineOffline, DefinitionsValid, DefinitionsMissing, Observing, Scanning,
    ThreatDetected, QuarantinePending, QuarantineSucceeded, QuarantineFailed, DefenderOwned, ProtectionUnavailable
}

/// <summary>
/// Six outcomes, in which Failed is kept distinct from Skipped and from WindowsAntivirusOwned.
/// </summary>
public enum QuarantineOutcome { Quarantined, PendingRemoval, AlreadyRemoved, Failed, Skipped, WindowsAntivirusOwned }

public enum WscCoexistenceMode { SideBySideWithDefender, ReadyForMviRegistration, RegisteredPrimaryAv, WscServiceUnavailable }
