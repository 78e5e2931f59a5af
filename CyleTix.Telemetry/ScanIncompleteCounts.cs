using System.Collections.Concurrent;

namespace CyleTix.Telemetry;

/// <summary>Files a scan could not fully read: errors grouped by reason, and skipped entries.</summary>
public sealed class ScanIncompleteCounts
{
    private readonly ConcurrentDictionary<string, int> _reasons = new(StringComparer.Ordinal);
    private int _errors, _skipped;

    public int Errors => Volatile.Read(ref _errors);
    public int Skipped => Volatile.Read(ref _skipped);

    public void AddError(string reason)
    {
        Interlocked.Increment(ref _errors);
        // Reasons are grouped by their first word (an exception type, "locked", ...), so no path or
        // file name is kept.
        string key = (reason ?? "").Trim();
        int space = key.IndexOf(' ');
        if (space > 0) key = key.Substring(0, space);
        if (key.Length == 0) key = "unknown";
        if (key.Length > 64) key = key.Substring(0, 64);
        _reasons.AddOrUpdate(key, 1, (_, n) => n + 1);
    }

    public void AddSkipped() => Interlocked.Increment(ref _skipped);

    internal IEnumerable<KeyValuePair<string, int>> TopReasons(int count) =>
        _reasons.OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal).Take(count);
}
