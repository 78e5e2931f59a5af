using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CyleTix.ModernUI;
using CyleTix.ModernUI.Engine;
using CyleTix.Tests.Gui.Window;
using static CyleTix.Tests.Gui.Window.ControlTree;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>The tray menu the program enables at start: closing the window hides it to the tray, "Open" brings it
/// back, "Quick scan" opens the scan screen, "Exit" really closes.</summary>
[Collection("GUI data directory")]
public sealed class TrayJobTests : JobEnvironment
{
    [Fact]
    public void CloseHidesToTrayAndTheMenuOpensScansAndExits()
    {
        WindowDisplay.Ensure();
        Environment.SetEnvironmentVariable("CYLETIX_HEADLESS_QA", "1");
        var form = new MainForm(new DemoScanEngine()) { AutoFitToWorkingArea = false };
        try
        {
            form.Show();
            form.EnableSystemTray();
            Application.DoEvents();
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
            var items = tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToList();
            Assert.Equal(4, items.Count);

            form.Close();
            Application.DoEvents();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);

            items[1].PerformClick();   // Quick scan
            Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Contains(Descendants(form), c => c.GetType().Name == "ScanScreen" && c.Visible);

            items[3].PerformClick();   // Exit
            Application.DoEvents();
            Assert.True(form.IsDisposed || !form.Visible);
            Assert.False(tray.Visible);
        }
        finally
        {
            form.Dispose();
            Environment.SetEnvironmentVariable("CYLETIX_HEADLESS_QA", null);
        }
    }
}
