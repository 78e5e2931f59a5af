using System;

namespace BrinoZo
{
    /// <summary>Outcome of one observed file event; the R5 broker maps Detected to Block.</summary>
    public enum RealTimeShieldVerdict
    {
        Clean,
        Detected,
        Error,
        Skipped,
        Timeout
    }

    public enum RealTimeShieldState
    {
        Off,
        Observing
    }

    /// <summary>
    /// What the service reads and drives on a real-time shield: its state and counters, start on a
    /// guarded root, stop, and direct hand-in of an event.
    /// </summary>
    public interface IRealTimeShield
    {
        RealTimeShieldState State { get; }
        long EventsScanned { get; }
        int DetectionCount { get; }
        RealTimeShieldLogEntry LastEvent { get; }
        void Start(RealTimeShieldPolicy policy, string root);
        void Stop();
        void Enqueue(RealTimeShieldEvent ev);
    }
}
