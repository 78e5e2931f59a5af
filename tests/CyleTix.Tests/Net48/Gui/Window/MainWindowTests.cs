using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyleTix.ModernUI;
using CyleTix.ModernUI.Engine;
using static CyleTix.Tests.Gui.Window.ControlTree;

namespace CyleTix.Tests.Gui.Window;

/// <summary>The main window as the program builds it, on the demo engine, driven through its navigation.</summary>
[Collection(GuiDataDir.Name)]
public class MainWindowTests
{
    static readonly Dictionary<string, string> ScreenFor = new()
    {
        ["Dashboard"] = "DashboardScreen", ["Scan"] = "ScanScreen", ["Protection"] = "ProtectionScreen",
        ["Web & Firewall"] = "WebFirewallScreen", ["Performance"] = "PerformanceScreen",
        ["Parental Control"] = "ParentalControlScreen", ["VAPT Audit"] = "VaptScreen",
        ["OS Doctor & Tools"] = "OsDoctorScreen", ["Update"] = "UpdateScreen", ["Vault"] = "VaultScreen",
        ["Logs"] = "LogsScreen", ["AI Assistant"] = "AIAssistantScreen", ["Settings"] = "SettingsScreen",
        ["Account"] = "AboutScreen", ["Help"] = "HelpScreen",
    };

    /// <summary>The screen the content host shows: a visible screen with no screen above it.</summary>
    static UserControl Shown(Form form) => Descendants(form).OfType<UserControl>()
        .Single(c => c.Visible && !Ancestors(c).OfType<UserControl>().Any());

    static IEnumerable<Control> Ancestors(Control c) { for (var p = c.Parent; p != null; p = p.Parent) yield return p; }

    static void Run(Action<MainForm> body)
    {
        WindowDisplay.Ensure();
        var data = Path.Combine(Path.GetTempPath(), "gui-window-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", data);
        // As on screenshot runs: no parental app guard, backup service or scheduler.
        Environment.SetEnvironmentVariable("CYLETIX_HEADLESS_QA", "1");
        // The screens' licensing-portal calls (trial, app version, licence status) stay on this machine.
        foreach (var name in new[] { "CYLETIX_ACTIVATION_URL", "CYLETIX_APPVERSION_URL", "CYLETIX_LICENSE_STATUS_URL", "CYLETIX_TRIAL_URL" })
            Environment.SetEnvironmentVariable(name, "http://127.0.0.1:9/api/" + name.Substring(8).ToLowerInvariant() + ".php");
        var form = new MainForm(new DemoScanEngine()) { AutoFitToWorkingArea = false };
        try
        {
            form.Show();
            Application.DoEvents();
            body(form);
        }
        finally
        {
            form.Dispose();
            Environment.SetEnvironmentVariable("CYLETIX_HEADLESS_QA", null);
            Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", null);
            try { Directory.Delete(data, true); } catch { }
        }
    }

    [Fact]
    public void WindowOpensAndEachNavigationEntryOpensItsScreen()
    {
        Run(form =>
        {
            Assert.True(form.Visible);
            Assert.Equal("DashboardScreen", Shown(form).GetType().Name);
            var names = form.ScreenNames;
            Assert.Equal(ScreenFor.Keys.Where(k => k != "AI Assistant"), names);
            for (int i = 0; i < names.Count; i++)
            {
                form.NavigateTo(i);
                Application.DoEvents();
                // A screen whose construction throws is replaced by LoadFailureScreen.
                Assert.Equal(ScreenFor[names[i]], Shown(form).GetType().Name);
            }
        });
    }

    [Fact]
    public void DirectRoutesReachTheViewTheirNamesSay()
    {
        Run(form =>
        {
            string Screen() => Shown(form).GetType().Name;
            // The privacy cards are Protection tabs 1..3, after Shields.
            form.ShowProtectionCard("webcam_mic");
            Assert.Equal("ProtectionScreen", Screen());
            var tabs = Descendants(Shown(form)).First(c => c.GetType().Name == "PillTabBar");
            Assert.Equal(2, (int)tabs.GetType().GetProperty("SelectedIndex")!.GetValue(tabs)!);
            Assert.Contains(Descendants(Shown(form)), c => c.GetType().Name == "PrivacyProtectionScreen" && c.Visible);

            form.ShowUsbDoctor();
            Assert.Equal("OsDoctorScreen", Screen());
            form.ShowSheetTab(3);
            Assert.Equal("VaptScreen", Screen());
            // Sheets 5..7 are the Settings feature pages.
            form.ShowSheetTab(6);
            Assert.Equal("SettingsScreen", Screen());
            form.ShowPcTunerTab(1);
            Assert.Equal("PerformanceScreen", Screen());
            Assert.Contains(Descendants(Shown(form)), c => c.GetType().Name == "BoosterToolsScreen" && c.Visible);
            form.ShowIpsBlocked();
            Assert.Equal("IpsScreen", Screen());
            form.ShowTallyBackup();
            Assert.Equal("VaultScreen", Screen());
            Assert.Contains(Descendants(Shown(form)), c => c.GetType().Name == "TallyBackupScreen" && c.Visible);
        });
    }
}
