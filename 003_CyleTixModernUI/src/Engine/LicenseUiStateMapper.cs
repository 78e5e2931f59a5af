/*
 * Maps a resolved Effective license to a single UI state by testing conditions in a fixed priority
 * order: seat limit, cache error, recheck, pending activation, expiry, and only then licensed
 * versus unlicensed.
 */
using System;

namespace CyleTix.ModernUI.Engine;

public static class LicenseUiStateMapper
{
    public static LicenseUiState From(LicenseStatusResolver.Effective eff, string? activationMode = null)
    {
        // Seats are tested again so that SeatLimit wins even when Verification holds some other
        // value.
        if (eff.Verification == LicenseVerification.SeatLimit || SubscriptionPolicy.OverSeat(eff.SeatsUsed, eff.SeatsTotal))
            return LicenseUiState.SeatLimit;
        if (eff.Verification == LicenseVerification.CacheInvalid) return LicenseUiState.Error;
        if (eff.Verification == LicenseVerification.RecheckRequired) return LicenseUiState.RecheckRequired;
        if (eff.Verification == LicenseVerification.EntitledPendingProtect) return LicenseUiState.EntitledPendingActivation;
        if (eff.State == LicenseState.Expired) return LicenseUiState.Expired;

        // This branch also admits an activated Licensed result whose verification is none of the
        // listed kinds.
        if (eff.Verification == LicenseVerification.ServerVerified || eff.Verification == LicenseVerification.OfflineGrace
            || (eff.Activated && eff.State == LicenseState.Licensed))
        {
            // An OFFLINE activation mode, matched case-insensitively, or offline-grace
            // verification shows as offline. A null mode never matches.
            if (string.Equals(activationMode, "OFFLINE", StringComparison.OrdinalIgnoreCase)
                || eff.Verification == LicenseVerification.OfflineGrace)
                return LicenseUiState.LicensedOffline;
            return LicenseUiState.LicensedOnline;
        }
        return LicenseUiState.Unlicensed;
    }
}
