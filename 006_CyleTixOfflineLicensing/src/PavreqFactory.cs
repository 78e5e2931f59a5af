/*
 * Builds a pavreq document for one device by normalizing the inputs, minting a fresh activation ID
 * with PhoneActivationCodec.CreateId and passing it to ToPavreq. Validate throws
 * InvalidDataException at the first bad field of a received document.
 */
namespace CyleTix.OfflineLicensing;

public static class PavreqFactory
{
    public static PavreqDocument Create(string licenceKey, string deviceFingerprint, string appVersion,
        string os = null, string productCode = "total-security")
    {
        if (string.IsNullOrWhiteSpace(deviceFingerprint))
            throw new ArgumentException("device fingerprint required", nameof(deviceFingerprint));
        // ParseFp rejects anything that is not exactly 32 characters, so surrounding whitespace
        // would otherwise fail.
        var fp = deviceFingerprint.Trim().ToUpperInvariant();
        // A blank product falls back to the default. Any code other than total-security makes
        // CreateId throw ArgumentException.
        var pc = string.IsNullOrWhiteSpace(productCode) ? OfflineContract.DefaultProduct : productCode.Trim().ToLowerInvariant();
        var id = PhoneActivationCodec.CreateId(fp, pc);
        return PhoneActivationCodec.ToPavreq(id, licenceKey ?? "", appVersion ?? "",
            string.IsNullOrWhiteSpace(os) ? Environment.OSVersion.VersionString : os.Trim());
    }

    public static void Validate(PavreqDocument d)
    {
        if (d.FormatVersion != OfflineContract.FormatVersion)
            throw new System.IO.InvalidDataException("Unsupported pavreq format_version.");
        // Ids built by ToPavreq are "REQ-" plus 16 hex characters, 20 in all, which is above this
        // minimum.
        if (string.IsNullOrWhiteSpace(d.RequestId) || d.RequestId.Length < 8)
            throw new System.IO.InvalidDataException("request_id missing or too short.");
        if (string.IsNullOrWhiteSpace(d.Nonce))
            throw new System.IO.InvalidDataException("nonce missing.");
        if (string.IsNullOrWhiteSpace(d.DeviceFingerprint))
            throw new System.IO.InvalidDataException("device_fingerprint missing.");
    }
}
