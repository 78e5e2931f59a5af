/*
 * Loads the brand logo PNG once and draws it scaled and centred into a rectangle. The Logo getter
 * looks in the Assets subfolder first, then in the base directory. It copies the decoded image
 * into a Bitmap so the file stream can be closed, and it caches that Bitmap under a lock. A failed
 * load leaves the cache empty, so the next call tries again.
 */
using System;
using System.Drawing;
using System.IO;

namespace CyleTix.ModernUI.Engine;

internal static class BrandAssets
{
    private static readonly object Gate = new();
    private static Image? _logo;

    public static Image? Logo
    {
        get
        {
            lock (Gate)
            {
                if (_logo is not null) return _logo;
                try
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "Assets", "cyletix-logo.png");
                    if (!File.Exists(path))
                        path = Path.Combine(AppContext.BaseDirectory, "cyletix-logo.png");
                    if (!File.Exists(path)) return null;
                    using var stream = File.OpenRead(path);
                    using var loaded = Image.FromStream(stream);
                    // The copy keeps its pixels after the stream and the loaded image are
                    // disposed.
                    _logo = new Bitmap(loaded);
                    return _logo;
                }
                catch { return null; }
            }
        }
    }

    public static void DrawLogo(Graphics g, Rectangle dest)
    {
        var logo = Logo;
        if (logo is null || dest.Width <= 0 || dest.Height <= 0) return;
        // Uses one scale factor for both axes to keep the aspect ratio: a 200x100 logo in a 50x50
        // rectangle scales by 0.25 to 50x25, offset 12 pixels down.
        var scale = Math.Min((float)dest.Width / logo.Width, (float)dest.Height / logo.Height);
        var w = Math.Max(1, (int)Math.Round(logo.Width * scale));
        var h = Math.Max(1, (int)Math.Round(logo.Height * scale));
        var x = dest.X + (dest.Width - w) / 2;
        var y = dest.Y + (dest.Height - h) / 2;
        // The caller's quality settings are saved here and restored after drawing, so later
        // drawing on the same Graphics is unchanged.
        var prev = g.InterpolationMode;
        var prevSmooth = g.SmoothingMode;
        var prevOffset = g.PixelOffsetMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(logo, new Rectangle(x, y, w, h));
        g.InterpolationMode = prev;
        g.SmoothingMode = prevSmooth;
        g.PixelOffsetMode = prevOffset;
    }
}
