namespace BrinoZo
{
    /// <summary>
    /// Pure update-scheduler policy, kept in its own file so it can be tested
    /// without the rest of the service.
    /// </summary>
    internal static class PavUpdateScheduler
    {
        public const int MinIntervalMinutes = 5;
        public const int DefaultIntervalMinutes = 120;
        /// <summary>
        /// Only this list is checked by IsAllowedInterval; NormalizeIntervalMinutes does not use
        /// it.
        /// </summary>
        public static readonly int[] AllowedIntervalMinutes = new[] { 60, 120, 240, 720, 1440 };

        public static bool IsAllowedInterval(int minutes)
        {
            for (int i = 0; i < AllowedIntervalMinutes.Length; i++)
                if (AllowedIntervalMinutes[i] == minutes) return true;
            return false;
        }

        /// <summary>
        /// Only enforces the minimum interval (5 min); no upper clamp is applied.
        /// </summary>
        public static int NormalizeIntervalMinutes(int configuredMinutes)
        {
            // For example 0 and -10 become 5, while 10000 stays 10000.
            return configuredMinutes < MinIntervalMinutes ? MinIntervalMinutes : configuredMinutes;
        }

        public static PavScheduleDecision Decide(bool updateEnabled, bool updateInProgress, bool scanInProgress)
        {
            if (!updateEnabled) return PavScheduleDecision.SkipDisabled;
            if (updateInProgress) return PavScheduleDecision.SkipInProgress;
            if (scanInProgress) return PavScheduleDecision.DeferScanActive;
            return PavScheduleDecision.Run;
        }
    }
}
