/*
 * Decides, from a cached entitlement and the current time, whether scanning and updates may run
 * and which localisation key explains a block. The scan and update checks follow the same rules
 * and differ only in which server flag they read.
 */
namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Offline cache grace: 7 days. Active/Trial require the server flag, an unexpired term and no
/// over-seat; a server error falls back to the cached grace (unless over-seat). NotActivated is not gated.
/// </summary>
public static class SubscriptionPolicy
{
    public const int OfflineGraceDays = 7;

    /// <summary>
    /// Example: an entitlement cached 7.0 days ago still passes; one cached 7.5 days ago fails.
    /// </summary>
    public static bool WithinGrace(LicenseEntitlement e, DateTime nowUtc)
        => (nowUtc - e.CachedAtUtc).TotalDays <= OfflineGraceDays;

    /// <summary>
    /// A null expiry counts as never expiring.
    /// </summary>
    private static bool ValidityOk(LicenseEntitlement e, DateTime nowUtc)
        => !OverSeat(e.SeatsUsed, e.SeatsTotal) && (e.ExpiryUtc is not { } exp || exp >= nowUtc);

    /// <summary>
    /// A total of 0 or less means no seat limit is enforced.
    /// </summary>
    public static bool OverSeat(int used, int total) => total > 0 && used > total;

    /// Over-seat blocks updates/scan.
    public static bool ScanAllowed(LicenseEntitlement e, DateTime nowUtc) => e.Status switch
    {
        LicenseStatus.Active or LicenseStatus.Trial => e.ScanAllowed && ValidityOk(e, nowUtc),
        LicenseStatus.ServerError => !OverSeat(e.SeatsUsed, e.SeatsTotal) && e.ScanAllowed && WithinGrace(e, nowUtc),
        LicenseStatus.NotActivated => true,
        _ => false,
    };

    public static bool UpdateAllowed(LicenseEntitlement e, DateTime nowUtc) => e.Status switch
    {
        LicenseStatus.Active or LicenseStatus.Trial => e.UpdateAllowed && ValidityOk(e, nowUtc),
        LicenseStatus.ServerError => !OverSeat(e.SeatsUsed, e.SeatsTotal) && e.UpdateAllowed && WithinGrace(e, nowUtc),
        LicenseStatus.NotActivated => true,
        _ => false,
    };

    /// Localisation key for the blocked-state gate message.
    public static string? GateReasonKey(LicenseEntitlement e, DateTime nowUtc)
    {
        // Over-seat is checked before status, so it outranks it. Statuses not listed, such as an
        // Active entitlement past its expiry, fall to the expired key.
        if (ScanAllowed(e, nowUtc) && UpdateAllowed(e, nowUtc)) return null;
        if (OverSeat(e.SeatsUsed, e.SeatsTotal)) return "lic.gate.devicelimit";
        return e.Status switch
        {
            LicenseStatus.Expired => "lic.gate.expired",
            LicenseStatus.Blocked => "lic.gate.blocked",
            LicenseStatus.Invalid => "lic.gate.invalid",
            LicenseStatus.DeviceLimit => "lic.gate.devicelimit",
            LicenseStatus.ProductNotAllowed => "lic.gate.productnotallowed",
            LicenseStatus.ServerError => "lic.gate.offline",
            _ => "lic.gate.expired",
        };
    }
}
