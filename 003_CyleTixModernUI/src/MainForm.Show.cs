using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI;

/// <summary>Direct routes to secondary views (screen captures and in-app links), each through the hub screen that holds it.</summary>
public sealed partial class MainForm
{
    /// <summary>A module's own settings: Web opens the Web &amp; Firewall settings tab, Cleanup the Performance clean-up tab, IPS its screen.</summary>
    public void ShowModule(string module)
    {
        switch (module)
        {
            case "Web": ShowWebTab(1); break;
            case "Cleanup": ShowPerformanceTab(1); break;
            case "IPS": OpenIpsTab(0); break;
            default: NavigateTo(Idx(module)); break;
        }
    }

    /// <summary>A section inside Web &amp; Firewall: trusted sites, the LAN adapters view, or the guest Wi-Fi card.</summary>
    public void ShowDisclosureSection(string section)
    {
        switch (section)
        {
            case "web-exclusions": ShowWebTab(2); break;
            case "applied-guard-adapters": ShowWebTab(3); SelectLanMode(1); break;
            case "guest-wifi-qr": ShowWebTab(3); SelectLanMode(2); break;
        }
    }

    /// <summary>PC tuner tab 0 (RAM) or 1 (privacy); Performance shows them after Startup and Clean-up.</summary>
    public void ShowPcTunerTab(int tab) => ShowPerformanceTab(2 + tab);

    public void ShowLanInspector() { ShowWebTab(3); SelectLanMode(0); }

    /// <summary>A privacy card of the Protection screen by its id: safe banking, webcam and microphone, or folder lock.</summary>
    public void ShowProtectionCard(string card)
    {
        var tab = Array.IndexOf(new[] { "safe_banking", "webcam_mic", "folder_locker" }, card);
        if (tab >= 0) ShowPrivacyTab(tab);
        else NavigateTo(Idx("Protection"));
    }

    public void ShowParentalTab(int tab) => ShowFeatureTab("Parental Control", tab);

    /// <summary>
    /// One numbering over the tabbed sheets: 0..4 are the VAPT Audit tabs, and 5, 6 and 7 the
    /// Settings feature sheets schedule, exclusions and engine.
    /// </summary>
    public void ShowSheetTab(int tab)
    {
        if (tab < 5) ShowFeatureTab("VAPT Audit", tab);
        else if (tab < 8) ShowSettingsFeature(new[] { "schedule", "exclusions", "engine" }[tab - 5]);
    }

    public void ShowUsbDoctor() => ShowFeatureTab("OS Doctor & Tools", 1);
    public void ShowFileShredder() => ShowFeatureTab("OS Doctor & Tools", 2);
    public void ShowRecoverySnapshots() => ShowVaultTab(1);
    public void ShowTallyBackup() => ShowVaultTab(2);
    public void ShowIpsSettings() => OpenIpsTab(0);
    public void ShowIpsBlocked() => OpenIpsTab(1);
    public void ShowIpsExclusions() => OpenIpsTab(2);
}
