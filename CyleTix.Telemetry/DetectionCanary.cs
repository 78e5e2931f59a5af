namespace CyleTix.Telemetry;

/// <summary>
/// Checks now and then that the loaded engine still detects the test pattern, and reports a
/// health event when it does not. The caller's function scans one in-memory buffer.
/// </summary>
public static class DetectionCanary
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    private static readonly object Gate = new();
    private static Timer? _timer;
    private static Func<byte[], bool>? _scan;

    public static void Start(Func<byte[], bool> scanDetects)
    {
        // A later call replaces the scan function; the one timer keeps running.
        _scan = scanDetects;
        lock (Gate)
            _timer ??= new Timer(_ => Check(), null, TimeSpan.FromMinutes(1), Interval);
    }

    internal static bool Check()
    {
        var scan = _scan;
        if (scan is null) return false;
        bool detected;
        try { detected = scan(CyleTix.Canary.TestPattern.Bytes()); }
        catch (Exception ex)
        {
            SentryHealth.Report("detection_canary_failed", ex.GetType().Name);
            return false;
        }
        if (!detected) SentryHealth.Report("detection_canary_failed", "not_detected");
        return detected;
    }
}
