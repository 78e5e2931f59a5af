/*
 * Appends activity events as JSON lines to a file under the app data directory, then reads them
 * back for the UI and dashboard. Log writes one line per event. GetEntries parses the file newest
 * first, and both GetLogEntries and Aggregate build on its result. A single lock keeps the append
 * in Log apart from the read in GetEntries within this process.
 */
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

public sealed record ActivityEvent(
    DateTime WhenUtc,
    string Severity,
    string Category,
    string Message,
    string? Detail = null,
    long Count = 0);

/// <summary>
/// Durable JSON-lines activity log shown by the modern UI.
/// Bounded to the most recent 5,000 entries.
/// </summary>
public static class ActivityLogProvider
{
    /// <summary>
    /// Held around both the file append and the whole read, so a read in this process never
    /// overlaps a write from this process.
    /// </summary>
    private static readonly object _gate = new();
    private const int MaxEntries = 5000;

    private static string FilePath =>
        Path.Combine(AppPaths.DataDir, "activity-log.jsonl");

    public static void Log(string severity, string category, string message,
        string? detail = null, long count = 0)
    {
        var ev = new ActivityEvent(DateTime.UtcNow, severity, category, message, detail, count);
        lock (_gate)
        {
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // UTF8Encoding(false) writes no byte-order mark, and each event ends in a newline,
                // so every line holds exactly one JSON object.
                File.AppendAllText(path,
                    JsonSerializer.Serialize(ev) + "\n", new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>Returns the recorded activity, newest first.</summary>
    public static IReadOnlyList<ActivityEvent> GetEntries()
    {
        lock (_gate)
        {
            var list = new List<ActivityEvent>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // A line that fails to parse is skipped on its own, so one bad line does not
                    // stop the rest from loading.
                    try
                    {
                        var ev = JsonSerializer.Deserialize<ActivityEvent>(line);
                        if (ev is not null) list.Add(ev);
                    }
                    catch { }
                }
            }
            catch { }

            // Newest-first
            list.Reverse();

            // Keep the most recent entries
            if (list.Count > MaxEntries)
                list = list.GetRange(0, MaxEntries);

            // Reversal comes before GetRange, so if 6,000 lines are stored, the result holds the
            // 5,000 appended most recently, newest first.
            return list;
        }
    }

    public static IReadOnlyList<LogEntry> GetLogEntries()
    {
        var result = new List<LogEntry>();
        foreach (var ev in GetEntries())
        {
            // Any severity string other than the three named ones maps to Info, and the UTC time
            // is shown in local time.
            result.Add(new LogEntry(
                ev.WhenUtc.ToLocalTime(),
                ev.Severity switch
                {
                    "Detection" => LogSeverity.Detection,
                    "Blocked" => LogSeverity.Blocked,
                    "Update" => LogSeverity.Update,
                    _ => LogSeverity.Info
                },
                ev.Category,
                ev.Message,
                ev.Detail));
        }
        return result;
    }

    /// <summary>Aggregate numbers for the dashboard from the recorded log.</summary>
    public static (long ItemsScanned, int Detections, DateTime LastScanLocal) Aggregate()
    {
        long scanned = 0;
        int detections = 0;
        // Returned unchanged when no Scan event exists.
        DateTime last = DateTime.MinValue;
        foreach (var ev in GetEntries())
        {
            if (ev.Category == "Scan")
            {
                // Scan events with Count 120 and 30 give 150; Detection severity is counted
                // whatever the category.
                scanned += ev.Count;
                var local = ev.WhenUtc.ToLocalTime();
                if (local > last)
                    last = local;
            }
            if (ev.Severity == "Detection") detections++;
        }
        return (scanned, detections, last);
    }
}
