using System;

namespace CyleTix.ModernUI.Engine;

// 30-day Enterprise "full access, no purchase" trial: counter-driven soft trial, -24h
// rollback tolerance, offline continuity between short server-verifications.
//
// Contract:
//  1. Decisions are driven by the PERSISTED counter, never by the raw (resettable) clock.
//  2. All time comparisons UTC only. Server timestamps only advance state, NEVER grant an
//     extension.
public static class TrialGuard
{
    public const int TrialDays = 30;
    public const double RollbackToleranceHours = 24.0;
    // Consecutive failed re-verifications permitted before the last good server-granted expiry
    // stops being honoured. Covers a genuinely offline Enterprise customer with headroom.
    public const int OnlineReverifyGraceDays = 3;

    /// <summary>Pure decision. Returns the decision plus the persisted state to save.</summary>
    public static (TrialDecision D, TrialState S) Evaluate(TrialState? prior, DateTime localNowUtc,
        string hwId, bool serverVerified = false, DateTime? serverNowUtc = null, string? newTrialId = null)
    {
        if (prior is null)
        {
            var anchor = serverVerified && serverNowUtc is { } sv ? sv : localNowUtc;
            var fresh = new TrialState(
                TrialId: newTrialId ?? Guid.NewGuid().ToString("N"),
                HwId: hwId,
                FirstSeenLocalUtc: anchor, HighestSeenUtc: anchor, LastSeenLocalUtc: anchor,
                ExpiryUtc: anchor.AddDays(TrialDays),
                LastServerGoodUtc: serverVerified ? anchor : DateTime.MinValue,
                ServerIssued: serverVerified,
                TamperDetected: false);
            return (Decide(TrialStatus.Active, anchor, fresh.ExpiryUtc, false), fresh);
        }

        bool rollback = localNowUtc < prior.HighestSeenUtc.AddHours(-RollbackToleranceHours);
        var highest = localNowUtc > prior.HighestSeenUtc ? localNowUtc : prior.HighestSeenUtc;
        var effective = serverVerified && serverNowUtc is { } sv2 ? sv2 : highest;
        bool tamper = prior.TamperDetected || rollback;
        var lastGood = prior.LastServerGoodUtc;
        var expiry = prior.ExpiryUtc;
        bool serverIssued = prior.ServerIssued;

        if (serverVerified && serverNowUtc is { } sv3)
        {
            var snow = sv3;
            tamper = false; // trustworthy time recovers from a prior clock rollback
            lastGood = snow;
            // Wall clock and the local "highest-seen" counter both advance to the server's time,
            // so the 24 h rollback tolerance is re-anchored to a server-trusted baseline.
            if (snow > highest) highest = snow;
            effective = snow;
            serverIssued = true;
        }

        TrialStatus status;
        if (tamper && !serverVerified && prior.ServerIssued)
        {
            // Offline-continuity branch: tolerate rollback while the last good server expiry
            // stands, up to the re-verify grace measured from the last good server contact.
            var anchorDate = lastGood > DateTime.MinValue ? lastGood : prior.FirstSeenLocalUtc;
            var offline = (effective - anchorDate).TotalDays;
            status = offline > OnlineReverifyGraceDays
                ? TrialStatus.TamperLocked
                : (effective < expiry ? TrialStatus.Active : TrialStatus.Expired);
        }
        else
        {
            status = effective >= expiry ? TrialStatus.Expired : TrialStatus.Active;
        }

        var next = prior with
        {
            HighestSeenUtc = highest, LastSeenLocalUtc = localNowUtc, ExpiryUtc = expiry,
            LastServerGoodUtc = lastGood, ServerIssued = serverIssued, TamperDetected = tamper, HwId = hwId
        };
        return (Decide(status, effective, expiry, tamper), next);
    }

    private static TrialDecision Decide(TrialStatus status, DateTime effectiveNow, DateTime expiry, bool tamper)
    {
        var days = (int)Math.Max(0, Math.Ceiling((expiry - effectiveNow).TotalDays));
        return new TrialDecision(status, status == TrialStatus.Active ? days : 0, tamper, effectiveNow, expiry);
    }

    /// <summary>Resource key for the resolved trial message (soft trial: expired ⇒ paywall).</summary>
    public static string? MessageKey(TrialDecision d) => d.Status switch
    {
        TrialStatus.Expired => "trial.expired",
        TrialStatus.TamperLocked => "trial.tampered",
        _ => null,
    };
}
