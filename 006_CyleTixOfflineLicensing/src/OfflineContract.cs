/*
 * Holds the shared wire constants: the format version that PavreqFactory.Validate checks, the kind
 * strings, the default product code, two key identifier strings and an RSA key size in bits.
 */
namespace CyleTix.OfflineLicensing;

/// <summary>Wire-format constants.</summary>
public static class OfflineContract
{
    public const int FormatVersion = 1;
    public const string KindPavreq = "pavreq";
    public const string KindPavlic = "pavlic";
    public const string KindPavlicPayload = "pavlic-payload";
    public const string DefaultProduct = "total-security";
    public const string DefaultQaKid = "offline-lic-qa-1";
    public const string DefaultPhoneKid = "offline-phone-qa-1";
    public const int RsaKeySizeBits = 3072;
}
