namespace BrinoZo
{
    internal enum PavUpdateState
    {
        Checking,
        Success,
        UpToDate,
        Failed
    }

    internal enum PavScheduleDecision
    {
        Run,
        SkipDisabled,
        SkipInProgress,
        DeferScanActive
    }

    internal enum ScanScheduleDecision
    {
        Run,
        CatchUpMissed,
        SkipDisabled,
        SkipWrongDay,
        SkipWrongMinute,
        SkipInProgress,
        SkipUpdateInProgress
    }
}
