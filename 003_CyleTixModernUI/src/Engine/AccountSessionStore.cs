/*
 * Persists a signed-in session (token, purchase id, email, hardware id) as JSON sealed with
 * Windows DPAPI in a file under AppPaths.DataDir. Load restores it only while it is unexpired and
 * on the same hardware id. Save builds a Session record, serializes it, seals it and writes it.
 * Load reverses those steps and returns null when decryption, parsing, the HardwareId.Get() match
 * or the expiry check fails. Every public method swallows exceptions, so callers see a silent
 * no-op or null rather than an error.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

public static class AccountSessionStore
{
    private static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "account-session.bin");

    public static void Save(string token, int purchaseId, string email, string hwId,
                            DateTime? expiresUtc = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token) || purchaseId < 0) return;
            var saved = DateTime.UtcNow;
            // Without an explicit expiry, the session lasts 570 seconds from now. A supplied
            // expiry is converted to UTC first.
            var expiry = expiresUtc?.ToUniversalTime() ?? saved.AddSeconds(570);
            if (expiry <= saved) return; // never persist a session the server
                                         // has already closed
            var rec = new Session(token, purchaseId, email.Trim(), hwId, saved)
            {
                ExpiresUtc = expiry
            };
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rec));
            var sealed_ = DpapiProtect(plain);
            // When DPAPI cannot be reached, nothing is written, so the plaintext JSON never
            // reaches disk.
            if (sealed_ is null) return;
            System.IO.Directory.CreateDirectory(AppPaths.DataDir);
            System.IO.File.WriteAllBytes(Path_, sealed_);
        }
        catch { /* best effort */ }
    }

    public static Session? Load()
    {
        try
        {
            if (!System.IO.File.Exists(Path_)) return null;
            var sealed_ = System.IO.File.ReadAllBytes(Path_);
            var plain = DpapiUnprotect(sealed_);
            if (plain is null) return null;
            var rec = JsonSerializer.Deserialize<Session>(Encoding.UTF8.GetString(plain));
            if (rec is null || string.IsNullOrWhiteSpace(rec.Token) || rec.PurchaseId < 0) return null;
            // Bound to this machine — prevents copying the file to another PC.
            if (!string.Equals(rec.HwId, HardwareId.Get(), StringComparison.OrdinalIgnoreCase)) return null;
            // Records stored without ExpiresUtc deserialize it as DateTime.MinValue. For those,
            // the same 570-second window is measured from SavedUtc: saved at T, the session
            // expires at T+570s.
            var expiryUtc = rec.ExpiresUtc > DateTime.MinValue
                ? rec.ExpiresUtc.ToUniversalTime()
                : rec.SavedUtc.ToUniversalTime().AddSeconds(570);
            if (DateTime.UtcNow >= expiryUtc) return null;
            return rec;
        }
        catch { return null; }
    }

    public static void Clear()
    {
        // A failed delete is ignored, so the file may remain, but Load still rejects it once it
        // has expired.
        try { if (System.IO.File.Exists(Path_)) System.IO.File.Delete(Path_); } catch { }
    }

    // --- DPAPI via reflection so no ProtectedData package reference is
    // needed. Windows-only.
    private static byte[]? DpapiProtect(byte[] data)
    {
        try
        {
            // ProtectedData is looked up in its standalone assembly first, then in
            // System.Security.Cryptography. If neither resolves, sealing returns null and Save
            // writes nothing.
            var t = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData")
                 ?? Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography");
            if (t is null) return null;
            var m = t.GetMethod("Protect", new[] { typeof(byte[]), typeof(byte[]), typeof(int) })
                 ?? t.GetMethod("Protect", new[] { typeof(byte[]), typeof(byte[]), Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData")! });
            if (m is null) return null;
            // Null entropy and scope 0 are passed. DpapiUnprotect passes the same values, so the
            // two methods must change together.
            return (byte[]?)m.Invoke(null, new object?[] { data, null, 0 });
        }
        catch { return null; }
    }

    private static byte[]? DpapiUnprotect(byte[] data)
    {
        try
        {
            var t = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData")
                 ?? Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography");
            if (t is null) return null;
            var m = t.GetMethod("Unprotect", new[] { typeof(byte[]), typeof(byte[]), typeof(int) })
                 ?? t.GetMethod("Unprotect", new[] { typeof(byte[]), typeof(byte[]), Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData")! });
            if (m is null) return null;
            return (byte[]?)m.Invoke(null, new object?[] { data, null, 0 });
        }
        catch { return null; }
    }

    /// <summary>Plaintext record sealed with DPAPI (CurrentUser); plaintext
    /// never lands on disk.</summary>
    public sealed record Session(string Token, int PurchaseId, string Email, string HwId, DateTime SavedUtc)
    {
        /// <summary>
        /// ExpiresUtc is init-only and outside the constructor, so it can be absent from stored
        /// JSON. Load treats its default value as meaning no expiry was recorded.
        /// </summary>
        public DateTime ExpiresUtc { get; init; }
    }
}
