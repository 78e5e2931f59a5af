using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CyleTix.ModernUI.Engine;
using CyleTix.Tests.Gui.Window;
using static CyleTix.Tests.Gui.Window.ControlTree;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Protection layer switches, trusted sites and IPs, scan exclusions and the parent PIN, as the
/// Protection, Web and Firewall, IPS, Settings and Parental Control screens store them: each is read back by a new
/// engine or policy, as after a restart.</summary>
[Collection("GUI data directory")]
public sealed class SettingsJobTests : JobEnvironment
{
    [Fact]
    public void ProtectionSwitchesAndTrustListsOutliveTheEngine()
    {
        var engine = new OfflineScanEngine();
        engine.SetModuleEnabled("usb", false);
        engine.SetModuleEnabled("rtshield", false);
        engine.AddUrlExclusion("example.org");
        engine.AddIpExclusion("192.0.2.10");

        var after = new OfflineScanEngine();
        var modules = after.GetModules().ToDictionary(m => m.Id, m => m.Enabled);
        Assert.False(modules["usb"]);
        Assert.False(modules["rtshield"]);
        Assert.Contains("example.org", after.GetUrlExclusions());
        Assert.Contains("192.0.2.10", after.GetIpExclusions());

        after.SetModuleEnabled("usb", true);
        after.RemoveUrlExclusion("example.org");
        Assert.True(new OfflineScanEngine().GetModules().Single(m => m.Id == "usb").Enabled);
        Assert.DoesNotContain("example.org", new OfflineScanEngine().GetUrlExclusions());
    }

    [Fact]
    public void ExcludedFileAndExtensionAreSkippedByScans()
    {
        var file = Path.Combine(DataDir, "keep", "report.docx");
        new OfflineScanEngine().AddExclusion(new ExclusionItem(file, ExclusionKind.File));
        new OfflineScanEngine().AddExclusion(new ExclusionItem(".iso", ExclusionKind.Extension));

        Assert.True(ScanPreferenceStore.IsExcluded(file));
        Assert.True(ScanPreferenceStore.IsExcluded(Path.Combine(DataDir, "disk.iso")));
        Assert.False(ScanPreferenceStore.IsExcluded(Path.Combine(DataDir, "keep", "other.docx")));
    }

    [Fact]
    public void ParentPinIsKeptAndGuardsItsOwnChange()
    {
        const string Policy = "CyleTix.ModernUI.Engine.ParentalControlPolicy";
        object? On(object target, string method, params object?[] args)
        {
            try { return target.GetType().GetMethod(method)!.Invoke(target, args); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        }
        var policy = Internal.Call(Policy, "Load", (string?)null)!;
        On(policy, "SetPin", "4826", "");
        On(policy, "Save", (string?)null);

        var loaded = Internal.Call(Policy, "Load", (string?)null)!;
        Assert.True((bool)loaded.GetType().GetProperty("HasPin")!.GetValue(loaded)!);
        Assert.True((bool)On(loaded, "VerifyPin", "4826")!);
        Assert.False((bool)On(loaded, "VerifyPin", "0000")!);
        Assert.Throws<UnauthorizedAccessException>(() => On(loaded, "SetPin", "1111", "0000"));
        Assert.Throws<ArgumentException>(() => On(loaded, "SetPin", "12a4", "4826"));
    }

    [Fact]
    public void AppLockedOnTheAppsPageIsStoredAsTheGuardMatchesItsProcess()
    {
        WindowDisplay.Ensure();
        // A program in the user's profile, running: the guard compares each entry with MainModule.FileName.
        var game = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "game-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy("/bin/sleep", game);
        var screenType = typeof(OfflineScanEngine).Assembly.GetType("CyleTix.ModernUI.Screens.ParentalControlScreen", true)!;
        using var screen = (Control)Activator.CreateInstance(screenType, new DemoScanEngine())!;
        using var running = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false })!;
        try
        {
            var add = Descendants(screen).Single(c => c.GetType().Name == "FlatButton" && c.Text == CyleTix.ModernUI.Localization.L.T("family.apps.add"));
            var page = add.Parent!;
            while (!page.Controls.OfType<TextBox>().Any()) page = page.Parent!;
            page.Controls.OfType<TextBox>().Single().Text = game;
            Click(add);

            var policy = Internal.Call("CyleTix.ModernUI.Engine.ParentalControlPolicy", "Load", (string?)null)!;
            var stored = Assert.Single((string[])policy.GetType().GetProperty("Applications")!.GetValue(policy)!);
            Assert.True((bool)Internal.Call("CyleTix.ModernUI.Engine.ParentalAppGuard", "AllowedTarget", stored)!);
            Assert.Equal(running.MainModule!.FileName, stored);
        }
        finally
        {
            try { running.Kill(); } catch (InvalidOperationException) { }
            running.WaitForExit();
            File.Delete(game);
        }
    }
}
