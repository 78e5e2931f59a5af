/*
 * Keeps one API key in ai-key.dat under the data directory. When the ProtectedData type can be
 * found by reflection, the key is encrypted with DPAPI and a sibling .enc marker is written;
 * otherwise it is stored as plain UTF-8 bytes. Load decides whether to decrypt from the marker's
 * presence alone, so the two files must change together.
 */
using System.Reflection;
using System.Text;

namespace CyleTix.ModernUI.Engine;

/// <summary>Stores the user's BYOK API key locally. Uses Windows DPAPI when available, otherwise the
/// raw bytes in the user's data folder. Presence-only semantics for the UI.</summary>
public static class AiKeyStore
{
    private static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "ai-key.dat");

    public static bool HasKey()
    {
        try { return File.Exists(Path_) && new FileInfo(Path_).Length > 0; } catch { return false; }
    }

    /// <summary>
    /// ProtectedData is resolved by name, and any lookup or invoke failure returns null, which
    /// callers read as "no DPAPI". The arguments are the data, null entropy and scope 0, which is
    /// CurrentUser.
    /// </summary>
    private static byte[]? Dpapi(string method, byte[] data)
    {
        try
        {
            var t = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData")
                    ?? Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography");
            if (t == null) return null;
            var m = t.GetMethod(method, new[] { typeof(byte[]), typeof(byte[]), Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData") ?? typeof(int) });
            if (m == null) return null;
            return (byte[]?)m.Invoke(null, new object?[] { data, null, 0 });
        }
        catch { return null; }
    }

    public static void Save(string key)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // An empty key erases both the data and the marker, so HasKey turns false.
            if (string.IsNullOrEmpty(key)) { try { File.Delete(Path_); File.Delete(Path_ + ".enc"); } catch { } return; }
            var raw = Encoding.UTF8.GetBytes(key);
            var p = Dpapi("Protect", raw);
            if (p != null) { File.WriteAllBytes(Path_, p); File.WriteAllText(Path_ + ".enc", "dpapi"); }
            else { File.WriteAllBytes(Path_, raw); try { File.Delete(Path_ + ".enc"); } catch { } }
        }
        catch { }
    }

    public static string Load()
    {
        try
        {
            if (!File.Exists(Path_)) return "";
            var data = File.ReadAllBytes(Path_);
            if (File.Exists(Path_ + ".enc"))
            {
                var u = Dpapi("Unprotect", data);
                // With the marker present, a failed decryption gives "" rather than the raw stored
                // bytes.
                return u != null ? Encoding.UTF8.GetString(u) : "";
            }
            return Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }

    public static string Masked()
    {
        var k = Load(); if (k.Length == 0) return "";
        // Keys longer than six characters keep the first three and last two, so "abcdefgh" becomes
        // "abc••••••gh"; shorter keys show a fixed "••••".
        return k.Length > 6 ? k.Substring(0, 3) + new string('•', 6) + k.Substring(k.Length - 2) : "••••";
    }
}
