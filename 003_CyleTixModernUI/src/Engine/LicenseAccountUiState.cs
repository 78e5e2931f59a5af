/*
 * Turns a resolved license plus account facts into one UI state and a set of show/hide flags. From
 * checks the conditions in a fixed priority order and hands the chosen state to Project. Project
 * fills in the flags, some of which depend on whether an account session exists.
 */
namespace CyleTix.ModernUI.Engine;

/// <summary>
/// The flags follow the constructor order used by Project: credentials, account identity, buy,
/// activate, manage, sign out.
/// </summary>
public sealed record LicenseAccountUiProjection(LicenseAccountUiState State,bool ShowCredentials,bool ShowAccountIdentity,bool ShowBuy,bool ShowActivate,bool ShowManage,bool ShowSignOut);

public static class LicenseAccountUiStateMapper
{
    public static LicenseAccountUiProjection From(LicenseStatusResolver.Effective effective,bool hasAccountSession,bool hasDiscoveredSubscription,bool activationFailed=false,bool activationAvailable=true)
    {
        // Seat overuse outranks every other condition, so an expired license or a failed
        // activation over its seat count still shows SeatLimit.
        if(effective.Verification==LicenseVerification.SeatLimit||SubscriptionPolicy.OverSeat(effective.SeatsUsed,effective.SeatsTotal))
            return Project(LicenseAccountUiState.SeatLimit,hasAccountSession);
        if(activationFailed)return Project(LicenseAccountUiState.ActivationFailed,hasAccountSession);
        if(effective.State==LicenseState.Expired)return Project(LicenseAccountUiState.Expired,hasAccountSession);
        // OfflineGrace maps to OfflineCached. Server verification, or an activated Licensed state,
        // maps to DeviceActivated.
        if(effective.Verification is LicenseVerification.ServerVerified or LicenseVerification.OfflineGrace||
           (effective.Activated&&effective.State==LicenseState.Licensed))
            return Project(effective.Verification==LicenseVerification.OfflineGrace?LicenseAccountUiState.OfflineCached:LicenseAccountUiState.DeviceActivated,hasAccountSession);
        if(effective.Verification==LicenseVerification.EntitledPendingProtect||hasDiscoveredSubscription)
        {
            var projection=Project(LicenseAccountUiState.SignedInActivationPending,hasAccountSession);
            // The with expression copies the projection and hides only the activate button when
            // activation is unavailable.
            return activationAvailable?projection:projection with{ShowActivate=false};
        }
        return hasAccountSession?Project(LicenseAccountUiState.SignedInNoSubscription,true):Project(LicenseAccountUiState.SignedOut,false);
    }

    /// <summary>
    /// For Expired and ActivationFailed, a signed-out user sees the credential form, while a
    /// signed-in user sees identity and sign-out. Unknown states fall back to the signed-out
    /// layout.
    /// </summary>
    private static LicenseAccountUiProjection Project(LicenseAccountUiState state,bool hasAccountSession)=>state switch
    {
        LicenseAccountUiState.SignedOut=>new(state,true,false,true,false,false,false),
        LicenseAccountUiState.SignedInNoSubscription=>new(state,false,true,true,false,true,true),
        LicenseAccountUiState.SignedInActivationPending=>new(state,false,true,false,true,true,true),
        LicenseAccountUiState.DeviceActivated=>new(state,false,true,false,false,true,hasAccountSession),
        LicenseAccountUiState.Expired=>new(state,!hasAccountSession,hasAccountSession,true,false,true,hasAccountSession),
        LicenseAccountUiState.ActivationFailed=>new(state,!hasAccountSession,hasAccountSession,false,hasAccountSession,true,hasAccountSession),
        LicenseAccountUiState.OfflineCached=>new(state,false,true,false,false,true,hasAccountSession),
        LicenseAccountUiState.SeatLimit=>new(state,false,true,false,false,true,hasAccountSession),
        _=>new(state,true,false,true,false,false,false)
    };
}
