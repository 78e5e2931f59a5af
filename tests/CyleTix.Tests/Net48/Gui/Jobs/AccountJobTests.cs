using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Account screen: key activation and sign-in against the licensing portal stand-in, which refuses
/// every licence; nothing is stored and the state stays the local trial.</summary>
[Collection("GUI data directory")]
public sealed class AccountJobTests : JobEnvironment
{
    [Fact]
    public async Task KeyActivationIsRefusedAndNothingIsStored()
    {
        // As AboutScreen's Activate button builds it.
        var request = new ActivationRequest("ABCDE-FGHJK-MNPQR-STUVW-XY234", "total-security-enterprise", "1.0.4.1",
            HardwareId.Get(), Environment.MachineName, Environment.OSVersion.VersionString, "en", "user@example.org", "+91", "");
        var ent = await new LicenseActivationClient(null, true).ActivateAsync(request, null, CancellationToken.None);

        Assert.Equal(LicenseStatus.Invalid, ent.Status);
        Assert.False(ent.ScanAllowed);
        Assert.False(ent.UpdateAllowed);
        Assert.Null(LicenseStore.Load());
        var shown = LicenseStatusResolver.Resolve(new OfflineScanEngine().GetLicense());
        // The local trial, or the trial the portal stand-in refused (expired): never a licence.
        Assert.NotEqual(LicenseState.Licensed, shown.State);
        Assert.False(shown.Activated);
    }

    [Fact]
    public async Task SignInIsRefusedWithoutAToken()
    {
        var result = await new AccountSignInActivationClient(true).SignInAsync("user@example.org", "secret", HardwareId.Get());

        Assert.False(result.Ok);
        Assert.Null(result.Token);
        Assert.Equal("AUTH_INVALID_CREDENTIALS", result.ErrorCode);
        Assert.Empty(result.Subscriptions);
    }

    [Fact]
    public async Task UnreachablePortalIsAServerErrorNotALicence()
    {
        Environment.SetEnvironmentVariable("CYLETIX_ACTIVATION_URL", "http://127.0.0.1:9/api/activate.php");
        var request = new ActivationRequest("ABCDE-FGHJK-MNPQR-STUVW-XY234", "total-security-enterprise", "1.0.4.1",
            HardwareId.Get(), "pc", "os", "en");
        var ent = await new LicenseActivationClient(null, true).ActivateAsync(request, null, CancellationToken.None);

        Assert.Equal(LicenseStatus.ServerError, ent.Status);
        Assert.Null(LicenseStore.Load());
    }
}
