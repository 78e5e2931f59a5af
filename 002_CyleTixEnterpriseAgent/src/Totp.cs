/*
 * Verifies six-digit time-based codes over 30-second steps and builds an otpauth enrollment URI
 * that carries the secret in base32.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace CyleTix.EnterpriseAgent;
public static partial class Totp
{
    public static long Verify(ReadOnlySpan<byte> secret, string code, long unixSeconds, long lastAcceptedCounter = -1, string algorithm = "SHA1")
    {
        if (unixSeconds < 0 || code.Length != 6 || code.Any(c => c is < '0' or > '9')) return -1;
        byte[] expected = Encoding.ASCII.GetBytes(code);
        // Tries one step on either side of the current counter: at unixSeconds 95 the counter is
        // 3, so counters 2, 3 and 4 are checked.
        for (long c = unixSeconds / 30 - 1; c <= unixSeconds / 30 + 1; c++)
        {
            // Counters at or below lastAcceptedCounter are skipped, so a caller that stores the
            // returned counter refuses reuse of a code.
            if (c >= 0 && c > lastAcceptedCounter && CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(Code(secret, checked(c * 30), algorithm, 6)))) return c;
        }
        return -1;
    }
    public static string ProvisioningUri(ReadOnlySpan<byte> secret, string account, string algorithm = "SHA1")
    {
        if (secret.Length < 20 || secret.Length > 64 || string.IsNullOrWhiteSpace(account) || account.Length > 200 || algorithm is not "SHA1" and not "SHA256") throw new ArgumentException("Enrollment parameters");
        StringBuilder v = new();int b=0,bits=0;const string a="ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Each byte adds eight bits, and every full five bits emits one character, so a 20-byte
        // secret gives exactly 32 characters.
        foreach(byte x in secret){b=b<<8|x;bits+=8;while(bits>=5){bits-=5;v.Append(a[b>>bits&31]);} }
        if (bits>0)v.Append(a[b<<5-bits&31]);
        return "otpauth://totp/"+Uri.EscapeDataString("CyleTix:"+account)+"?secret="+v+"&issuer=CyleTix&algorithm="+algorithm+"&digits=6&period=30";
    }
}
