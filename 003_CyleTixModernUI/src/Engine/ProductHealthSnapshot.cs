namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Separate GUI/service health states. Do not collapse these into one boolean: manual scans, background
/// monitoring, and kernel device enforcement are distinct capabilities with different failure modes.
/// </summary>
public sealed record ProductHealthSnapshot(
    bool Licensed,
    bool EngineReady,
    bool DefinitionsValid,
    bool UserModeShieldObserving,
    bool KernelEnforcementActive,
    bool NetworkEnforcementActive,
    string? EngineDetail,
    string? DefinitionsDetail,
    bool ServiceEngineHealthy = false)
{
    public bool CanOnDemandScan => EngineReady && DefinitionsValid;

    /// <summary>True only when the kernel is enforcing AND either an on-demand scan can run or the service engine is
    /// healthy.</summary>
    public bool MayClaimProtected =>
        (KernelEnforcementActive && CanOnDemandScan) || (KernelEnforcementActive && ServiceEngineHealthy);

    public static ProductHealthSnapshot From(IScanEngine engine, bool licensed)
    {
        var def = engine.GetDefinitions();
        // Needs a version string, a positive signature count and an available engine; the adapter
        // can report "bundled" as that version.
        var definitionsValid = !string.IsNullOrWhiteSpace(def.Version) && def.SignatureCount > 0 && engine.IsEngineAvailable;
        var engineReady = engine.IsEngineAvailable && definitionsValid;
        var deferred = engine as DeferredEngine;
        string? engineDetail = null;
        if (deferred != null)
        {
            // Deferred engines explain why they are not ready: still starting, or their last
            // error.
            engineDetail = deferred.IsStarting ? "starting" : deferred.LastError;
        }

        var shield = GuiRealtimeShield.Current?.Running ?? false;
        var kernel = KernelFileShieldProbe.Probe(engine);
        // Positional order matters: engineReady fills EngineReady and definitionsValid fills
        // DefinitionsValid.
        return new ProductHealthSnapshot(
            licensed,
            engineReady,
            definitionsValid,
            shield,
            kernel.Enforcing,
            NetworkEnforcementActive: false,
            engineDetail,
            definitionsValid ? $"{def.Version} / {def.SignatureCount:N0} sigs" : "Definitions missing or not loaded",
            KernelFileShieldProbe.ServiceEngineReady());
    }
}
