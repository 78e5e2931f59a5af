// net48 compat: the crypto members .NET Framework lacks that the code calls. PEM import/export for RSA,
// DSASignatureFormat, and ECDsa, which Mono does not implement, taken from BouncyCastle. Directory.Build.props
// makes the net48 code see CyleTix.Compat.ECDsa as `ECDsa`. The class is public because public signatures
// (PhoneActivationCodec, PackageVerifier) carry it; each assembly compiles its own copy, so SignData and
// VerifyData, which take the internal DSASignatureFormat, stay internal (every caller is in the key's own assembly).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography
{
#if PolyUseEmbeddedAttribute
    [Microsoft.CodeAnalysis.Embedded]
#endif
    internal enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }
}

// In the global namespace so the extensions are found in every file, with or without
// `using System.Security.Cryptography;`.
#if PolyUseEmbeddedAttribute
[Microsoft.CodeAnalysis.Embedded]
#endif
internal static class RsaPemCompat
{
    public static void ImportFromPem(this RSA rsa, ReadOnlySpan<char> input)
    {
        var key = CyleTix.Compat.Pem.Read(input.ToString());
        var p = key as RsaKeyParameters ?? (key as AsymmetricCipherKeyPair)?.Private as RsaKeyParameters
            ?? throw new ArgumentException("No supported RSA key found in the PEM input.", nameof(input));
        rsa.ImportParameters(p is RsaPrivateCrtKeyParameters crt
            ? DotNetUtilities.ToRSAParameters(crt)
            : DotNetUtilities.ToRSAParameters(p));
    }

    public static string ExportRSAPrivateKeyPem(this RSA rsa)
    {
        var k = (RsaPrivateCrtKeyParameters)DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private;
        return CyleTix.Compat.Pem.Write("RSA PRIVATE KEY", PrivateKeyInfoFactory.CreatePrivateKeyInfo(k).ParsePrivateKey().GetEncoded());
    }

    public static string ExportSubjectPublicKeyInfoPem(this RSA rsa) =>
        CyleTix.Compat.Pem.Write("PUBLIC KEY",
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false))).GetEncoded());
}

namespace CyleTix.Compat
{
#if PolyUseEmbeddedAttribute
    [Microsoft.CodeAnalysis.Embedded]
#endif
    internal static class Pem
    {
        public static object Read(string pem)
        {
            using var r = new StringReader(pem);
            return new PemReader(r).ReadObject() ?? throw new ArgumentException("No PEM-encoded key found.", nameof(pem));
        }

        public static string Write(string label, byte[] der)
        {
            var b64 = Convert.ToBase64String(der);
            var sb = new StringBuilder().Append("-----BEGIN ").Append(label).Append("-----\n");
            for (var i = 0; i < b64.Length; i += 64)
                sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
            return sb.Append("-----END ").Append(label).Append("-----").ToString();
        }
    }

    /// <summary>ECDsa for net48 on Mono, with the members the code calls.</summary>
    public sealed class ECDsa : IDisposable
    {
        private ECPrivateKeyParameters? _private;
        private ECPublicKeyParameters? _public;

        public static ECDsa Create() => new();

        public static ECDsa Create(ECCurve curve)
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(new DerObjectIdentifier(curve.Oid.Value), new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            return new ECDsa { _private = (ECPrivateKeyParameters)pair.Private, _public = (ECPublicKeyParameters)pair.Public };
        }

        public void ImportFromPem(string input) => ImportFromPem(input.AsSpan());

        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            switch (Pem.Read(input.ToString()))
            {
                case AsymmetricCipherKeyPair { Private: ECPrivateKeyParameters d, Public: ECPublicKeyParameters q }:
                    _private = d; _public = q; break;
                case ECPrivateKeyParameters d:
                    _private = d;
                    _public = new ECPublicKeyParameters(d.AlgorithmName, d.Parameters.G.Multiply(d.D).Normalize(), d.PublicKeyParamSet);
                    break;
                case ECPublicKeyParameters q:
                    _private = null; _public = q; break;
                default:
                    throw new ArgumentException("No supported EC key found in the PEM input.", nameof(input));
            }
        }

        internal byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            var signer = Signer(hashAlgorithm, signatureFormat);
            signer.Init(true, new ParametersWithRandom(_private ?? throw new CryptographicException("No private key."), new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        internal bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            var signer = Signer(hashAlgorithm, signatureFormat);
            signer.Init(false, _public ?? throw new CryptographicException("No key."));
            signer.BlockUpdate(data, 0, data.Length);
            try { return signer.VerifySignature(signature); }
            catch (ArgumentException) { return false; }
        }

        public ECParameters ExportParameters(bool includePrivateParameters)
        {
            var q = _public ?? throw new CryptographicException("No key.");
            return new ECParameters
            {
                Curve = ECCurve.CreateFromValue(q.PublicKeyParamSet?.Id),
                Q = new ECPoint { X = q.Q.AffineXCoord.GetEncoded(), Y = q.Q.AffineYCoord.GetEncoded() },
                D = includePrivateParameters
                    ? Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((q.Parameters.N.BitLength + 7) / 8, (_private ?? throw new CryptographicException("No private key.")).D)
                    : null,
            };
        }

        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public ?? throw new CryptographicException("No key.")).GetEncoded();

        public string ExportSubjectPublicKeyInfoPem() => Pem.Write("PUBLIC KEY", ExportSubjectPublicKeyInfo());

        public string ExportECPrivateKeyPem() =>
            Pem.Write("EC PRIVATE KEY", PrivateKeyInfoFactory.CreatePrivateKeyInfo(_private ?? throw new CryptographicException("No private key.")).ParsePrivateKey().GetEncoded());

        public void Dispose()
        {
            _private = null;
            _public = null;
        }

        private static ISigner Signer(HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
            SignerUtilities.GetSigner(hashAlgorithm.Name + (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? "withPLAIN-ECDSA" : "withECDSA"));
    }
}
