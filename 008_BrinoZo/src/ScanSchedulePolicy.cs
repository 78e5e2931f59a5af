/*
 * Decides on each timer tick whether a scheduled scan should start now, from a schedule config,
 * the current time and the caller's busy flags. NowInZone supplies the clock, in the configured
 * time zone or local time. Decide checks in a fixed order: disabled or malformed days, a running
 * scan, a running update, the weekday, the exact minute, and finally an optional same-day
 * catch-up.
 */
using System;

namespace BrinoZo
{
    internal sealed class ScanScheduleConfig
    {
        public bool Enabled;
        public int Hour;
        public int Minute;
        /// <summary>
        /// Decide treats any length other than 7, or null, as disabled.
        /// </summary>
        public bool[] Days;        // length 7 = Sunday..Saturday, matches DateTime.DayOfWeek
        public string ScanType;
        public string CustomPath;
        public string TimeZoneId;  // empty = local PC time; otherwise converted from UTC
    }

    internal static class ScanSchedulePolicy
    {
        public const int TimerIntervalSeconds = 30;
        public const int QuickMaxFiles = int.MaxValue;

        /// <summary>
        /// Disabled at 02:00 with no day selected, so turning Enabled on alone still never runs
        /// until a day is set.
        /// </summary>
        public static ScanScheduleConfig DefaultDisabled()
        {
            return new ScanScheduleConfig
            {
                Enabled = false,
                Hour = 2,
                Minute = 0,
                Days = new bool[7],
                ScanType = "Quick",
                CustomPath = "",
                TimeZoneId = "" // empty = local PC time
            };
        }

        public static DateTime NowInZone(ScanScheduleConfig cfg)
        {
            // A null config also falls through to local time.
            if (cfg != null && !string.IsNullOrEmpty(cfg.TimeZoneId))
            {
                try
                {
                    var tz = TimeZoneInfo.FindSystemTimeZoneById(cfg.TimeZoneId);
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                }
                catch { /* fall through: invalid tz id degrades to local time */ }
            }
            return DateTime.Now;
        }

        public static ScanScheduleDecision Decide(
            ScanScheduleConfig cfg,
            DateTime nowLocal,
            bool scanInProgress,
            bool updateInProgress,
            DateTime lastRunLocalDate,
            bool allowCatchUp)
        {
            if (cfg == null || !cfg.Enabled) return ScanScheduleDecision.SkipDisabled;
            if (cfg.Days == null || cfg.Days.Length != 7) return ScanScheduleDecision.SkipDisabled;

            // A busy scan or database update defers the run.
            if (scanInProgress) return ScanScheduleDecision.SkipInProgress;
            if (updateInProgress) return ScanScheduleDecision.SkipUpdateInProgress;

            int dayOfWeek = (int)nowLocal.DayOfWeek; // 0 = Sunday
            if (!cfg.Days[dayOfWeek]) return ScanScheduleDecision.SkipWrongDay;

            bool sameMinute = nowLocal.Hour == cfg.Hour && nowLocal.Minute == cfg.Minute;
            // Dates only are compared; DateTime.MinValue, meaning it has never run, never matches
            // today.
            bool alreadyRanToday = lastRunLocalDate.Date == nowLocal.Date;

            // Example: scheduled 02:00, now 02:00:40, last run yesterday gives Run; a tick at
            // 02:00:10 the same day, after that run, falls through because alreadyRanToday is
            // true.
            if (sameMinute && !alreadyRanToday)
            {
                return ScanScheduleDecision.Run;
            }

            if (allowCatchUp && !alreadyRanToday)
            {
                // Example: scheduled 02:00, now 09:15, no run today and catch-up allowed gives
                // CatchUpMissed; at 01:59 it gives SkipWrongMinute. Only today's slot is checked,
                // so a run missed on an earlier day is not caught up.
                DateTime scheduledLocal = nowLocal.Date
                    .AddHours(cfg.Hour)
                    .AddMinutes(cfg.Minute);
                if (nowLocal >= scheduledLocal)
                {
                    // Catch-up was requested and today's scheduled time has passed without a run.
                    return ScanScheduleDecision.CatchUpMissed;
                }
            }

            // Also returned when today's run has already happened.
            return ScanScheduleDecision.SkipWrongMinute;
        }

        public static bool IsAllowedScanType(string t)
        {
            if (string.IsNullOrEmpty(t)) return false;
            // Trimmed and compared without case, but only a bool is returned, so callers keep the
            // original spelling.
            string x = t.Trim();
            return string.Equals(x, "Quick", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x, "Full", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x, "System", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x, "Custom", StringComparison.OrdinalIgnoreCase);
        }
    }
}
