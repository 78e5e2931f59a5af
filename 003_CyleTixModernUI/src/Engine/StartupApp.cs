namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Describes a startup program/persistence location as an immutable record.
/// </summary>
public sealed record StartupApp(
    string Name,
    string Publisher,
    ImpactLevel Impact,
    bool Enabled,
    string Command = "",
    bool MachineWide = false,
    string ApprovalFolder = "",
    string ApprovalName = "");
