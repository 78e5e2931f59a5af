namespace CyleTix.ModernUI.Engine;

/// <summary>Version constants. One place to bump for a release.</summary>
public static class AppBuildInfo
{
    /// <summary>
    /// Kept apart from the assembly version; VersionNumeric reads the assembly instead, and its
    /// fallback differs from this value.
    /// </summary>
    public const string Version = "1.0.4.1";
    /// <summary>Lowest installed release that can be repaired in place by this payload.</summary>
    public const string MinimumBaselineVersion = "1.0.2";
    public const string BuildLabel = "Release";                  // Beta | Preview | Release
    public const string Channel = "stable";

    /// <summary>Four-part assembly version (e.g. 1.0.0.0).</summary>
    public static string VersionNumeric =>
        typeof(AppBuildInfo).Assembly.GetName().Version?.ToString(4) ?? "1.0.3.0";

    /// <summary>Display version — the product semantic version.</summary>
    public static string Display => Version;
}
