using System;
using System.Windows.Forms;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Scheduled scanning. A Windows.Forms.Timer polls every 30s while the host runs;
/// on due time it starts a scan through the same router path as the GUI.
/// No Task Scheduler/service dependency, so it does not require elevation.
/// </summary>
public sealed class ScheduledScanHost : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Action<string> _triggerRoute;
    /// <summary>
    /// Ticks come every 30 s, so a scheduled minute sees about two ticks; this flag stops the
    /// second one starting another scan.
    /// </summary>
    private bool _firedThisMinute;

    public ScheduledScanHost(Action<string> triggerRoute)
    {
        _triggerRoute = triggerRoute;
        _timer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        CatchUpIfMissed();
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }

    private void Tick()
    {
        var s = ScanPreferenceStore.LoadSchedule();
        if (!s.Enabled) return;

        var now = DateTime.Now;
        // Days[0] is Sunday, matching the DayOfWeek numbering.
        if (!s.Days[(int)now.DayOfWeek]) return;

        // Exact minute match; reset guard when outside the window.
        if (now.Hour != s.Time.Hour || now.Minute != s.Time.Minute)
        {
            // The flag is cleared only when a tick lands outside the scheduled minute, which arms
            // it for the next day.
            _firedThisMinute = false;
            return;
        }
        if (_firedThisMinute) return;

        _firedThisMinute = true;
        Fire(s);
    }

    /// <summary>If today's slot already passed and we haven't run today, run once now.</summary>
    private void CatchUpIfMissed()
    {
        var s = ScanPreferenceStore.LoadSchedule();
        if (!s.Enabled) return;
        var now = DateTime.Now;
        if (!s.Days[(int)now.DayOfWeek]) return;

        var todaySlot = now.Date.Add(s.Time.ToTimeSpan());
        if (now < todaySlot) return; // not yet time today

        var last = ScanPreferenceStore.GetLastScheduledRunUtc();
        // Last-run time is stored in UTC and compared as a local calendar date, so any run earlier
        // today, scheduled or catch-up, skips this.
        if (last is { } lastUtc && lastUtc.ToLocalTime().Date == now.Date) return;

        Fire(s);
    }

    private void Fire(ScheduleConfig s)
    {
        try
        {
            // The run is recorded before the route fires, so a failing trigger still counts as
            // today's run and is not retried on the next start.
            ScanPreferenceStore.SetLastScheduledRunUtc(DateTime.UtcNow);

            var route = s.ScanType switch
            {
                ScanKind.Full => "scan:full",
                ScanKind.System => "scan:drives",
                ScanKind.Custom => "scan:custom",
                _ => "scan:quick",
            };

            ActivityLogProvider.Log("Info", "Schedule", "Scheduled scan starting (GUI-hosted)", s.ScanType.ToString());
            _triggerRoute(route);
        }
        catch (Exception ex)
        {
            // Must never crash the GUI host.
            try { ActivityLogProvider.Log("Warning", "Schedule", "Scheduled scan failed to start", ex.Message); } catch { }
        }
    }
}
