using System.Reflection;

namespace CyleTix.ModernUI.Controls;

/// <summary>
/// Control.DrawToBitmap for screen captures. Mono's DrawToBitmap paints only the control itself,
/// clipped to its bounds in the parent's coordinates, so there the control and each visible child
/// (back to front) are painted directly into the bitmap through their own paint handlers.
/// </summary>
internal static class ControlCapture
{
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    private static readonly MethodInfo? PaintBackground = typeof(Control).GetMethod("OnPaintBackground", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo? Paint = typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic);

    public static void DrawToBitmap(Control control, Bitmap bitmap, Rectangle targetBounds)
    {
        if (!OnMono) { control.DrawToBitmap(bitmap, targetBounds); return; }
        using var g = Graphics.FromImage(bitmap);
        g.SetClip(targetBounds);
        g.TranslateTransform(targetBounds.X, targetBounds.Y);
        PaintTree(control, g);
    }

    private static void PaintTree(Control control, Graphics g)
    {
        var state = g.Save();
        g.IntersectClip(new Rectangle(Point.Empty, control.Size));
        if (!g.IsVisibleClipEmpty)
        {
            var args = new PaintEventArgs(g, Rectangle.Round(g.VisibleClipBounds));
            try
            {
                PaintBackground?.Invoke(control, [args]);
                Paint?.Invoke(control, [args]);
            }
            catch (TargetInvocationException) { }
            // Children are painted from the back of the z-order to the front.
            var children = control.Controls.Cast<Control>().Where(c => c.Visible).Reverse().ToArray();
            foreach (var child in children)
            {
                var inner = g.Save();
                g.TranslateTransform(child.Left, child.Top);
                PaintTree(child, g);
                g.Restore(inner);
            }
        }
        g.Restore(state);
    }
}
