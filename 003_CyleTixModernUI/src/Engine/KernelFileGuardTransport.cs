/*
 * Lists the file shield's health states, from Off to EnforcementActive, and a transport contract
 * that reports whether it can enforce or observe, plus its status text.
 */
using Microsoft.Win32;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Engine;
public enum FileShieldHealth
{
    Off, UserModeMonitoring, DriverUnavailable, ScannerUnavailable,
    DefinitionsStale, KernelObserveOnly, EnforcementActive
}
public interface IFileGuardTransport
{
    bool CanEnforce { get; }
    bool CanObserve { get; }
    string Status { get; }
}
