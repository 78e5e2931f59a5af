/*
 * Supplies the public keys used to check offline licences (RSA) and phone activation codes
 * (ECDSA), looked up by kid. It starts from the embedded PEM constants, and the static constructor
 * replaces them with any key files found while walking up from the application base directory.
 * Register and RegisterPhone add keys at runtime; Resolve and ResolvePhone consult those first and
 * otherwise know only the fixed kids offline-lic-qa-1 and offline-phone-qa-1. Resolver fits the
 * resolvePublicKey parameter of OfflineCrypto.VerifyLicence, which disposes each key it receives.
 */
using System.Security.Cryptography;

namespace CyleTix.OfflineLicensing;

/// <summary>Embedded QA public keys, optionally overridden from key files.</summary>
public static class OfflinePublicKeyRing
{
    public const string EmbeddedPhonePublicPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN3HmcYFsa6r9NlBphfHVbl/6A5Mc\r\n" +
        "4GSBDfOceeogamtEfcFHoiuwHvBATrSwON1sCiA0Q2DP+oCuDca/nvyc1w==\r\n" +
        "-----END PUBLIC KEY-----";

    public const string EmbeddedQaPublicPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAski0N2ZvTdbVmtwm73JC\r\n" +
        "TqQFAP59kRBHo4pavim25hiuN5yoHcIwoqksqQERNSUcs53O+3gvnOsfliNBpZV8\r\n" +
        "nUasvHk3ekQ087ooaUiit3rkcfC09IlMPh+NnVO/vAkIJXaXU251eyWPKRPb+NhB\r\n" +
        "5TnOo9kgqCSYv8RmBMazTlQNiXUp1y0x9qZfaCcIiZ18ljYvzoHZOLKE0icJVWKX\r\n" +
        "npRPebCgleJ9cl7ttEWew6Nlg0EMbkDfTm3foiYsi9JiMm9+VZphqZGj+e+sDNNf\r\n" +
        "gFamJTXdWOLzyZ/vDBu1YKBoha533bGxBSNNVYPD2oMcOUIQtfZ8C0nCQusYwckR\r\n" +
        "E0qKVTFje3iW4eUyZG6/aWfatL53Zhll298zCQHjzhxfk8Xi2EAGkcsb0V2AV58z\r\n" +
        "iNII5/QjRbuODlEuwsK9miZKbZIqlk9XG1N6LOgZJjkgEjTfUawSGTUcYcAYds2a\r\n" +
        "GL1CnCLciJ52B8X/QsXQWXSc52lyB5lmRnMQVzuRE2UpAgMBAAE=\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Starts as the embedded key; key files found at startup and Register with kid
    /// offline-lic-qa-1 replace it.
    /// </summary>
    public static string QaPublicPem { get; private set; } = EmbeddedQaPublicPem;

    private static readonly Dictionary<string, string> ExtraRsaPems = new(StringComparer.OrdinalIgnoreCase);
    public static string PhonePublicPem { get; private set; } = EmbeddedPhonePublicPem;
    private static readonly Dictionary<string, string> ExtraEcdsaPems = new(StringComparer.OrdinalIgnoreCase);

    static OfflinePublicKeyRing()
    {
        TryLoadFileOverrides();
    }

    /// <summary>
    /// An exception stops the rest of the search but keeps any key text already read.
    /// </summary>
    private static void TryLoadFileOverrides()
    {
        try
        {
            var dir = AppContext.BaseDirectory;
            // Checks at most eight levels, base directory first; each hit overwrites the previous
            // value, so the outermost match wins, and within one level the sdk path beats the Keys
            // path.
            for (var i = 0; i < 8 && dir is not null; i++)
            {
                TrySetRsa(Path.Combine(dir, "Keys", "offline-lic-qa-1.pem"));
                TrySetPhone(Path.Combine(dir, "Keys", "offline-phone-qa-1.pem"));
                TrySetRsa(Path.Combine(dir, "sdk", "CyleTix.OfflineLicensing", "Keys", "offline-lic-qa-1.pem"));
                TrySetPhone(Path.Combine(dir, "sdk", "CyleTix.OfflineLicensing", "Keys", "offline-phone-qa-1.pem"));
                dir = Directory.GetParent(dir)?.FullName;
            }
        }
        catch
        {
            // embedded pem fallback only
        }
    }

    /// <summary>
    /// File text is stored without parsing, so a bad key surfaces only when Resolve imports it,
    /// which inside VerifyLicence becomes unknown_kid.
    /// </summary>
    private static void TrySetRsa(string path)
    {
        if (File.Exists(path))
            QaPublicPem = File.ReadAllText(path);
    }

    private static void TrySetPhone(string path)
    {
        if (File.Exists(path))
            PhonePublicPem = File.ReadAllText(path);
    }

    /// <summary>
    /// Kids compare case-insensitively and registering the same kid again replaces the earlier PEM.
    /// </summary>
    public static void Register(string kid, string publicPem)
    {
        if (string.IsNullOrWhiteSpace(kid))
            throw new ArgumentException("kid required", nameof(kid));
        ExtraRsaPems[kid] = publicPem;
        if (string.Equals(kid, "offline-lic-qa-1", StringComparison.OrdinalIgnoreCase))
            QaPublicPem = publicPem;
    }

    public static void RegisterPhone(string kid, string publicPem)
    {
        if (string.IsNullOrWhiteSpace(kid))
            throw new ArgumentException("kid required", nameof(kid));
        ExtraEcdsaPems[kid] = publicPem;
        if (string.Equals(kid, "offline-phone-qa-1", StringComparison.OrdinalIgnoreCase))
            PhonePublicPem = publicPem;
    }

    /// <summary>
    /// Each call imports a fresh RSA that the caller owns; an unknown kid returns null, which
    /// VerifyLicence reports as unknown_kid.
    /// </summary>
    public static RSA? Resolve(string kid)
    {
        if (ExtraRsaPems.TryGetValue(kid, out var extra))
            return OfflineCrypto.ImportPublicPem(extra);
        if (string.Equals(kid, "offline-lic-qa-1", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(QaPublicPem))
            return OfflineCrypto.ImportPublicPem(QaPublicPem);
        return null;
    }

    /// <summary>
    /// Mirrors Resolve for the ECDSA keys, passing the PEM text to
    /// PhoneActivationCodec.ImportPhonePublicPem.
    /// </summary>
    public static ECDsa? ResolvePhone(string kid)
    {
        if (ExtraEcdsaPems.TryGetValue(kid, out var extra))
            return PhoneActivationCodec.ImportPhonePublicPem(extra);
        if (string.Equals(kid, "offline-phone-qa-1", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(PhonePublicPem))
            return PhoneActivationCodec.ImportPhonePublicPem(PhonePublicPem);
        return null;
    }
    public static Func<string, RSA?> Resolver => Resolve;
    public static Func<string, ECDsa?> PhoneResolver => ResolvePhone;
}
