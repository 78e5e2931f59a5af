/*
 * Checks the TOTP code generator, the verifier and the provisioning URI builder against fixed
 * secrets and times, along with the inputs each one refuses.
 */
using System.Text;
using CyleTix.EnterpriseAgent;

namespace CyleTix.Tests.EnterpriseAgent;

public class TotpTests
{
    private static readonly byte[] Sha1Secret = Encoding.ASCII.GetBytes("12345678901234567890");

    [Theory]
    [InlineData("SHA1", "12345678901234567890", 59, "94287082")]
    [InlineData("SHA1", "12345678901234567890", 1111111109, "07081804")]
    [InlineData("SHA256", "12345678901234567890123456789012", 1234567890, "91819424")]
    [InlineData("SHA256", "12345678901234567890123456789012", 20000000000, "77737706")]
    public void Code_MatchesRfc6238Vectors(string alg, string secret, long t, string expected)
    {
        // Eight digits are asked for here, while the Verify calls and the provisioning URI below
        // use six.
        Assert.Equal(expected, Totp.Code(Encoding.ASCII.GetBytes(secret), t, alg, 8));
    }

    [Fact]
    public void Verify_AcceptsStepWithDrift_RefusesReplayAndBadCodes()
    {
        // "287082" is the six-digit code of step 1 (t = 59).
        Assert.Equal(1, Totp.Verify(Sha1Secret, "287082", 59));
        // At t = 89 the 30-second step is 2, yet the step-1 code still passes with one step of
        // drift, and a fourth argument of 0 does not block it.
        Assert.Equal(1, Totp.Verify(Sha1Secret, "287082", 89, 0));
        // With 1 as the fourth argument the same step-1 code is refused, which is the replay case
        // in the test name.
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "287082", 59, 1));
        // At t = 150 the step is 5, too far from step 1 for the code to pass.
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "287082", 150, -1));
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "287083", 59));
        // Full-width digits are refused even though they read as the same number.
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "２８７０８２", 59));
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "28708", 59));
        Assert.Equal(-1, Totp.Verify(Sha1Secret, "287082", -1));
        Assert.Throws<ArgumentException>(() => Totp.Code(Sha1Secret, 59, "MD5", 6));
    }

    [Fact]
    public void ProvisioningUri_CarriesBase32Secret_RefusesWeakParameters()
    {
        Assert.Equal("otpauth://totp/CyleTix%3Atest%40example.invalid?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=CyleTix&algorithm=SHA1&digits=6&period=30",
            Totp.ProvisioningUri(Sha1Secret, "test@example.invalid"));
        // A 19-byte secret, one byte shorter than the 20-byte secret above, is refused.
        Assert.Throws<ArgumentException>(() => Totp.ProvisioningUri(new byte[19], "a"));
        Assert.Throws<ArgumentException>(() => Totp.ProvisioningUri(Sha1Secret, " "));
        Assert.Throws<ArgumentException>(() => Totp.ProvisioningUri(Sha1Secret, "a", "MD5"));
    }
}
