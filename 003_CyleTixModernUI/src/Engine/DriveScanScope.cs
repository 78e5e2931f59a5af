using System.IO;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Drive enumeration and top-level file discovery for drive-scoped scans.
///
/// Enumeration reads drive metadata and a TOP-LEVEL sweep only; it never
/// recurses an entire volume.
/// </summary>
public static class DriveScanScope
{
    /// <summary>A selectable drive for the pick-list (removable + fixed only).</summary>
    public sealed record DriveEntry(
        string Root,
        string VolumeLabel,
        DriveType Type,
        bool IsReady,
        long TotalBytes,
        string DisplayName);

    /// <summary>
    /// Removable and fixed drives presented as scan-root choices.
    /// Errors on any single drive are swallowed so one bad drive
    /// can't blank the whole list.
    /// </summary>
    public static IReadOnlyList<DriveEntry> ListSelectableDrives()
    {
        var results = new List<DriveEntry>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
                    if (!d.IsReady) continue; // empty card readers etc. — skip, don't fail
                    var root = d.RootDirectory.FullName;
                    var label = "";
                    try { label = d.VolumeLabel ?? ""; } catch { /* label may not be readable */ }
                    long total = 0;
                    try { total = d.TotalSize; } catch { /* unready, but ready can still throw */ }
                    var typeLabel = d.DriveType == DriveType.Removable ? "Removable" : "Fixed";
                    var display = string.IsNullOrWhiteSpace(label)
                        ? $"{root} ({typeLabel})"
                        : $"{root} {label} ({typeLabel})";
                    results.Add(new DriveEntry(root, label, d.DriveType, true, total, display));
                }
                catch { /* skip a single bad drive, keep enumerating the rest */ }
            }
        }
        catch { /* enumeration itself failed — return what we have */ }
        results.Sort((a, b) => string.Compare(a.Root, b.Root, StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// Top-level (non-recursive) file list under the given roots, capped for UI
    /// responsiveness. Directories are skipped; per-root errors are swallowed
    /// so an offline drive can't kill the discovery pass.
    /// </summary>
    public static IReadOnlyList<string> EnumerateTopLevelFiles(
        IEnumerable<string> roots, int perDriveCap = 400, int overallCap = 2000)
    {
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            var perDrive = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!seen.Add(f)) continue; // overlapping roots dedupe
                    files.Add(f);
                    if (++perDrive >= perDriveCap || files.Count >= overallCap) break;
                }
            }
            catch { /* per-drive permission/IO failure — skip it, never break the whole pass */ }
            if (files.Count >= overallCap) break;
        }
        return files;
    }

    /// <summary>One-line label for the selected drives, e.g. "E:\, F:\ (2 drives)".</summary>
    public static string ScopeLabel(IReadOnlyList<string> roots)
    {
        if (roots.Count == 0) return "(none)";
        if (roots.Count == 1) return roots[0];
        return string.Join(", ", roots) + $" ({roots.Count} drives)";
    }
}
