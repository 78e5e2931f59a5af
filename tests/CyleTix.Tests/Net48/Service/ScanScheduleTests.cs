extern alias service;
using System;
using System.IO;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class ScanScheduleTests
{
    private static ScanScheduleConfig Weekdays0230()
        => ScanScheduleStore.ParsePipePayload("1|02:30|0111110|Full|");

    // 2026-12-14 is a Monday.
    private static readonly DateTime Monday = new DateTime(2026, 12, 14);

    [Fact]
    public void ScheduleRunsInItsMinuteOncePerDayAndCatchesUpAfterMissedSlot()
    {
        var cfg = Weekdays0230();
        DateTime slot = Monday.AddHours(2).AddMinutes(30);
        Assert.Equal(ScanScheduleDecision.Run, ScanSchedulePolicy.Decide(cfg, slot.AddSeconds(20), false, false, DateTime.MinValue, false));
        // Second tick in the same minute after the run was recorded.
        Assert.Equal(ScanScheduleDecision.SkipWrongMinute, ScanSchedulePolicy.Decide(cfg, slot.AddSeconds(50), false, false, slot, true));
        // Machine was off at 02:30 and comes up at 09:15.
        Assert.Equal(ScanScheduleDecision.CatchUpMissed, ScanSchedulePolicy.Decide(cfg, Monday.AddHours(9.25), false, false, Monday.AddDays(-3), true));
        Assert.Equal(ScanScheduleDecision.SkipWrongMinute, ScanSchedulePolicy.Decide(cfg, Monday.AddHours(9.25), false, false, Monday.AddDays(-3), false));
        // Before today's slot there is nothing to catch up.
        Assert.Equal(ScanScheduleDecision.SkipWrongMinute, ScanSchedulePolicy.Decide(cfg, Monday.AddHours(1), false, false, DateTime.MinValue, true));
    }

    [Fact]
    public void ScheduleSkipsWhenDisabledBusyOrWrongDay()
    {
        var cfg = Weekdays0230();
        DateTime slot = Monday.AddHours(2).AddMinutes(30);
        Assert.Equal(ScanScheduleDecision.SkipInProgress, ScanSchedulePolicy.Decide(cfg, slot, true, true, DateTime.MinValue, true));
        Assert.Equal(ScanScheduleDecision.SkipUpdateInProgress, ScanSchedulePolicy.Decide(cfg, slot, false, true, DateTime.MinValue, true));
        Assert.Equal(ScanScheduleDecision.SkipWrongDay, ScanSchedulePolicy.Decide(cfg, slot.AddDays(-1), false, false, DateTime.MinValue, true));
        cfg.Days = new bool[3];
        Assert.Equal(ScanScheduleDecision.SkipDisabled, ScanSchedulePolicy.Decide(cfg, slot, false, false, DateTime.MinValue, true));
        Assert.Equal(ScanScheduleDecision.SkipDisabled, ScanSchedulePolicy.Decide(ScanScheduleStore.ParsePipePayload("0|02:30|1111111|Quick|"), slot, false, false, DateTime.MinValue, true));
        Assert.Equal(ScanScheduleDecision.SkipDisabled, ScanSchedulePolicy.Decide(null, slot, false, false, DateTime.MinValue, true));
    }

    [Fact]
    public void PipePayloadParsesClampsAndRoundTrips()
    {
        var cfg = ScanScheduleStore.ParsePipePayload("true|27:75|1y0|Bogus|/srv/a");
        Assert.True(cfg.Enabled);
        Assert.Equal(23, cfg.Hour);
        Assert.Equal(59, cfg.Minute);
        Assert.Equal(new[] { true, true, false, false, false, false, false }, cfg.Days);
        Assert.Equal("Quick", cfg.ScanType);
        Assert.Equal("/srv/a", cfg.CustomPath);
        Assert.Equal("1|23:59|1100000|Quick|/srv/a", ScanScheduleStore.FormatPipePayload(cfg));
        Assert.Equal("1|02:30|0111110|Full|", ScanScheduleStore.FormatPipePayload(Weekdays0230()));
        // Fewer than four fields: the disabled default.
        Assert.False(ScanScheduleStore.ParsePipePayload("1|02:30|1111111").Enabled);
    }

    [Fact]
    public void ScheduleAndHistoryFilesRoundTripAndCorruptFileDisables()
    {
        string[] files = { ScanScheduleStore.SchedulePath, ScanScheduleStore.HistoryPath };
        var saved = new string?[files.Length];
        for (int i = 0; i < files.Length; i++) saved[i] = File.Exists(files[i]) ? File.ReadAllText(files[i]) : null;
        try
        {
            var cfg = Weekdays0230();
            cfg.TimeZoneId = "UTC";
            Assert.True(ScanScheduleStore.Save(cfg));
            var back = ScanScheduleStore.Load();
            Assert.Equal(ScanScheduleStore.FormatPipePayload(cfg), ScanScheduleStore.FormatPipePayload(back));
            Assert.Equal("UTC", back.TimeZoneId);

            DateTime ran = Monday.AddHours(2).AddMinutes(30);
            ScanScheduleStore.SetLastRunLocal(ran, "completed", 120, 1);
            Assert.Equal(ran, ScanScheduleStore.GetLastRunLocal());
            // The stored run makes the next tick of the same day a skip.
            Assert.Equal(ScanScheduleDecision.SkipWrongMinute,
                ScanSchedulePolicy.Decide(back, ran.AddSeconds(30), false, false, ScanScheduleStore.GetLastRunLocal(), true));

            File.WriteAllText(ScanScheduleStore.SchedulePath, "{ not json");
            Assert.False(ScanScheduleStore.Load().Enabled);
            File.Delete(ScanScheduleStore.SchedulePath);
            Assert.False(ScanScheduleStore.Load().Enabled);
        }
        finally
        {
            for (int i = 0; i < files.Length; i++)
            {
                if (saved[i] != null) File.WriteAllText(files[i], saved[i]);
                else if (File.Exists(files[i])) File.Delete(files[i]);
            }
        }
    }
}
