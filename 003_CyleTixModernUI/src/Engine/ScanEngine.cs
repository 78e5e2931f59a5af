/*
 * Turns scan outcomes into user-facing text and describes what a scan covers. ScanDisplay picks a
 * localization key for the result and rewrites a raw engine diagnostic line into a localized
 * summary when it matches the expected pattern. ScanCounters holds the running tallies, and
 * ScanJob records the selected scope; each factory method copies the given roots into a list and
 * sets the scope kind.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Engine;

internal static class ScanDisplay
{
    // Raw third-party diagnostics must never be the user-facing contract.
    public static string ResultKey(long threats, bool cancelled, bool engineFailed)
    {
        // Order sets priority: a cancelled scan with 3 threats still reports cancelled, and found
        // threats outrank an engine failure.
        if (cancelled) return "scan.result.cancelled";
        if (threats > 0) return "scan.result.threats";
        return engineFailed ? "scan.result.errors" : "scan.result.clean";
    }

    public static string Summary(long scanned, long skipped, long threats, long seconds)
    {
        // The skipped variant is used only when at least one item was skipped, so a count of zero
        // skipped stays out of the text.
        return L.T(skipped > 0 ? "scan.summary.friendly_skipped" : "scan.summary.friendly",
            scanned, skipped, threats, seconds);
    }

    public static string Detail(string text)
    {
        // Captures scanned, skip, det and the seconds count in that order; the enum and sub values
        // must be present but are discarded.
        var match = Regex.Match(text ?? string.Empty,
            @"enum=\d+\s+sub=\d+\s+scanned=(\d+)\s+skip=(\d+).*det=(\d+)\s+(\d+)s");
        // When the pattern does not match, the raw text is shown with any " (capped)" marker
        // removed; null input yields an empty string.
        return match.Success
            ? Summary(long.Parse(match.Groups[1].Value), long.Parse(match.Groups[2].Value),
                long.Parse(match.Groups[3].Value), long.Parse(match.Groups[4].Value))
            : (text ?? string.Empty).Replace(" (capped)", string.Empty);
    }
}

public sealed class ScanCounters
{
    public long Enumerated, Submitted, Scanned, Skipped, Failed;
    public long Detected, Quarantined, DirSkipped;
}

/// <summary>
/// Describes what the user actually selected. The physical work list alone is
/// not enough: an empty full computer is distinct from an empty user selection.
/// </summary>
public sealed record ScanJob
{
    public required ScanScopeKind Kind { get; init; }
    public required IReadOnlyList<string> Roots { get; init; }
    public required string Label { get; init; }
    public bool Recursive { get; init; } = true;
    public int? MaxFiles { get; init; }

    // Bound scanner filesystem work: reparse points are skipped and the
    // directory depth is limited, while the file limit follows MaxFiles.
    public RecursiveFileEnumerator.Options ToEnumOptions() => new()
    { Recursive = Recursive, MaxFiles = MaxFiles, SkipReparsePoints = true, MaxDepth = 64 };

    public static ScanJob Quick(IEnumerable<string> roots) => new()
    { Kind = ScanScopeKind.Quick, Roots = roots.ToList(), Label = "Quick", Recursive = true, MaxFiles = null };

    public static ScanJob FullComputer(IEnumerable<string> fixedRoots) => new()
    { Kind = ScanScopeKind.FullComputer, Roots = fixedRoots.ToList(), Label = "Full computer",
        Recursive = true, MaxFiles = null };

    public static ScanJob Drives(IEnumerable<string> roots, string scopeLabel) => new()
    { Kind = ScanScopeKind.SelectedDrives, Roots = roots.ToList(), Label = scopeLabel,
        Recursive = true, MaxFiles = null };

    public static ScanJob Folder(string path) => new()
    { Kind = ScanScopeKind.Folder, Roots = new[] { path }, Label = path, Recursive = true, MaxFiles = null };

    /// <summary>
    /// Only explicit file selections turn recursion off; every other factory keeps it on.
    /// </summary>
    public static ScanJob Files(IEnumerable<string> paths) => new()
    { Kind = ScanScopeKind.Files, Roots = paths.ToList(), Label = "Selected files",
        Recursive = false, MaxFiles = null };

    public static ScanJob Usb(IEnumerable<string> roots, string scopeLabel) => new()
    { Kind = ScanScopeKind.Usb, Roots = roots.ToList(), Label = scopeLabel, Recursive = true, MaxFiles = null };
}
