using System.IO;
using CyleTix.ModernUI.Engine;
using CyleTix.OfflineLicensing;
using MainFormType = CyleTix.ModernUI.MainForm;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Account screen, offline tools (and --import-pavlic / --import-phone-code): a request is saved, and a
/// licence or phone code not signed by the product's issuer keys is refused; nothing is stored.</summary>
[Collection("GUI data directory")]
public sealed class OfflineActivationJobTests : JobEnvironment
{
    [Fact]
    public void RequestIsSavedAndALicenceSignedByAnotherKeyIsRefused()
    {
        var export = OfflineActivation.ExportRequest("ABCDE-FGHJK-MNPQR-STUVW-XY234", "1.0.4.1", Path.Combine(DataDir, "req.pavreq"));
        Assert.True(export.Ok, export.Message);
        var request = CanonicalJson.ParsePavreq(File.ReadAllText(export.Path));
        Assert.Equal(HardwareId.Get(), request.DeviceFingerprint);

        // A licence for exactly this request, signed under the QA issuer's key id by a key that is not the issuer's.
        using var forger = OfflineCrypto.CreateKeyPair(3072);
        var licence = OfflineCrypto.SignLicence(forger, "offline-lic-qa-1", new PavlicPayload
        {
            ProductCode = request.ProductCode, LicenceId = request.LicenceKey,
            LicenceKeyMasked = OfflineCrypto.MaskLicenceKey(request.LicenceKey), DeviceFingerprint = request.DeviceFingerprint,
            RequestId = request.RequestId, Nonce = request.Nonce, OfflineActivationId = OfflineCrypto.NewOfflineActivationId(),
            IssuedAt = DateTime.UtcNow.ToString("o"), ExpiresAt = DateTime.UtcNow.AddDays(365).ToString("o"), SeatsTotal = 1,
        });
        var path = Path.Combine(DataDir, "licence.pavlic");
        File.WriteAllText(path, CanonicalJson.PavlicEnvelopeJson(licence));

        var result = OfflineActivation.ImportLicence(path, "ABCDE-FGHJK-MNPQR-STUVW-XY234");
        Assert.False(result.Ok);
        Assert.Equal("bad_signature", result.Reason);
        Assert.Null(LicenseStore.Load());
        Assert.Equal("missing_file", OfflineActivation.ImportLicence(Path.Combine(DataDir, "none.pavlic")).Reason);
    }

    [Fact]
    public void OfflineLicenceSelfTestLeavesTheLicenceStoreAlone()
    {
        // --selftest-offline-licence imports a licence signed by a key it makes; that licence stays in its own folder.
        var selfTest = typeof(MainFormType).Assembly.GetType("CyleTix.ModernUI.Program")!
            .GetMethod("SelfTestOfflineLicence", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var output = Console.Out;
        try { Console.SetOut(TextWriter.Null); selfTest.Invoke(null, null); }
        finally { Console.SetOut(output); Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", DataDir); }

        Assert.Null(LicenseStore.Load());
        var shown = LicenseStatusResolver.Resolve(new OfflineScanEngine().GetLicense());
        Assert.NotEqual(LicenseState.Licensed, shown.State);
        Assert.False(shown.Activated);
    }

    [Fact]
    public void PhoneResponseCodeThatIsNotOneIsRefused()
    {
        var id = OfflineActivation.GetOrCreatePhoneActivationId();
        Assert.True(id.Ok, id.Message);

        var result = OfflineActivation.ImportPhoneResponse("PR1-ABCDE-FGHJK");
        Assert.False(result.Ok);
        Assert.Null(LicenseStore.Load());
    }
}
