/*
 * Runs the policy cache and enforcement self-tests. It then checks cases those self-tests are said
 * not to cover: the algorithm label, payload size, revision sign, key strength, a stored cache
 * signed by another key, a missing roaming anchor, and an invalid DLP mode. Each case builds its
 * envelope with a local helper so that one field at a time can be made wrong.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class PolicyCacheAndSelfTests(EnterpriseConsoleFixture console)
{
    [Fact]
    public void The_policy_cache_self_test_passes() => Assert.Equal(0, EnterprisePolicyCache.SelfTest(console.Dir("policy-selftest")));

    [Fact]
    public async Task The_enforcement_self_test_passes() => Assert.Equal(0, await EnterpriseEnforcementTests.Run(console.Dir("enforcement-selftest")));

    [Fact]
    public void The_policy_cache_refuses_what_its_self_test_does_not_cover()
    {
        using var rsa = RSA.Create(3072);
        var cfg = new AgentConfig("https://console.example/api/enterprise.php", "fixture", "alpha", new string('a', 64), rsa.ExportSubjectPublicKeyInfoPem());
        // Serializes the payload and signs those exact bytes with SHA-256 and PKCS#1 padding; the
        // algorithm label is set separately, so it can disagree with how the signature was made.
        JsonObject Envelope(object payload, RSA signer, string algorithm = "RSA-SHA256")
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            return new JsonObject { ["payload"] = Convert.ToBase64String(bytes), ["signature"] = Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), ["algorithm"] = algorithm };
        }
        // The padding argument inflates the policy through dlp.note without changing any other
        // field.
        object Policy(int revision = 1, string padding = "") => new { tenant = "alpha", device = cfg.Device, revision, issued = 1800000000L, expires = 1800003600L, pillars = new { }, dlp = new { usb = "audit", note = padding } };
        // Now is 100 seconds after issued and well before expires (3600 seconds later), so only
        // the field under test can cause a refusal.
        const long now = 1800000100;
        // The signature is real SHA-256, but the envelope claims RSA-SHA1 and is refused on the
        // label.
        Assert.Throws<InvalidDataException>(() => EnterprisePolicyCache.Verify(Envelope(Policy(), rsa, "RSA-SHA1"), cfg, now));
        // A 33 KiB note pushes the payload over the size the cache accepts.
        Assert.Throws<InvalidDataException>(() => EnterprisePolicyCache.Verify(Envelope(Policy(padding: new string('x', 33 * 1024)), rsa), cfg, now));
        // A revision of -1 is refused.
        Assert.Throws<InvalidDataException>(() => EnterprisePolicyCache.Verify(Envelope(Policy(-1), rsa), cfg, now));
        using var weak = RSA.Create(2048);
        // A 2048-bit key is refused with CryptographicException even when the config names it as
        // the command key.
        Assert.Throws<CryptographicException>(() => EnterprisePolicyCache.Verify(Envelope(Policy(), weak), cfg with { CommandPublicKey = weak.ExportSubjectPublicKeyInfoPem() }, now));
        // A stored cache signed by another key blocks every later save instead of being replaced.
        var path = Path.Combine(console.Dir("policy-cache"), "policy.json");
        using var other = RSA.Create(3072);
        File.WriteAllText(path, Envelope(Policy(), other).ToJsonString());
        // A correctly signed revision 2 still fails, because the existing file does not verify
        // under the config's key.
        Assert.Throws<CryptographicException>(() => EnterprisePolicyCache.Save(path, Envelope(Policy(2), rsa), cfg, now));
        // Offline use needs an anchor from an earlier online acceptance.
        Assert.Throws<InvalidDataException>(() => EnterpriseRoamingGuard.Offline(console.Dir("no-anchor"), cfg, now));
        // "off" is not an accepted usb mode for DLP.
        Assert.Throws<InvalidDataException>(() => EnterpriseDlp.Apply(JsonNode.Parse("{\"dlp\":{\"usb\":\"off\"}}")!, console.Dir("dlp")));
    }
}
