namespace CyleTix.ModernUI.Engine;

/// <summary>Engine preferences.</summary>
public sealed record EngineSettings(
    bool Heuristics,
    bool GenericUnpacker,
    bool ScanAds,
    bool TerminateOnRemoval,
    bool RestorePointBeforeRemoval,
    bool ScanArchives,
    DefaultAction DefaultAction);

/// <summary>Update and connectivity preferences.</summary>
public sealed record UpdateSettings(
    bool AutoUpdate,
    string Interval,
    ProxyKind Proxy,
    string ProxyHost,
    int ProxyPort);

/// <summary>One log entry.</summary>
public sealed record LogEntry(DateTime When, LogSeverity Severity, string Category, string Message, string? Detail = null);

/// <summary>Cumulative counters across the engine's lifetime.</summary>
public sealed record Statistics(
    long ObjectsScannedTotal,
    int ThreatsBlockedTotal,
    int FilesInVault,
    DateTime LastScan,
    DateTime LastUpdate);

/// <summary>License + version metadata.</summary>
public sealed record LicenseInfo(
    LicenseState State,
    string Edition,
    string KeyMasked,
    DateTime Expires,
    int DaysRemaining,
    string AppVersion,
    string Build,
    string EngineVersion);
