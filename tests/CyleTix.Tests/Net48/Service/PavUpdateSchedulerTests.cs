/*
 * Checks the update scheduler's decision order: being disabled takes precedence over an update
 * already in progress, which takes precedence over an active scan. It also checks which intervals
 * are in the allowed list, and a normaliser that raises values below 5 to 5 and leaves large ones
 * alone.
 */
extern alias service;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class PavUpdateSchedulerTests
{
    [Fact]
    public void DecisionOrderDisabledThenInProgressThenScanDefers()
    {
        // Read as enabled, in progress, scan active: only enabled with neither other flag set
        // runs.
        Assert.Equal(PavScheduleDecision.Run, PavUpdateScheduler.Decide(true, false, false));
        Assert.Equal(PavScheduleDecision.SkipDisabled, PavUpdateScheduler.Decide(false, true, true));
        Assert.Equal(PavScheduleDecision.SkipInProgress, PavUpdateScheduler.Decide(true, true, true));
        Assert.Equal(PavScheduleDecision.DeferScanActive, PavUpdateScheduler.Decide(true, false, true));
    }

    [Fact]
    public void IntervalsAreCheckedAgainstTheListAndRaisedToTheMinimum()
    {
        foreach (int m in new[] { 60, 120, 240, 720, 1440 }) Assert.True(PavUpdateScheduler.IsAllowedInterval(m));
        Assert.False(PavUpdateScheduler.IsAllowedInterval(30));
        Assert.False(PavUpdateScheduler.IsAllowedInterval(0));
        // Normalising is separate from the allowed list; 10000 is not listed but passes through
        // unchanged.
        Assert.Equal(5, PavUpdateScheduler.NormalizeIntervalMinutes(0));
        Assert.Equal(5, PavUpdateScheduler.NormalizeIntervalMinutes(-10));
        Assert.Equal(10000, PavUpdateScheduler.NormalizeIntervalMinutes(10000));
    }
}
