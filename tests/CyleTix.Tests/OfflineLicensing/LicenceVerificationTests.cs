using System.Security.Cryptography;
using CyleTix.OfflineLicensing;

namespace CyleTix.Tests.OfflineLicensing;

/// <summary>
/// As the program's --selftest-offline-licence: a key made here and registered in-process signs a
/// licence, which then verifies only for its device, payload, dates and unrevoked id.
/// </summary>
public class LicenceVerificationTests
{
    private const string Kid = "test-kid";
    private const string Device = "0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void SignedLicence_VerifiesAndRefusesEachBreach()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cyletix-lic-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The key pair goes through the PEM files an issuer keeps, then the ring resolves the
            // registered public half by kid.
            using (var made = OfflineCrypto.CreateKeyPair(3072))
                OfflineCrypto.ExportPemPair(made, Path.Combine(dir, "priv.pem"), Path.Combine(dir, "pub.pem"));
            using var rsa = OfflineCrypto.ImportPrivatePem(Path.Combine(dir, "priv.pem"));
            OfflinePublicKeyRing.Register(Kid, File.ReadAllText(Path.Combine(dir, "pub.pem")));

            var req = PavreqFactory.Create("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", Device, "test", "linux");
            var payload = Payload(req, DateTime.UtcNow.AddDays(90));
            var doc = CanonicalJson.ParsePavlicEnvelope(CanonicalJson.PavlicEnvelopeJson(OfflineCrypto.SignLicence(rsa, Kid, payload)));

            var ok = OfflineCrypto.VerifyLicence(doc, OfflinePublicKeyRing.Resolver, Device, DateTime.UtcNow);
            Assert.True(ok.Ok, ok.Reason);
            Assert.Equal(payload.OfflineActivationId, ok.Payload!.OfflineActivationId);
            Assert.Equal("AAAAA-****-****-****-EEEEE", ok.Payload.LicenceKeyMasked);

            Assert.Equal("wrong_device", OfflineCrypto.VerifyLicence(doc, OfflinePublicKeyRing.Resolver, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF", DateTime.UtcNow).Reason);

            var bytes = Convert.FromBase64String(doc.PayloadB64);
            bytes[0] ^= 0xFF;
            var tampered = new PavlicDocument { Kid = doc.Kid, PayloadB64 = Convert.ToBase64String(bytes), SigB64 = doc.SigB64 };
            Assert.Equal("bad_signature", OfflineCrypto.VerifyLicence(tampered, OfflinePublicKeyRing.Resolver, Device, DateTime.UtcNow).Reason);

            var expired = OfflineCrypto.SignLicence(rsa, Kid, Payload(req, DateTime.UtcNow.AddDays(-1)));
            Assert.Equal("expired", OfflineCrypto.VerifyLicence(expired, OfflinePublicKeyRing.Resolver, Device, DateTime.UtcNow).Reason);

            var revoked = new HashSet<string> { payload.OfflineActivationId };
            Assert.Equal("revoked", OfflineCrypto.VerifyLicence(doc, OfflinePublicKeyRing.Resolver, Device, DateTime.UtcNow, revoked).Reason);

            Assert.Equal("unknown_kid", OfflineCrypto.VerifyLicence(new PavlicDocument { Kid = "no-such-kid", PayloadB64 = doc.PayloadB64, SigB64 = doc.SigB64 }, OfflinePublicKeyRing.Resolver, Device, DateTime.UtcNow).Reason);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void OfflineKeys_BelowRsa3072_Refused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => OfflineCrypto.CreateKeyPair(2048));
    }

    private static PavlicPayload Payload(PavreqDocument req, DateTime expires) => new()
    {
        ProductCode = req.ProductCode,
        LicenceId = req.LicenceKey,
        LicenceKeyMasked = OfflineCrypto.MaskLicenceKey(req.LicenceKey),
        DeviceFingerprint = req.DeviceFingerprint,
        RequestId = req.RequestId,
        Nonce = req.Nonce,
        OfflineActivationId = OfflineCrypto.NewOfflineActivationId(),
        IssuedAt = DateTime.UtcNow.AddDays(-10).ToString("o"),
        ExpiresAt = expires.ToString("o"),
        SeatsTotal = 2,
    };
}
