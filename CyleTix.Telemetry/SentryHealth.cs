using System.Collections.Concurrent;
using Sentry;

namespace CyleTix.Telemetry;

/// <summary>
/// Observe-only health signals (engine state, definition age, failures). Reports are queued and
/// sent in the background; WaitForPending bounds how long a short-lived process waits for them.
/// </summary>
public static class SentryHealth
{
    private static readonly ConcurrentDictionary<string, int> RealtimeErrors = new(StringComparer.Ordinal);
    private static int _pending;

    public static void SetEngineState(string state)
    {
        if (!SentrySdk.IsEnabled) return;
        SentrySdk.ConfigureScope(scope => scope.SetTag("engine_state", state ?? ""));
    }

    public static void SetDefinitions(string version, int ageDays)
    {
        if (!SentrySdk.IsEnabled) return;
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("definitions_version", version ?? "");
            scope.SetTag("definitions_age_days", ageDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
        });
    }

    /// <summary>Counts a real-time protection error by its code; the first of each code is reported.</summary>
    public static void CountRealtimeError(string code)
    {
        code = string.IsNullOrEmpty(code) ? "unknown" : code;
        int count = RealtimeErrors.AddOrUpdate(code, 1, (_, n) => n + 1);
        if (count == 1) Report("realtime_error", code);
    }

    public static void Report(string evt, string reason, string? detail = null, Dictionary<string, string>? extra = null)
    {
        if (!SentrySdk.IsEnabled) return;
        var tags = new Dictionary<string, string> { ["event"] = evt ?? "", ["reason"] = reason ?? "" };
        if (!string.IsNullOrEmpty(detail)) tags["detail"] = detail!;
        if (extra is not null)
            foreach (var pair in extra) tags[pair.Key] = pair.Value ?? "";
        Interlocked.Increment(ref _pending);
        Task.Run(() =>
        {
            try { SentryTelemetry.Send("health:" + evt, SentryLevel.Warning, tags); }
            finally { Interlocked.Decrement(ref _pending); }
        });
    }

    /// <summary>A scan that could not read every file; nothing is sent when nothing was missed.</summary>
    public static void ReportScanIncomplete(string scanKind, ScanIncompleteCounts counts)
    {
        if (counts is null || counts.Errors + counts.Skipped == 0) return;
        var extra = new Dictionary<string, string>
        {
            ["errors"] = counts.Errors.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["skipped"] = counts.Skipped.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        foreach (var reason in counts.TopReasons(3)) extra["error." + reason.Key] = reason.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Report("scan_incomplete", scanKind, null, extra);
    }

    /// <summary>Waits until queued reports are sent or the timeout passes; true when none is left.</summary>
    public static bool WaitForPending(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < until) Thread.Sleep(20);
        return Volatile.Read(ref _pending) == 0;
    }

    /// <summary>
    /// "--sentry-gate [event] [reason]": sends one health event at once and waits for it, so a
    /// setup step can tell whether telemetry reaches its server. 0 sent, 2 not sent.
    /// </summary>
    public static int RunGateCommand(string[] args, int gateIndex)
    {
        string evt = gateIndex + 1 < args.Length ? args[gateIndex + 1] : "gate";
        string reason = gateIndex + 2 < args.Length ? args[gateIndex + 2] : "";
        return SentryTelemetry.Send("health:" + evt, SentryLevel.Info,
            new Dictionary<string, string> { ["event"] = evt, ["reason"] = reason }) ? 0 : 2;
    }
}
