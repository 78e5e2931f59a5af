using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsControl = System.Windows.Forms.Control;

namespace CyleTix.ModernUI;

/// <summary>
/// Single source of truth for the modern visual system. All colours come from a flat blue/green
/// palette — no gradients, no shadows. Anything in the codebase that needs a colour should look up
/// a token here rather than embed an ARGB literal.
/// </summary>
internal static class Theme
{
    // Spacing tokens.
    public const int SpaceXs = 4, SpaceSm = 8, SpaceMd = 16, SpaceLg = 24, SpaceXl = 32;
    public const int ControlHeight = 36;
    public const int ButtonHeight = 36;
    public const int ButtonMinWidth = 120;
    public const int CardRadius = 12;  // matches react .pc-card
    public const int NarrowBreakpoint = 720;
    public const int SidebarWidthToken = 228;

    /// <summary>
    /// System DPI (Windows 10 1607+). Failures are caught by the caller.
    /// </summary>
    [DllImport("user32.dll", CallingConvention = CallingConvention.Winapi)]
    private static extern int GetDpiForSystem();

    public static string FontFamily
    {
        get
        {
            var lang = Localization.L.Lang;
            // Indic-script language codes get Nirmala UI, which covers those scripts; every other
            // language uses Segoe UI.
            return lang is "hi" or "pa" or "ta" or "te" or "bn" or "mr" or "ml" or "gu"
                or "kn" or "as" or "or" or "ur" or "sa"
                ? "Nirmala UI"
                : "Segoe UI";
        }
    }

    /// <summary>
    /// Returns 96/dpi when the system DPI is above 96, otherwise 1.
    /// </summary>
    private static float DpiScale
    {
        get
        {
            try
            {
                // GetDpiForSystem is missing on Windows older than 10 1607, so the call throws and
                // the catch falls back to a scale of 1.
                var dpi = GetDpiForSystem();
                // For example, 144 dpi gives 96/144 ≈ 0.667, and 96 dpi or lower gives 1.
                if (dpi > 96) return 96f / dpi;
            }
            catch { }
            return 1f;
        }
    }

    /// <summary>
    /// Every font is constructed as: new Font(family, ptSize, style, GraphicsUnit.Point).
    /// </summary>
    private static Font MakeDpiNormalizedFont(string family, float ptSize, FontStyle style)
    {
        // Sizes are in points, so GDI+ turns them into pixels using the device DPI.
        return new Font(family, ptSize, style, GraphicsUnit.Point);
    }

    /// <summary>Big headline numeral (e.g. safety score, hero titles).</summary>
    public static Font Display(float size = 22, FontStyle style = FontStyle.Bold) =>
        MakeDpiNormalizedFont(FontFamily, size, style);

    /// <summary>Page titles and large card headings.</summary>
    public static Font Title(float size = 16, FontStyle style = FontStyle.Bold) =>
        MakeDpiNormalizedFont(FontFamily, size, style);

    /// <summary>Section headings within a page.</summary>
    public static Font Heading(float size = 12, FontStyle style = FontStyle.Bold) =>
        MakeDpiNormalizedFont(FontFamily, size, style);

    /// <summary>Body copy.</summary>
    public static Font Body(float size = 9.5f, FontStyle style = FontStyle.Regular) =>
        MakeDpiNormalizedFont(FontFamily, size, style);

    /// <summary>Small / caption text.</summary>
    public static Font Small(float size = 8.5f, FontStyle style = FontStyle.Regular) =>
        MakeDpiNormalizedFont(FontFamily, size, style);

    /// <summary>Monospace label value (paths, hashes).</summary>
    public static Font Mono(float size = 9.5f, FontStyle style = FontStyle.Regular) =>
        MakeDpiNormalizedFont("Consolas", size, style);

    /// <summary>
    /// The input must hold at least six hex digits after an optional leading '#'. Fewer digits make
    /// Substring throw, and any digits past six are ignored. Alpha is always 255, so "#185FA5"
    /// gives (255, 24, 95, 165).
    /// </summary>
    public static Color FromHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Color.FromArgb(255,
            Convert.ToInt32(hex.Substring(0, 2), 16),
            Convert.ToInt32(hex.Substring(2, 2), 16),
            Convert.ToInt32(hex.Substring(4, 2), 16));
    }

    // Sidebar (React .pc-sidebar — deep navy #042C53).
    public static readonly Color SidebarNavy = FromHex("#042C53");
    /// <summary>
    /// Same value as Primary, so the active nav item matches the brand card colour.
    /// </summary>
    public static readonly Color NavActive = FromHex("#185FA5");   // .pc-nav-item.active (solid card colour)
    public static readonly Color NavActiveBar = FromHex("#85B7EB"); // .pc-nav-item.active::before (accent bar)

    // React brand tokens (.pc-card / .pc-btn-primary).
    public static readonly Color Primary = FromHex("#185FA5");      // cards + primary button (brand)
    /// <summary>
    /// Same navy as SidebarNavy and HeroNavy.
    /// </summary>
    public static readonly Color PrimaryDark = FromHex("#042C53");

    // Page background & cards (light theme).
    public static readonly Color AppBackground = FromHex("#F4F7FB"); // .pc-main bg
    public static readonly Color Card = FromHex("#FFFFFF");          // .pc-card bg
    public static readonly Color CardBorder = FromHex("#E3EAF3");    // .pc-card border

    // Safety hero (dashboard) — solid navy #042C53.
    public static readonly Color HeroNavy = FromHex("#042C53");

    // Typography / text colours.
    public static readonly Color TextDark = FromHex("#16263C");      // .pc-card-title / body
    /// <summary>
    /// Muted text, also used as the accent on the toast's outline Allow button.
    /// </summary>
    public static readonly Color TextMuted = FromHex("#5B6B82");      // .pc-card-sub
    public static readonly Color TextOnDark = FromHex("#FFFFFF");
    public static readonly Color TextOnDarkDim = FromHex("#9FB4CE"); // dim nav text on navy sidebar

    // Semantic accents.
    public static readonly Color Green = FromHex("#1D9E75");
    /// <summary>
    /// Each Soft colour is the pale background that goes behind the accent just above it, such as
    /// pills and badges.
    /// </summary>
    public static readonly Color GreenSoft = FromHex("#E4F6EE");
    public static readonly Color Purple = FromHex("#534AB7");
    public static readonly Color PurpleSoft = FromHex("#ECEAFA");
    public static readonly Color Amber = FromHex("#E0A106");
    public static readonly Color AmberSoft = FromHex("#FBF1D6");
    public static readonly Color Red = FromHex("#D7443E");
    public static readonly Color RedSoft = FromHex("#FBE6E5");

    // Toggle off-track (disabled switches, outline button border tint).
    public static readonly Color ToggleOff = FromHex("#C5D0DE");
}
