/*
 * Fixes a label to the given width with its text centered along the top, returning the label for
 * chaining.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleTix.ModernUI.Screens;

internal static class LabelLayoutExtensions
{
    public static Label CenterIn(this Label l, int width)
    {
        l.AutoSize = false;
        l.Width = width;
        l.TextAlign = ContentAlignment.TopCenter;
        return l;
    }
}
