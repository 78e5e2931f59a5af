using System.IO;
using System.Net.Http;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Update screen: app version check, app install gate, definitions status, against the update and
/// licensing stand-ins; the signed app manifest is checked with the public key shipped beside the exe.</summary>
[Collection("GUI data directory")]
public sealed class UpdateJobTests : JobEnvironment
{
    [Fact]
    public async Task AppVersionCheckOffersTheNewerRelease()
    {
        var client = new AppVersionClient();
        var info = await client.CheckAsync();

        Assert.True(info.Reachable);
        Assert.Equal(VendorServices.ReleaseVersion, info.UpdateVersion);
        Assert.True(client.ShouldOfferUpdate(info));
        Assert.False(new AppVersionClient(VendorServices.ReleaseVersion, VendorServices.ReleaseVersion).ShouldOfferUpdate(info));
    }

    [Fact]
    public async Task InstallStopsAtTheManifestRuleBeforeDownloading()
    {
        var info = await new AppVersionClient().CheckAsync();
        var (ok, reason) = await AppUpdateInstaller.DownloadAndGateAsync(info);

        // The manifest is served over loopback http; the installer takes a signed manifest only over https.
        Assert.False(ok);
        Assert.Equal("manifest_url_not_https", reason);
    }

    [Fact]
    public async Task ServedAppManifestSignatureVerifiesWithTheShippedKeyButItsHttpUrlIsRefused()
    {
        var keyPath = UpdateManifestClient.ResolvePublicKeyPath();
        Assert.NotNull(keyPath);
        var key = File.ReadAllText(keyPath!);
        var url = VendorServices.Settings["CYLETIX_APP_UPDATE_MANIFEST_URL"];
        using var http = new HttpClient();
        var json = await http.GetStringAsync(url);
        var sig = Convert.FromBase64String(await http.GetStringAsync(url + ".sig"));

        Assert.True(AppUpdateManifestVerifier.VerifyDetachedSignature(AppUpdateManifestVerifier.CanonicalBytesForSign(json), sig, key));
        var tampered = json.Replace("\"restart_required\":true", "\"restart_required\":false");
        Assert.False(AppUpdateManifestVerifier.VerifyDetachedSignature(AppUpdateManifestVerifier.CanonicalBytesForSign(tampered), sig, key));
        // The field rules come before the signature: a setup offered over http is refused whatever signs it.
        var (ok, reason, manifest) = AppUpdateManifestVerifier.Validate(json, Convert.ToBase64String(sig), key, AppBuildInfo.VersionNumeric);
        Assert.False(ok);
        Assert.Equal("url_not_https", reason);
        Assert.Equal(VendorServices.ReleaseVersion, manifest!.Version);
    }

    [Fact]
    public async Task DefinitionsStatusIsReadAndItsSignatureVerified()
    {
        var check = await new UpdateManifestClient().CheckStableAsync();

        Assert.True(check.Reachable, check.Error);
        Assert.Equal("1.0.1", check.BaseVersion);
        Assert.True(check.SignaturePresent);
        Assert.True(check.KeyAvailable);
        Assert.True(check.SignatureVerified);
    }
}
