/*
 * Turns a secret and a Unix time into a zero-padded numeric TOTP code using HMAC-SHA1 or
 * HMAC-SHA256.
 */
using System;
using System.Security.Cryptography;
namespace CyleTix.EnterpriseAgent;
public static partial class Totp
{
    /// <summary>RFC 6238 code for Unix time <paramref name="t"/> (30-second steps, RFC 4226 truncation).</summary>
    public static string Code(ReadOnlySpan<byte> secret, long t, string alg, int digits)
    {
        if (t < 0 || digits is < 6 or > 8) throw new ArgumentOutOfRangeException(nameof(t));
        byte[] counter = BitConverter.GetBytes(t / 30); if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        byte[] mac = alg switch { "SHA1" => HMACSHA1.HashData(secret, counter), "SHA256" => HMACSHA256.HashData(secret, counter), _ => throw new ArgumentException("Unsupported TOTP algorithm") };
        // The last byte's low nibble picks the offset: 0x5A gives 10, so bytes 10 to 13 form a
        // 31-bit value.
        int o = mac[^1] & 0x0F, value = (mac[o] & 0x7F) << 24 | mac[o + 1] << 16 | mac[o + 2] << 8 | mac[o + 3];
        // Zero-padded to the digit count: 123 with six digits gives 000123.
        return (value % (int)Math.Pow(10, digits)).ToString("D" + digits);
    }
}
