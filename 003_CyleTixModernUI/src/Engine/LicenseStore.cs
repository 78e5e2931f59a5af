namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Cache entitlement. Offline-first: load the last good response so the app still runs offline.
/// Backed by the DPAPI-protected <see cref="SecureLicenseStore"/> (the one secure storage). A
/// missing/corrupt cache returns null → treated as NotActivated (fail-open, never throws).
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// Stamps now as the last server check and stores an empty full key.
    /// </summary>
    public static void Save(LicenseEntitlement e)
        => SecureLicenseStore.SaveSecure(e, "", DateTime.UtcNow);

    public static void Save(LicenseEntitlement e, string fullKey, DateTime lastServerCheckUtc)
        => SecureLicenseStore.SaveSecure(e, fullKey, lastServerCheckUtc);

    /// <summary>
    /// Any state other than Ok, including a corrupt cache, yields null instead of throwing.
    /// </summary>
    public static LicenseEntitlement? Load()
    {
        var s = SecureLicenseStore.LoadSecure();
        return s.State == CacheLoadState.Ok ? s.Entitlement : null;
    }
}
