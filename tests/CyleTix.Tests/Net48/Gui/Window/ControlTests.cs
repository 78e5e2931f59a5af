using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CyleTix.ModernUI;
using static CyleTix.Tests.Gui.Window.ControlTree;

namespace CyleTix.Tests.Gui.Window;

/// <summary>
/// The painted controls the screens rest on (internal to RalleRio, so reached by name): fitted
/// fonts for labels, the clean-up check boxes, the schedule's day chips, and screenshot painting.
/// </summary>
[Collection(GuiDataDir.Name)]
public class ControlTests
{
    static Type Ui(string name) => typeof(MainForm).Assembly.GetType("CyleTix.ModernUI." + name, true)!;

    [Fact]
    public void FitFontKeepsAFittingFontAndShrinksALongTextDownToTheFloor()
    {
        WindowDisplay.Ensure();
        var fit = Ui("Controls.Draw").GetMethod("FitFont")!;
        using var font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);
        Assert.Same(font, fit.Invoke(null, ["OK", font, 400, 8f]));
        var text = "A rather long caption that cannot fit";
        int wide = TextRenderer.MeasureText(text, font).Width;
        using var smaller = (Font)fit.Invoke(null, [text, font, wide * 3 / 4, 6f])!;
        Assert.True(smaller.Size < font.Size && smaller.Size >= 6f && smaller.Style == FontStyle.Bold);
        Assert.True(TextRenderer.MeasureText(text, smaller, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width <= wide * 3 / 4);
        using var floor = (Font)fit.Invoke(null, [text, font, 10, 9f])!;
        Assert.Equal(9f, floor.Size);
    }

    [Fact]
    public void CheckTickAndChipToggleFlipOnClickAndReportTheNewState()
    {
        WindowDisplay.Ensure();
        using var tick = (Control)Activator.CreateInstance(Ui("Controls.CheckTick"))!;
        var checkedProp = tick.GetType().GetProperty("Checked")!;
        int changes = 0;
        tick.GetType().GetEvent("CheckedChanged")!.AddEventHandler(tick, new EventHandler((_, _) => changes++));
        checkedProp.SetValue(tick, true);
        checkedProp.SetValue(tick, true);
        Assert.Equal(1, changes);
        Click(tick);
        Assert.False((bool)checkedProp.GetValue(tick)!);
        Assert.Equal(2, changes);

        using var chip = (Control)Activator.CreateInstance(Ui("Controls.ChipToggle"))!;
        var selected = chip.GetType().GetProperty("Selected")!;
        bool seen = false;
        // The schedule saves the days from its Click handler, so the chip must flip first.
        chip.Click += (_, _) => seen = (bool)selected.GetValue(chip)!;
        Click(chip);
        Assert.True(seen);
        Click(chip);
        Assert.False((bool)selected.GetValue(chip)!);
    }

    [Fact]
    public void ScreenCapturePaintsTheChildControls()
    {
        WindowDisplay.Ensure();
        using var panel = new Panel { Size = new Size(60, 40), BackColor = Color.White };
        var child = new Panel { Bounds = new Rectangle(30, 10, 20, 20), BackColor = Color.Red };
        panel.Controls.Add(child);
        using var bmp = new Bitmap(60, 40);
        Ui("Controls.ControlCapture").GetMethod("DrawToBitmap")!.Invoke(null, [panel, bmp, new Rectangle(0, 0, 60, 40)]);
        Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(40, 20).ToArgb());
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(5, 5).ToArgb());
    }

    [Fact]
    public void ReflowKeepsAnIconOnlyButtonAtItsDesignedHeight()
    {
        WindowDisplay.Ensure();
        // The AI Assistant's send button: no caption, an icon, 52 x 50 at the right of its row.
        using var root = new Panel { Size = new Size(600, 80) };
        var send = (Control)Activator.CreateInstance(Ui("Controls.FlatButton"))!;
        send.GetType().GetProperty("IconName")!.SetValue(send, "send");
        send.Text = "";
        send.Bounds = new Rectangle(548, 10, 52, 50);
        root.Controls.Add(send);
        var layoutType = Ui("ResponsiveLayout");
        var layout = Activator.CreateInstance(layoutType, true)!;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        layoutType.GetMethod("Remember", flags)!.Invoke(layout, [root]);
        layoutType.GetMethod("Apply", flags)!.Invoke(layout, [root, 600]);
        Assert.Equal(50, send.Height);
    }
}
