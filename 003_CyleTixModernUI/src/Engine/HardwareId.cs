using System.Security.Cryptography;
using System.Text;

namespace CyleTix.ModernUI.Engine;

/// <summary>Stable per-device fingerprint (bind token, never the raw key).</summary>
public static class HardwareId
{
    /// <summary>
    /// Same machine name, platform and processor string always give the same 32-character hex id;
    /// renaming the machine changes it.
    /// </summary>
    public static string Get()
    {
        // Stable per-device fingerprint: machine name + OS platform + processor identifier.
        string pid = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
        string raw = Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + pid;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 16 of 32 hash bytes, which hex-encode to 32 characters.
        return Convert.ToHexString(hash.AsSpan(0, 16));
    }
}
