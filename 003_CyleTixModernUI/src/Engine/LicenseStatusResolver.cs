/*
 * Turns the engine's LicenseInfo into an Effective license view by consulting, in order, the
 * secure activation cache, a pending paid-entitlement snapshot, and finally the engine values
 * themselves. Resolve runs that chain and then downgrades any result that
 * SubscriptionPolicy.OverSeat flags to Trial with SeatLimit. A rejected cache (wrong device or
 * tampered) is logged and forces Expired. A cached Active or Trial entitlement is checked against
 * a clock anchor and graded by how long ago the server last confirmed it. HasActiveEntitlement
 * reuses Resolve with a blank trial LicenseInfo to report whether a verified, unexpired activation
 * exists.
 */
using Microsoft.Win32;
using System;
namespace CyleTix.ModernUI.Engine;

public static class LicenseStatusResolver
{
    /// <summary>
    /// The day count since the last server check is compared inclusively. Up to this many days the
    /// cache is ServerVerified, and beyond it, up to 7 days, it is OfflineGrace.
    /// </summary>
    public const int FreshDays = 2;   // verified recently -> plain Active

    public static Effective Resolve(LicenseInfo engineLic)
    {
        var eff = ResolveCore(engineLic);
        // Because this seat check runs after ResolveCore, it overrides even a Licensed result. The
        // with-expression keeps every other field unchanged.
        if (SubscriptionPolicy.OverSeat(eff.SeatsUsed, eff.SeatsTotal))
            return eff with { State = LicenseState.Trial, Verification = LicenseVerification.SeatLimit };
        return eff;
    }

    private static Effective ResolveCore(LicenseInfo engineLic)
    {
        var secure = SecureLicenseStore.LoadSecure();
        // Logging failures are swallowed so they cannot stop the rejected result below from being
        // returned.
        try
        {
            if (secure.State == CacheLoadState.WrongDevice || secure.State == CacheLoadState.Tampered)
                ActivityLogProvider.Log("Warning", "License", "Activation cache rejected", secure.State.ToString());
        }
        catch { }
        // A rejected cache yields Expired with zero days, no seats, an empty key and Activated
        // false, whatever the engine state is.
        if (secure.State == CacheLoadState.WrongDevice || secure.State == CacheLoadState.Tampered)
            return new Effective(LicenseState.Expired, engineLic.Edition, 0, DateTime.MinValue, 0, 0, "",
                false, LicenseVerification.CacheInvalid, DateTime.MinValue);

        // Only a cache that loaded Ok contributes an entitlement. Any other load state falls
        // through to the pending-snapshot and engine fallbacks.
        var ent = secure.State == CacheLoadState.Ok ? secure.Entitlement : null;
        if (ent?.Status == LicenseStatus.DeviceLimit)                  // server-denied device slot
        {
            // Days round up and clamp at zero. For example, 1.2 days left gives 2, a past expiry
            // gives 0, and no expiry gives 0.
            var days = ent.ExpiryUtc.HasValue
                ? Math.Max(0, (int)Math.Ceiling((ent.ExpiryUtc.Value - DateTime.UtcNow).TotalDays))
                : 0;
            return new Effective(LicenseState.Trial, engineLic.Edition, days, ent.ExpiryUtc?.ToLocalTime() ?? DateTime.MinValue,
                ent.SeatsUsed, ent.SeatsTotal, ent.KeyMasked, true, LicenseVerification.SeatLimit, secure.LastServerCheckUtc);
        }
        if (ent != null && (ent.Status == LicenseStatus.Active || ent.Status == LicenseStatus.Trial))
        {
            var expLocal = ent.ExpiryUtc?.ToLocalTime() ?? DateTime.MinValue;
            // Expiry and staleness below are both measured against this anchor from EffectiveNow,
            // not against DateTime.UtcNow directly.
            var nowAnchor = SecureLicenseStore.EffectiveNow(secure.HighestSeenUtc);
            // An entitlement without an expiry (MinValue) is never treated as expired here.
            if (expLocal > DateTime.MinValue && ent.ExpiryUtc < nowAnchor)
                return new Effective(LicenseState.Expired, engineLic.Edition, 0, expLocal, ent.SeatsUsed, ent.SeatsTotal,
                    ent.KeyMasked, true, LicenseVerification.ServerVerified, secure.LastServerCheckUtc);

            var sinceCheck = (nowAnchor - secure.LastServerCheckUtc).TotalDays;
            // Grading examples: a check 1.5 days ago gives ServerVerified, 5 days gives
            // OfflineGrace, and 8 days gives RecheckRequired. A check never recorded (MinValue) is
            // caught first and gives OfflineGrace.
            var ver = secure.LastServerCheckUtc <= DateTime.MinValue ? LicenseVerification.OfflineGrace
                    : sinceCheck <= FreshDays ? LicenseVerification.ServerVerified
                    : sinceCheck <= 7 ? LicenseVerification.OfflineGrace
                    : LicenseVerification.RecheckRequired;
            // Only an Active entitlement with a check no older than 7 days yields
            // LicenseState.Licensed. A Trial entitlement always maps to Trial.
            var lic = ver == LicenseVerification.RecheckRequired ? LicenseState.Trial
                    : ent.Status == LicenseStatus.Trial ? LicenseState.Trial : LicenseState.Licensed;
            // Without an expiry, the engine's own DaysRemaining is kept. Otherwise days round up
            // from the local expiry, so 0.3 days left shows as 1.
            var days2 = expLocal > DateTime.MinValue ? Math.Max(0, (int)Math.Ceiling((expLocal - DateTime.Now).TotalDays)) : engineLic.DaysRemaining;
            return new Effective(lic, engineLic.Edition, days2, expLocal, ent.SeatsUsed, ent.SeatsTotal,
                ent.KeyMasked, true, ver, secure.LastServerCheckUtc);
        }

        // Paid entitlement discovered but no key yet: never marked as activated.
        if (DiscoveredEntitlementStore.HasPaidPending(out var snap) && snap != null)
        {
            // These defaults leave zero days and a MinValue expiry when the snapshot's ExpiryYmd
            // does not parse.
            var dLocal = DateTime.MinValue; var dDays = 0;
            if (DiscoveredEntitlementStore.TryParseExpiryUtc(snap.ExpiryYmd, out var dUtc))
            {
                dLocal = dUtc.ToLocalTime();
                // Counts whole calendar days between the two dates, so an expiry later today gives
                // 0 and one tomorrow gives 1.
                dDays = Math.Max(0, (int)Math.Ceiling((dLocal.Date - DateTime.Now.Date).TotalDays));
            }
            // A blank snapshot product falls back to the engine edition.
            var edN = string.IsNullOrWhiteSpace(snap.Product) ? engineLic.Edition : snap.Product;
            return new Effective(LicenseState.Trial, edN, dDays, dLocal, snap.SeatsUsed, snap.SeatsTotal, snap.KeyMasked,
                false, LicenseVerification.EntitledPendingProtect, snap.SavedUtc);
        }

        // With no usable cache entitlement or pending snapshot, the engine's state, days, expiry
        // and key pass through unchanged, flagged NotActivated.
        return new Effective(engineLic.State, engineLic.Edition, engineLic.DaysRemaining, engineLic.Expires, 0, 0,
            engineLic.KeyMasked, false, LicenseVerification.NotActivated, DateTime.MinValue);
    }

    public static bool HasActiveEntitlement()
    {
        // The placeholder's values only surface on the fallback paths, and those all set Activated
        // to false, so they fail the test below.
        var e = Resolve(new LicenseInfo(LicenseState.Trial, "", "", DateTime.MinValue, 0, "", "", ""));
        // Passes only for a cache entitlement graded ServerVerified or OfflineGrace and not
        // expired. A Trial entitlement checked within 7 days also passes.
        return e.Activated && (e.Verification == LicenseVerification.ServerVerified || e.Verification == LicenseVerification.OfflineGrace)
               && e.State != LicenseState.Expired;
    }

    /// <summary>
    /// On the cache paths DaysRemaining is never negative. Expires is local time or MinValue, and
    /// LastVerifiedUtc is MinValue when no server check applies.
    /// </summary>
    public sealed record Effective(
        LicenseState State, string Edition, int DaysRemaining, DateTime Expires,
        int SeatsUsed, int SeatsTotal, string KeyMasked, bool Activated,
        LicenseVerification Verification, DateTime LastVerifiedUtc);
}
