using System.Security.Cryptography;
using System.Text;

namespace CyleTix.OfflineLicensing;

public static class OfflineCrypto
{
    /// <summary>Generate RSA-3072+ keypair for offline code signing.</summary>
    public static RSA CreateKeyPair(int bits = 3072)
    {
        if (bits < 3072)
            throw new ArgumentOutOfRangeException(nameof(bits), "Offline licensing requires RSA-3072+.");
#if NETFRAMEWORK
        // Mono's RSA.Create(int) ignores the size and yields an RSA-1024 key.
        return new RSACryptoServiceProvider(bits);
#else
        return RSA.Create(bits);
#endif
    }

    public static void ExportPemPair(RSA rsa, string privatePemPath, string publicPemPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privatePemPath))!);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicPemPath))!);
        File.WriteAllText(privatePemPath, rsa.ExportRSAPrivateKeyPem());
        File.WriteAllText(publicPemPath, rsa.ExportSubjectPublicKeyInfoPem());
    }

    public static RSA ImportPrivatePem(string pemOrPath)
    {
        var pem = LooksLikePem(pemOrPath) ? pemOrPath : File.ReadAllText(pemOrPath);
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem.AsSpan());
        if (rsa.KeySize < 3072)
            throw new CryptographicException($"Offline private key is RSA-{rsa.KeySize}; require >= 3072.");
        return rsa;
    }

    public static RSA ImportPublicPem(string pemOrPath)
    {
        var pem = LooksLikePem(pemOrPath) ? pemOrPath : File.ReadAllText(pemOrPath);
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem.AsSpan());
        return rsa;
    }

    public static byte[] SignPayload(RSA privateKey, byte[] payloadBytes)
        => privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static bool VerifyPayload(RSA publicKey, byte[] payloadBytes, byte[] signature)
        => publicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static PavlicDocument SignLicence(RSA privateKey, string kid, PavlicPayload payload)
    {
        var payloadBytes = CanonicalJson.PavlicPayloadBytes(payload);
        var sig = SignPayload(privateKey, payloadBytes);
        return new PavlicDocument
        {
            FormatVersion = 1,
            Kind = "pavlic",
            Kid = kid,
            PayloadB64 = Convert.ToBase64String(payloadBytes),
            SigB64 = Convert.ToBase64String(sig)
        };
    }

    public static PavlicVerifyResult VerifyLicence(
        PavlicDocument envelope,
        Func<string, RSA?> resolvePublicKey,
        string expectedDeviceFingerprint,
        DateTime utcNow,
        ISet<string>? revokedActivationIds = null)
    {
        if (envelope.Kind != "pavlic" && !string.IsNullOrEmpty(envelope.Kind))
            return Fail("bad_kind");
        if (string.IsNullOrWhiteSpace(envelope.Kid))
            return Fail("missing_kid");
        if (string.IsNullOrWhiteSpace(envelope.PayloadB64) || string.IsNullOrWhiteSpace(envelope.SigB64))
            return Fail("missing_sig_or_payload");

        byte[] payloadBytes, sigBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.PayloadB64);
            sigBytes = Convert.FromBase64String(envelope.SigB64);
        }
        catch
        {
            return Fail("bad_b64");
        }

        RSA? key;
        try
        {
            key = resolvePublicKey(envelope.Kid);
        }
        catch
        {
            return Fail("unknown_kid");
        }
        if (key is null)
            return Fail("unknown_kid");

        using (key)
        {
            if (!VerifyPayload(key, payloadBytes, sigBytes))
                return Fail("bad_signature");
        }

        PavlicPayload payload;
        try
        {
            payload = CanonicalJson.ParsePayloadBytes(payloadBytes);
        }
        catch
        {
            return Fail("bad_payload");
        }

        if (!string.Equals(payload.DeviceFingerprint, expectedDeviceFingerprint, StringComparison.OrdinalIgnoreCase))
            return Fail("wrong_device");

        if (!string.IsNullOrWhiteSpace(payload.ExpiresAt) &&
            DateTime.TryParse(payload.ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp) &&
            exp.ToUniversalTime() < utcNow.ToUniversalTime())
            return Fail("expired");

        if (revokedActivationIds is not null &&
            !string.IsNullOrEmpty(payload.OfflineActivationId) &&
            revokedActivationIds.Contains(payload.OfflineActivationId))
            return Fail("revoked");

        return new PavlicVerifyResult
        {
            Ok = true,
            Reason = "ok",
            Payload = payload,
            Kid = envelope.Kid
        };
    }

    public static string MaskLicenceKey(string? key)
    {
        var k = (key ?? "").Trim().ToUpperInvariant();
        if (k.Length < 10) return "****";
        var parts = k.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return parts[0] + "-****-****-****-" + parts[^1];
        return k[..4] + "****" + k[^4..];
    }

    public static string NewRequestId() =>
        "REQ-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public static string NewOfflineActivationId() =>
        "OFF-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    private static bool LooksLikePem(string s) =>
        s.Contains("BEGIN ", StringComparison.Ordinal) && s.Contains("KEY", StringComparison.Ordinal);

    private static PavlicVerifyResult Fail(string reason) => new()
    {
        Ok = false,
        Reason = reason
    };
}

public sealed class PavlicVerifyResult
{
    public bool Ok { get; init; }
    public PavlicPayload? Payload { get; init; }
    public string Reason { get; init; } = "";
    public string Kid { get; init; } = "";
}
