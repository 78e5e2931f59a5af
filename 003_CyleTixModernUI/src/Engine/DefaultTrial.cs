using System;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

// Default 30-day trial evaluation from the locally persisted state.
public static class DefaultTrial
{
    private static bool serverCheckStarted;

    private static readonly object Gate = new object();

    public static TrialDecision Evaluate()
    {
        lock (Gate)
        {
        var hw = HardwareId.Get();
        var prior = TrialStore.Load();
        var now = DateTime.UtcNow;
        if (prior is not null && !string.IsNullOrEmpty(prior.HwId) &&
            !string.Equals(prior.HwId, hw, StringComparison.OrdinalIgnoreCase))
        {
            prior = prior with { HwId = hw, ExpiryUtc = now.AddDays(-1), TamperDetected = true };
        }
        var (d, next) = TrialGuard.Evaluate(prior, now, hw);
        TrialStore.Save(next);
        // The server handshake runs once per process, in the background; an unreachable or
        // refusing server leaves the local state as it is.
        if (!serverCheckStarted)
        {
            serverCheckStarted = true;
            _ = Task.Run(() => CheckServer(hw));
        }
        return d;
        }
    }

    // Server handshake: a granted trial lives on the server, not just on this
    // device. A reinstall on the SAME machine loses the local state, so without
    // this the trial would silently restart from day 1.
    private static async Task CheckServer(string hw)
    {
        var srv = await new TrialClient().FetchAsync(hw, "total-security-enterprise", "1.0.4.1", "en").ConfigureAwait(false);
        if (!srv.Ok || srv.FirstSeenUtc == DateTime.MinValue || srv.ServerNowUtc == DateTime.MinValue
            || srv.ExpiryUtc == DateTime.MinValue || srv.ExpiryUtc < srv.FirstSeenUtc) return;
        // Serialize the read-modify-write against the local Evaluate() above.
        // Without the lock the two can read the same persisted state, each
        // compute a decision from it, and the later Save() silently overwrite
        // the earlier one. The HwId check closes a hole the lock alone does
        // not: if the hardware changed meanwhile, Evaluate() may already have
        // reset this state for a DIFFERENT device -- stamping the server-verified
        // FirstSeenUtc/ExpiryUtc onto it would silently restore the old trial
        // window. The server response is bound to the hw_id that was asked
        // about; if the stored state no longer belongs to it, discard.
        lock (Gate)
        {
            var cur = TrialStore.Load();
            if (cur is null || !string.Equals(cur.HwId, hw, StringComparison.OrdinalIgnoreCase)) return;
            cur = cur with { FirstSeenLocalUtc = srv.FirstSeenUtc, ExpiryUtc = srv.ExpiryUtc };
            TrialStore.Save(TrialGuard.Evaluate(cur, DateTime.UtcNow, hw, true, srv.ServerNowUtc).S);
        }
    }
}
