/*
 * Serves fixed in-memory sample data through the performance service interface: a startup app list
 * that callers can toggle and a set of cleanup categories with preset sizes. Toggles change only
 * this instance's list and are lost when it is discarded.
 */
using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Services;

public sealed class DemoPerformanceService : IPerformanceService
{
    private readonly List<StartupApp> _startup = new()
    {
        new("OneDrive", "Microsoft Corporation", ImpactLevel.Medium, true),
        new("Steam", "Valve Corp.", ImpactLevel.High, true),
        new("Spotify", "Spotify AB", ImpactLevel.High, false),
        new("Microsoft Teams", "Microsoft Corporation", ImpactLevel.High, true),
        new("Adobe Updater", "Adobe Inc.", ImpactLevel.Low, true),
        new("Discord", "Discord Inc.", ImpactLevel.Medium, false),
        new("Realtek HD Audio Mgr", "Realtek", ImpactLevel.Low, true),
    };

    /// <summary>
    /// Returns the live list itself, so callers see later changes made through SetStartupEnabled.
    /// </summary>
    public IReadOnlyList<StartupApp> GetStartupApps() => _startup;

    public void SetStartupEnabled(string appName, bool enabled)
    {
        var index = _startup.FindIndex(a => a.Name == appName);
        // Only the first exact, case-sensitive name match changes; an unknown name leaves the list
        // untouched. The with copy replaces the entry in place.
        if (index >= 0) _startup[index] = _startup[index] with { Enabled = enabled };
    }

    /// <summary>
    /// Builds a new list on each call with sizes in bytes, e.g. 1240L * 1024 * 1024 =
    /// 1,300,234,240.
    /// </summary>
    public IReadOnlyList<CleanupCategory> GetCleanupCategories() => new List<CleanupCategory>
    {
        new("Temporary files", "Windows and app temp files no longer needed.", 1240L * 1024 * 1024),
        new("Browser caches", "Cached pages and images from your browsers.", 860L * 1024 * 1024),
        new("Application logs", "Old diagnostic and crash logs.", (long)(312 * 1024 * 1024)),
        new("Recycle Bin", "Files already sent to the Recycle Bin.", 2050L * 1024 * 1024),
        new("Update leftovers", "Installers and files from past updates.", (long)(540 * 1024 * 1024)),
        new("Thumbnail cache", "Regenerable Explorer thumbnail cache.", 128L * 1024 * 1024),
    };
}
