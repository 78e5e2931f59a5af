/*
 * Checks that a request built by PavreqFactory survives a CanonicalJson write and parse and still
 * validates. It also checks that JSON breaking one field is refused with InvalidDataException, and
 * that Create refuses a short device fingerprint or an unknown product.
 */
using CyleTix.OfflineLicensing;

namespace CyleTix.Tests.OfflineLicensing;

public class PavreqTests
{
    private const string Device = "0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void Create_WrittenAndReadBack_Validates()
    {
        // The fingerprint goes in lower case, and the assertion below expects it back in upper
        // case, so Create normalises it.
        var req = PavreqFactory.Create("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", Device.ToLowerInvariant(), "test", "linux", "total-security");

        var back = CanonicalJson.ParsePavreq(CanonicalJson.PavreqJson(req));

        PavreqFactory.Validate(back);
        Assert.Equal(Device, back.DeviceFingerprint);
        Assert.Equal("REQ-" + back.Nonce, back.RequestId);
        Assert.Equal(req.LicenceKey, back.LicenceKey);
        // The request carries the PA1 id made from the same device and nonce.
        var oai = PhoneActivationCodec.ParseId(back.PhoneActivationId);
        Assert.Equal(Device, oai.DeviceFingerprintHex);
        Assert.Equal(back.Nonce, oai.NonceHex);
    }

    /// <summary>
    /// Each row breaks one thing: a format_version of 2, a short request id, no nonce, or no device
    /// fingerprint.
    /// </summary>
    [Theory]
    [InlineData("{\"format_version\":2,\"request_id\":\"REQ-0011223344556677\",\"nonce\":\"00\",\"device_fingerprint\":\"AB\"}")]
    [InlineData("{\"request_id\":\"REQ-1\",\"nonce\":\"00\",\"device_fingerprint\":\"AB\"}")]
    [InlineData("{\"request_id\":\"REQ-0011223344556677\",\"device_fingerprint\":\"AB\"}")]
    [InlineData("{\"request_id\":\"REQ-0011223344556677\",\"nonce\":\"00\"}")]
    public void Validate_MalformedRequest_Rejected(string json)
    {
        Assert.Throws<InvalidDataException>(() => PavreqFactory.Validate(CanonicalJson.ParsePavreq(json)));
    }

    [Theory]
    [InlineData("0123456789ABCDEF", "total-security")]
    [InlineData(Device, "other-product")]
    public void Create_BadDeviceOrProduct_Throws(string device, string product)
    {
        Assert.ThrowsAny<ArgumentException>(() => PavreqFactory.Create("K", device, "test", "linux", product));
    }
}
