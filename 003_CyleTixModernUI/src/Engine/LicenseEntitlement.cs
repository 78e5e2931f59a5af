/*
 * Immutable snapshot of a license grant parsed from the server, with two factories. NotActivated
 * carries no key and leaves the update and scan flags true. ServerError keeps only the masked key
 * and sets both flags false, so SubscriptionPolicy blocks it even within grace.
 */
using System.Text.Json.Serialization;

namespace CyleTix.ModernUI.Engine;

public sealed record LicenseEntitlement(
    LicenseStatus Status,
    string KeyMasked,
    DateTime? ExpiryUtc,
    int LifetimeDays,
    int SeatsTotal,
    int SeatsUsed,
    DateTime ServerTimeUtc,
    bool UpdateAllowed,
    bool ScanAllowed,
    string RenewUrl,
    string SupportUrl,
    DateTime CachedAtUtc)
{
    public static LicenseEntitlement NotActivated() => new(
        LicenseStatus.NotActivated, "", null, 0, 0, 0,
        DateTime.UtcNow, true, true, "https://www.av-vendor.example", "https://www.av-vendor.example", DateTime.UtcNow);
    public static LicenseEntitlement ServerError(string keyMasked) => new(
        LicenseStatus.ServerError, keyMasked, null, 0, 0, 0,
        DateTime.UtcNow, false, false, "https://www.av-vendor.example", "https://www.av-vendor.example", DateTime.UtcNow);
}
