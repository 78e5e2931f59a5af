/*
 * Maps a protection module and the current runtime capabilities to its displayed state: a disabled
 * module or a missing engine is Off, each known module id then picks Active, Monitoring or
 * RequiresDriver from the runtime flags, and unknown ids get RequiresDriver.
 */
using CyleTix.Detection;using System.Globalization;



namespace CyleTix.ModernUI.Engine;

public readonly record struct CommercialFeatureRuntime(
    bool EngineAvailable, bool FileShieldRunning, bool UsbScanEnabled, bool NetworkEnforcementActive, bool KernelFileShieldEnforcing = false);

public static class CommercialFeatureStatus
{
    public static CommercialFeatureState Resolve(ProtectionModule module, CommercialFeatureRuntime runtime)
    {
        if (!module.Enabled)
            return CommercialFeatureState.Off;
        if (!runtime.EngineAvailable)
            return CommercialFeatureState.Off;

        // For "rtshield", kernel enforcement takes precedence over a running file shield; "usb"
        // needs both the file shield and USB scanning, and can never report Active.
        return module.Id switch
        {
            "rtshield" => runtime.KernelFileShieldEnforcing
                ? CommercialFeatureState.Active
                : runtime.FileShieldRunning ? CommercialFeatureState.Monitoring : CommercialFeatureState.RequiresDriver,
            "usb" => runtime.FileShieldRunning && runtime.UsbScanEnabled
                ? CommercialFeatureState.Monitoring
                : CommercialFeatureState.RequiresDriver,
            "firewall" => runtime.NetworkEnforcementActive
                ? CommercialFeatureState.Active
                : CommercialFeatureState.RequiresDriver,
            _ => CommercialFeatureState.RequiresDriver
        };
    }
}
