using System.Security.Cryptography;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Cached license entitlement store: the payload is MAC'd (HMAC-SHA256), bound to this
/// machine's <see cref="HardwareId.Get"/>, and carries a monotonic
/// <see cref="SecureLicenseStore.Inner.HighestSeenUtc"/> waterline so winding the clock back
/// across a restart cannot un-expire the cached entitlement. The full key is DPAPI-wrapped.
/// Anything that is not a v2 envelope loads as LEGACY and is upgraded on the next save;
/// tampered/wrong-device caches are rejected.
/// </summary>
public static class SecureLicenseStore
{
    /// <summary>
    /// Only envelopes whose v equals this value are verified; any other value loads as Legacy and
    /// is rewritten as this version on the next save.
    /// </summary>
    const int FormatVersion = 2;

    // tamper-evident (NOT a secrets vault): compiled-in pepper folded into the key-MAC
    const string Pepper = "CyleTix.License.v2|2026|tamper-evident";
    static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "enterprise-license.json");

    /// <summary>
    /// The MAC key is derived from the hardware id, so a cache copied to another machine fails the
    /// MAC check before the explicit device comparison is ever reached.
    /// </summary>
    static byte[] HmacKey()
        => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Pepper + "|" + HardwareId.Get()));

    sealed record Envelope(int v, string data, string tag);

    sealed record Inner(LicenseEntitlement Entitlement, string HwIdHash, string? KeyProtectedB64,
                 bool KeyIsDpapi, DateTime HighestSeenUtc, DateTime LastServerCheckUtc);

    /// <summary>Monotonic 'now': never earlier than the highest time already seen.</summary>
    public static DateTime EffectiveNow(DateTime highestSeenUtc)
    {
        var n = DateTime.UtcNow;
        // Returns the later of the system clock and the waterline, so setting the clock back
        // yields the waterline rather than an earlier time.
        return n > highestSeenUtc ? n : highestSeenUtc;
    }

    static byte[]? Dpapi(string method, byte[] data)
    {
        try
        {
            // ProtectedData is located by reflection, so a missing assembly makes this return null
            // instead of failing to load; the key is then stored without protection.
            var t = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData")
                    ?? Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography");
            if (t is null) return null;
            var scopeT = Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData")
                         ?? typeof(int);                               // CurrentUser == 0
            var m = t.GetMethod(method, new[] { typeof(byte[]), typeof(byte[]), scopeT });
            if (m is null) return null;
            // A null entropy argument and a scope of 0 (CurrentUser) mean only the same Windows
            // user can unprotect the key.
            return (byte[])m.Invoke(null, new object[] { data, null!, 0 })!;
        }
        catch { return null; }
    }

    public static void SaveSecure(LicenseEntitlement e, string fullKey, DateTime lastServerCheckUtc)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // monotonic waterline carried forward so winding the clock back can never un-expire
            var highest = EffectiveNow(LoadInnerRaw()?.HighestSeenUtc ?? DateTime.MinValue);

            // An empty key, or a failed Protect call, leaves an empty string with KeyIsDpapi
            // false, and LoadSecure then returns a null key.
            string? keyB64 = "";
            bool keyIsDpapi = false;
            if (!string.IsNullOrEmpty(fullKey))
            {
                var cipher = Dpapi("Protect", System.Text.Encoding.UTF8.GetBytes(fullKey));
                if (cipher is not null) { keyB64 = Convert.ToBase64String(cipher); keyIsDpapi = true; }
            }

            var inner = new Inner(e, HardwareId.Get(), keyB64, keyIsDpapi, highest, lastServerCheckUtc);
            var payloadJson = JsonSerializer.Serialize(inner);
            var payloadB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadJson));
            using var hmac = new HMACSHA256(HmacKey());
            // The MAC covers the Base64 text exactly as written, so the stored data string must be
            // verified before it is decoded.
            var tag = Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payloadB64)));

            var envelope = new Envelope(FormatVersion, payloadB64, tag);
            File.WriteAllText(Path_, JsonSerializer.Serialize(envelope));
        }
        catch { }
    }

    /// <summary>Raw inner payload (no verify) — used only to carry the monotonic
    /// HighestSeenUtc forward on save without weakening LoadSecure's own validation.</summary>
    static Inner? LoadInnerRaw()
    {
        try
        {
            if (!File.Exists(Path_)) return null;
            var env = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(Path_));
            // Any other version, or unreadable content, gives null, and the waterline restarts
            // from the current clock.
            if (env is null || env.v != FormatVersion || string.IsNullOrEmpty(env.data)) return null;
            var payloadJson = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(env.data));
            return JsonSerializer.Deserialize<Inner>(payloadJson);
        }
        catch { return null; }
    }

    public static SecureLoad LoadSecure()
    {
        SecureLoad Bad(CacheLoadState s) => new(s, null, DateTime.MinValue, DateTime.MinValue, null);
        try
        {
            if (!File.Exists(Path_)) return Bad(CacheLoadState.Absent);
            var raw = File.ReadAllText(Path_);

            Envelope? env;
            try { env = JsonSerializer.Deserialize<Envelope>(raw); }
            catch { env = null; }

            // legacy (non-v2) content self-upgrades on the next save
            if (env is null || env.v != FormatVersion || string.IsNullOrEmpty(env.data) || string.IsNullOrEmpty(env.tag))
                return Bad(CacheLoadState.Legacy);

            using var hmac = new HMACSHA256(HmacKey());
            // ToHexString produces uppercase hex, so the stored tag is uppercased before
            // comparing, and tags written in lowercase hex still match.
            var expected = Convert.ToHexString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(env.data)));
            // A fixed-time comparison keeps the comparison time from depending on how many leading
            // characters match. Tags of a different length simply fail.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(expected),
                    System.Text.Encoding.ASCII.GetBytes(env.tag.ToUpperInvariant())))
                return Bad(CacheLoadState.Tampered);                 // MAC fail => never trust

            string payloadJson = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(env.data));
            Inner? inner;
            try { inner = JsonSerializer.Deserialize<Inner>(payloadJson); }
            catch { inner = null; }
            // A payload that passes the MAC but has no entitlement is still treated as Tampered.
            if (inner?.Entitlement is null) return Bad(CacheLoadState.Tampered);

            if (!string.Equals(inner.HwIdHash, HardwareId.Get(), StringComparison.Ordinal))
                return Bad(CacheLoadState.WrongDevice);              // wrong machine => never trust

            string? key = null;
            // A key that fails to unprotect (another user or machine) still gives an Ok load with
            // a null key, so the entitlement alone stays usable.
            if (!string.IsNullOrEmpty(inner.KeyProtectedB64) && inner.KeyIsDpapi)
            {
                try
                {
                    var pt = Dpapi("Unprotect", Convert.FromBase64String(inner.KeyProtectedB64));
                    if (pt is not null) key = System.Text.Encoding.UTF8.GetString(pt);
                }
                catch { key = null; }
            }

            return new SecureLoad(CacheLoadState.Ok, inner.Entitlement, inner.HighestSeenUtc,
                                  inner.LastServerCheckUtc, key);
        }
        catch { return Bad(CacheLoadState.Tampered); }
    }

    public static void Clear()
    {
        try { if (File.Exists(Path_)) File.Delete(Path_); } catch { }
    }
}
