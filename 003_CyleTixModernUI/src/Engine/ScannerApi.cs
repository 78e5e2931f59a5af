namespace CyleTix.ModernUI.Engine;

/// <summary>Real state exposed by the local protection engine.</summary>
public sealed record SecurityStatus(ProtectionState State, int Score, string DefinitionVersion,
    DateTime DefinitionDate, long SignatureCount, bool CloudLookupEnabled, int LicenseDaysRemaining);

/// <summary>A threat emitted by the real scanner event stream.</summary>
public sealed record ThreatHit(string Name, string Path, ThreatAction Action, DetectionSource Source, double AiConfidence);

/// <summary>Live scan metrics emitted by the worker protocol.</summary>
public sealed record ScanProgress(string CurrentFile, int Percent, long FilesScanned, int ThreatsFound, int FilesPerSecond, TimeSpan Eta);

/// <summary>Outcome for one file inside a selected archive.</summary>
public sealed record ScanFileResult(string Path, bool Detected, string ThreatName, string Verdict, string Error);
