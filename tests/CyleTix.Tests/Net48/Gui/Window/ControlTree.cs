using System.Reflection;
using System.Windows.Forms;

namespace CyleTix.Tests.Gui.Window;

/// <summary>Walking and driving the controls a window or screen builds, for the GUI tests.</summary>
internal static class ControlTree
{
    /// <summary>Every control below <paramref name="c"/>, depth first, without <paramref name="c"/> itself.</summary>
    public static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    /// <summary>A click as the user gives it, also on painted controls that have no PerformClick.</summary>
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [EventArgs.Empty]);
}
