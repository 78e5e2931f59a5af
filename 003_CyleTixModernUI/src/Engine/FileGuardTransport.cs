namespace CyleTix.ModernUI.Engine;


/// <summary>File-guard quarantine action.</summary>
public enum FileGuardQuarantineAction
{
    None,
    QuarantineFile,
    TerminateAndQuarantine,
    /// <summary>
    /// Marks a verdict that only logs; it pairs with the Observe decision rather than any blocking
    /// action.
    /// </summary>
    ObserveOnly,
}

/// <summary>File-guard transport decision.</summary>
public enum FileGuardDecision
{
    Allow,
    Observe,
    Quarantine,
    Terminate,
    Unavailable,
}

/// <summary>Bounded file-guard verdict.</summary>
public readonly record struct FileGuardVerdict(FileGuardDecision Decision, FileGuardQuarantineAction Action, string Reason);

/// <summary>Driver-backed file-guard transport. Declares unavailable today; never emulates enforcement.</summary>
public sealed class DriverFileGuardTransport : IFileGuardTransport
{
    /// <summary>
    /// Reports no enforcement and no observation, so callers must fall back to another transport or
    /// treat file guarding as off.
    /// </summary>
    public bool CanEnforce => false;
    public bool CanObserve => false;
    public string Status
        => "unavailable — File Shield enforcement requires Microsoft-attested PF-1 R5 (source ready; not installed)";
}

/// <summary>
/// User-mode file watcher observe-only transport. Does not claim block capability.
/// Observe-only is non-blocking.
/// </summary>
public sealed class UserModeObserveTransport : IFileGuardTransport
{
    public bool CanEnforce => false;
    public bool CanObserve => true;
    public string Status => "observe-only (user-mode watcher; logs, never blocks)";

    /// <summary>
    /// Always returns Observe with no action, whatever was seen; this transport never turns a
    /// detection into quarantine or termination.
    /// </summary>
    public FileGuardVerdict Evaluate()
        => new(FileGuardDecision.Observe, FileGuardQuarantineAction.None, "observe-only");
}
