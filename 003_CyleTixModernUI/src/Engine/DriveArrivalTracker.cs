using System.IO;

namespace CyleTix.ModernUI.Engine;

/// <summary>A drive observed on a poll tick. Immutable so sets/diffs are cheap.</summary>
public readonly record struct DriveSnapshot(string Root, DriveType Type);

/// <summary>
/// Tracks which drives are currently visible so the Drives screen can show
/// them going online/offline without re-listing the whole OS on every tick.
///
/// On the first <see cref="Update"/>, fixed drives already present are seeded
/// silently. Every <see cref="Update"/> yields the roots that just arrived or
/// went away, so the UI can announce them as a one-shot notice.
///
/// Only removable and fixed drives are considered — the same set
/// <see cref="DriveScanScope.ListSelectableDrives"/> filters to.
/// </summary>
public sealed class DriveArrivalTracker
{
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private bool _started;

    /// <summary>
    /// Diff the supplied drive set against what was seen last time.
    /// <paramref name="systemRoot"/> (e.g. "C:\") is excluded outright.
    /// </summary>
    public (IReadOnlyList<string> Arrived, IReadOnlyList<string> Departed) Update(
        IEnumerable<DriveSnapshot> drives, string? systemRoot)
    {
        var present = new Dictionary<string, DriveType>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in drives)
        {
            if (d.Type is not (DriveType.Removable or DriveType.Fixed)) continue;
            if (string.Equals(d.Root, systemRoot, StringComparison.OrdinalIgnoreCase)) continue;
            present[d.Root] = d.Type;
        }

        var arrived = new List<string>();
        foreach (var root in present.Keys)
        {
            if (!_started && present[root] == DriveType.Fixed)
            {
                // First poll: fixed drives already mounted count as known.
                _known.Add(root);
                continue;
            }
            if (_known.Add(root)) arrived.Add(root);
        }

        var departed = _known.Where(root => !present.ContainsKey(root)).ToList();
        _known.ExceptWith(departed);
        _started = true;

        return (arrived, departed);
    }
}
