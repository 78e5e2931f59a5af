/*
 * Checks AppUpdateManifestVerifier.Validate and ManualUpdate.OfferMatches on manifests built and
 * signed in memory, so no process or network is involved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.ModernUI.Engine;
using CyleTix.Updater;

namespace CyleTix.Tests.Net10.Updater;

/// <summary>
/// The manifest rules a stage applies after the publisher check (codes 31 and 32), which off
/// Windows no stage reaches: the manifest is verified against a key made here.
/// </summary>
public sealed class ManifestOfferTests
{
    /// <summary>
    /// Every field except version and size is fixed, so two manifests differ only where a test
    /// wants them to.
    /// </summary>
    private static string Manifest(string version, long size) => JsonSerializer.Serialize(new
    {
        schema_version = 1, channel = "app", version, url = "https://localhost/CyleTix-Setup.exe", size,
        sha256 = new string('a', 64), publisher = "CyleTix Private Limited", rollback_version = "1.0.0.0"
    });

    [Fact]
    public void SignedManifest_OnlyTheKeysSignatureOverTheOfferPasses()
    {
        using var key = RSA.Create(2048); using var other = RSA.Create(2048);
        string json = Manifest("1.0.0.1", 5);
        // Signs the canonical bytes of the given JSON with SHA-256 and PKCS#1 padding, then
        // base64-encodes the result.
        string Sign(RSA k, string j) => Convert.ToBase64String(k.SignData(AppUpdateManifestVerifier.CanonicalBytesForSign(j), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var (ok, _, m) = AppUpdateManifestVerifier.Validate(json, Sign(key, json), key.ToXmlString(false), "1.0.0.0");
        Assert.True(ok);
        Assert.True(ManualUpdate.OfferMatches(m!, "1.0.0.0", "1.0.0.1"));
        Assert.False(ManualUpdate.OfferMatches(m!, "1.0.0.0", "1.0.0.2"));
        Assert.Equal("manifest_signature_invalid", AppUpdateManifestVerifier.Validate(json, Sign(other, json), key.ToXmlString(false), "1.0.0.0").reason);
        // A signature made over size 5 does not cover a manifest with size 6, so a changed size is
        // caught.
        Assert.Equal("manifest_signature_invalid", AppUpdateManifestVerifier.Validate(Manifest("1.0.0.1", 6), Sign(key, json), key.ToXmlString(false), "1.0.0.0").reason);
    }
}
