/*
 * Checks when the background application update check is due and when the next one falls. It is
 * never due with a default or null policy or while an install is scheduled. It is due at once when
 * no next check is stored, and due from the stored time onward. The next check is the interval
 * after now, raised to the minimum when the interval is zero.
 */
extern alias service;
using System;
using service::BrinoZo;
using service::CyleTix.Updater;

namespace CyleTix.Tests.Net48.Service;

public class ApplicationUpdateSchedulerTests
{
    [Fact]
    public void BackgroundCheckIsDueOnlyWhenEnabledAndItsTimeHasCome()
    {
        var now = new DateTime(2026, 12, 14, 6, 0, 0, DateTimeKind.Utc);
        var on = new BackgroundPolicy { Enabled = true, IntervalMinutes = 120 };
        Assert.False(ApplicationUpdateScheduler.IsDue(new BackgroundPolicy(), new BackgroundState(), now));
        Assert.False(ApplicationUpdateScheduler.IsDue(null, null, now));
        // Never checked: due at once.
        Assert.True(ApplicationUpdateScheduler.IsDue(on, new BackgroundState(), now));
        // One minute early is not due; exactly at NextCheckUtc is, so the boundary counts as due.
        Assert.False(ApplicationUpdateScheduler.IsDue(on, new BackgroundState { NextCheckUtc = now.AddMinutes(1) }, now));
        Assert.True(ApplicationUpdateScheduler.IsDue(on, new BackgroundState { NextCheckUtc = now }, now));
        Assert.False(ApplicationUpdateScheduler.IsDue(on, new BackgroundState { Status = "install_scheduled" }, now));

        Assert.Equal(now.AddMinutes(120), ApplicationUpdateScheduler.NextCheckUtc(on, now));
        Assert.Equal(now.AddMinutes(ApplicationUpdateScheduler.MinIntervalMinutes),
            ApplicationUpdateScheduler.NextCheckUtc(new BackgroundPolicy { IntervalMinutes = 0 }, now));
    }
}
