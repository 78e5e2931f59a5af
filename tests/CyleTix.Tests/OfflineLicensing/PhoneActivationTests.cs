/*
 * Exercises the phone activation codec end to end. A PA1 id is made from a device fingerprint,
 * parsed back, and refused by its checksum when one character changes. A PR1 response is built
 * from that id, signed with a fresh P-256 key and verified; each check then alters one input (a
 * character, the prefix, the length, the device, the trusted key, the expiry or the revocation
 * list) and compares the reason string. A last test round-trips the key through PEM files.
 */
using CyleTix.OfflineLicensing;

namespace CyleTix.Tests.OfflineLicensing;

/// <summary>PA1 ids and PR1 responses; on net48 the P-256 key is the compat ECDsa under Mono.</summary>
public class PhoneActivationTests
{
    private const string Device = "0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void Pa1_CreatedAndParsed_MistypedRefusedByCrc()
    {
        var id = PhoneActivationCodec.CreateId(Device);

        // Lower-casing before parsing shows that parsing ignores case and still yields the
        // original Display.
        var back = PhoneActivationCodec.ParseId(id.Display.ToLowerInvariant());
        Assert.Equal(id.Display, back.Display);
        Assert.Equal(Device, back.DeviceFingerprintHex);
        Assert.Equal(id.NonceHex, back.NonceHex);
        Assert.Equal(id.DayNumber, back.DayNumber);

        Assert.False(PhoneActivationCodec.TryParseId(Mistype(id.Display), out _, out var error));
        Assert.Contains("checksum", error);
    }

    [Fact]
    public void Pr1_Verified_TamperedAndMisboundRefused()
    {
        using var key = PhoneActivationCodec.CreatePhoneKey();
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var oai = PhoneActivationCodec.CreateId(Device);
        var payload = PhoneActivationCodec.BuildResponseFromOai(oai, 3, DateTime.UtcNow.AddDays(60));
        var code = PhoneActivationCodec.SignResponse(key, payload);

        // The key resolver ignores its argument and always returns the key imported from the
        // exported PEM.
        var ok = PhoneActivationCodec.VerifyResponse(code, _ => PhoneActivationCodec.ImportPhonePublicPem(pem), Device, DateTime.UtcNow);
        Assert.True(ok.Ok, ok.Reason);
        Assert.Equal(oai.NonceHex, ok.Payload.NonceHex);
        Assert.Equal(3, ok.Payload.SeatsTotal);
        Assert.True(ok.Payload.ScanAllowed && ok.Payload.UpdateAllowed);

        Assert.Equal("bad_signature", Verify(Mistype(code), pem, Device).Reason);
        // Replacing the first three characters with PA1 is reported as bad_prefix rather than
        // bad_signature.
        Assert.Equal("bad_prefix", Verify("PA1" + code.Substring(3), pem, Device).Reason);
        Assert.Equal("too_short", Verify(code.Substring(0, code.Length - 10), pem, Device).Reason);
        Assert.Equal("wrong_device", Verify(code, pem, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF").Reason);

        // A key the verifier does not trust is refused like a tampered code.
        using var other = PhoneActivationCodec.CreatePhoneKey();
        Assert.Equal("bad_signature", Verify(code, other.ExportSubjectPublicKeyInfoPem(), Device).Reason);

        // The signature is valid but the expiry lies a day in the past, so the code is refused as
        // expired.
        var expired = PhoneActivationCodec.SignResponse(key, PhoneActivationCodec.BuildResponseFromOai(oai, 1, DateTime.UtcNow.AddDays(-1)));
        Assert.Equal("expired", Verify(expired, pem, Device).Reason);

        // Revoking the good code's activation id is enough to refuse it, even though its
        // signature, device and date all pass.
        var revoked = new HashSet<string> { ok.Payload.ActivationIdHex };
        Assert.Equal("revoked", PhoneActivationCodec.VerifyResponse(code, _ => PhoneActivationCodec.ImportPhonePublicPem(pem), Device, DateTime.UtcNow, revoked).Reason);
    }

    [Fact]
    public void PhoneKey_PrivatePemRoundTrip_SignsForItsPublicHalf()
    {
        // A GUID-named folder keeps repeated or parallel runs apart, and the finally block removes
        // it even when an assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), "cyletix-phone-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var made = PhoneActivationCodec.CreatePhoneKey())
                PhoneActivationCodec.ExportPhonePem(made, Path.Combine(dir, "priv.pem"), Path.Combine(dir, "pub.pem"));
            using var key = PhoneActivationCodec.ImportPhonePrivatePem(Path.Combine(dir, "priv.pem"));
            // A null expiry signs a code with no end date, which comes back as a null ExpiresUtc.
            var code = PhoneActivationCodec.SignResponse(key, PhoneActivationCodec.BuildResponseFromOai(PhoneActivationCodec.CreateId(Device), 1, null));

            var ok = Verify(code, File.ReadAllText(Path.Combine(dir, "pub.pem")), Device);
            Assert.True(ok.Ok, ok.Reason);
            Assert.Null(ok.Payload.ExpiresUtc);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    private static PhoneActivationCodec.PhoneVerifyResult Verify(string code, string pem, string device) =>
        PhoneActivationCodec.VerifyResponse(code, _ => PhoneActivationCodec.ImportPhonePublicPem(pem), device, DateTime.UtcNow);

    /// <summary>Changes the tenth code character after the prefix, which lies in the device bytes.</summary>
    private static string Mistype(string code)
    {
        var chars = code.ToCharArray();
        // Worked: 4 + 10 + 10 / 5 is 4 + 10 + 2 in integer arithmetic, so index 16 is changed. A
        // '7' becomes '8' and any other character becomes '7', so the character always differs.
        var i = 4 + 10 + 10 / 5;
        chars[i] = chars[i] == '7' ? '8' : '7';
        return new string(chars);
    }
}
