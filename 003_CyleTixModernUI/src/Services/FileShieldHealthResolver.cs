/*
 * Reduces the file shield's state to one FileShieldHealth value, either from flags the caller
 * supplies or from a live kernel probe. The value then drives the status label and whether
 * "Protected" may be shown. In both resolvers the checks run in order and the first match wins, so
 * reordering them changes the results.
 */
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Services;

/// <summary>
/// Single honest read of the file shield's health. "Protected" is reserved for
/// verified kernel enforcement.
/// </summary>
public static class FileShieldHealthResolver
{
    public static FileShieldHealth Resolve(
        bool userModeRunning, bool engineAvailable, bool definitionsFresh,
        bool kernelBrokerConnected, uint kernelR5Mode)
    {
        if (!engineAvailable) return FileShieldHealth.ScannerUnavailable;
        // A connected broker in mode 2 counts as enforcing only with fresh definitions; with stale
        // ones it reports DefinitionsStale.
        if (kernelBrokerConnected && kernelR5Mode == 2u)
            return definitionsFresh ? FileShieldHealth.EnforcementActive : FileShieldHealth.DefinitionsStale;
        if (kernelBrokerConnected && kernelR5Mode == 1u)
            return FileShieldHealth.KernelObserveOnly;
        if (userModeRunning) return FileShieldHealth.UserModeMonitoring;
        if (!kernelBrokerConnected && !userModeRunning) return FileShieldHealth.Off;
        // Reached only with a connected broker whose mode is neither 1 nor 2 and no user-mode
        // monitor. Example: broker connected, mode 0, user mode off gives DriverUnavailable.
        return FileShieldHealth.DriverUnavailable;
    }

    /// <summary>
    /// Any value not listed, including undefined enum values, falls to the Off label.
    /// </summary>
    public static string StatusLabel(FileShieldHealth h) => h switch
    {
        FileShieldHealth.Off => "File Shield Off",
        FileShieldHealth.UserModeMonitoring => "Monitoring only (user-mode)",
        FileShieldHealth.DriverUnavailable => "Driver unavailable",
        FileShieldHealth.ScannerUnavailable => "Scanner unavailable",
        FileShieldHealth.DefinitionsStale => "Definitions stale",
        FileShieldHealth.KernelObserveOnly => "Kernel observe only (not blocking)",
        FileShieldHealth.EnforcementActive => "File Shield ON (R5.1 enforcing)",
        _ => "File Shield Off",
    };

    /// <summary>"Protected" may be displayed only at EnforcementActive — never on observe-only.</summary>
    public static bool MayShowProtected(FileShieldHealth h) => h == FileShieldHealth.EnforcementActive;

    /// <summary>Resolve from a verified same-machine enforcement probe.</summary>
    public static FileShieldHealth ResolveFromLiveProbe(IScanEngine engine, bool userModeRunning)
    {
        var probe = KernelFileShieldProbe.Probe(engine);
        // Unlike Resolve, a probe that reports Enforcing wins even before scanner health is
        // checked.
        if (probe.Enforcing) return FileShieldHealth.EnforcementActive;
        if (!probe.ScannerHealthy) return FileShieldHealth.ScannerUnavailable;
        if (probe.DriverLoaded && !probe.AttestedR51Image) return FileShieldHealth.DriverUnavailable;
        if (probe.DriverLoaded && probe.AttestedR51Image && !probe.HashRulesPresent) return FileShieldHealth.DefinitionsStale;
        if (probe.DriverLoaded && !probe.PolicyEnforcing) return FileShieldHealth.KernelObserveOnly;
        if (userModeRunning) return FileShieldHealth.UserModeMonitoring;
        if (!probe.DriverLoaded) return FileShieldHealth.DriverUnavailable;
        // Reached only when the driver is loaded, attested, has hash rules and reports policy
        // enforcing, yet the probe is not Enforcing and user mode is off.
        return FileShieldHealth.Off;
    }
}
