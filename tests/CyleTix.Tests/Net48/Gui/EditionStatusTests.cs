using System.IO;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui;

/// <summary>
/// The licence and trial state behind <c>--edition-status</c> (OfflineScanEngine.GetLicense) and the
/// footer (LicenseStatusResolver), for a fresh data directory and for each way it is refused.
/// </summary>
[Collection(GuiDataDir.Name)]
public sealed class EditionStatusTests : IDisposable
{
    readonly string _dataDir = Path.Combine(Path.GetTempPath(), "gui-data-" + Guid.NewGuid().ToString("N"));
    readonly string? _previous = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");

    // The trial's server handshake (started once per process) goes to a closed loopback port, never off this machine.
    static EditionStatusTests() => Environment.SetEnvironmentVariable("CYLETIX_TRIAL_URL", "http://127.0.0.1:9/api/trial.php");

    public EditionStatusTests() => Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", _dataDir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", _previous);
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }

    static TrialState Started(int daysAgo) => new(
        Guid.NewGuid().ToString("N"), HardwareId.Get(),
        DateTime.UtcNow.AddDays(-daysAgo), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(-1),
        DateTime.UtcNow.AddDays(-daysAgo).AddDays(TrialGuard.TrialDays), DateTime.MinValue, false, false);

    [Fact]
    public void FreshDataDirectoryStartsOneThirtyDayTrialAndKeepsIt()
    {
        var first = new OfflineScanEngine().GetLicense();
        Assert.Equal(LicenseState.Trial, first.State);
        Assert.Equal(30, first.DaysRemaining);
        Assert.True(File.Exists(Path.Combine(_dataDir, "enterprise-trial.json")));

        // A second start keeps the same trial rather than granting a new one.
        var stored = TrialStore.Load()!;
        var again = new OfflineScanEngine().GetLicense();
        Assert.Equal(stored.TrialId, TrialStore.Load()!.TrialId);
        Assert.Equal(stored.ExpiryUtc, TrialStore.Load()!.ExpiryUtc);
        Assert.Equal(LicenseState.Trial, again.State);

        // Nothing is activated: the footer shows the engine's trial, not a licence.
        var effective = LicenseStatusResolver.Resolve(first);
        Assert.Equal(LicenseState.Trial, effective.State);
        Assert.False(effective.Activated);
        Assert.Equal(LicenseVerification.NotActivated, effective.Verification);
        Assert.False(LicenseStatusResolver.HasActiveEntitlement());
    }

    [Fact]
    public void TrialPastThirtyDaysIsExpired()
    {
        TrialStore.Save(Started(31));
        var l = new OfflineScanEngine().GetLicense();
        Assert.Equal(LicenseState.Expired, l.State);
        Assert.Equal(0, l.DaysRemaining);
        Assert.Equal(LicenseState.Expired, LicenseStatusResolver.Resolve(l).State);
    }

    [Fact]
    public void TrialCarriedToOtherHardwareIsExpired()
    {
        TrialStore.Save(Started(1) with { HwId = "0000000000000000" });
        Assert.Equal(LicenseState.Expired, new OfflineScanEngine().GetLicense().State);
        Assert.True(TrialStore.Load()!.TamperDetected);
    }

    [Fact]
    public void ServerTrialWithClockSetBackAndLongOfflineIsLocked()
    {
        // Highest time seen is two days ahead of the clock (beyond the 24 h tolerance), the last
        // server contact ten days back.
        TrialStore.Save(Started(10) with { HighestSeenUtc = DateTime.UtcNow.AddDays(2), ServerIssued = true, LastServerGoodUtc = DateTime.UtcNow.AddDays(-10) });
        var l = new OfflineScanEngine().GetLicense();
        Assert.Equal(LicenseState.Expired, l.State);
        Assert.Equal(TrialStatus.TamperLocked, DefaultTrial.Evaluate().Status);
    }

    [Fact]
    public void AlteredLicenceCacheIsRejectedAsExpiredAndClearedOnRecheck()
    {
        Directory.CreateDirectory(_dataDir);
        var cache = Path.Combine(_dataDir, "enterprise-license.json");
        File.WriteAllText(cache, "{\"v\":2,\"data\":\"e30=\",\"tag\":\"00\"}");

        var effective = LicenseStatusResolver.Resolve(new OfflineScanEngine().GetLicense());
        Assert.Equal(LicenseState.Expired, effective.State);
        Assert.Equal(LicenseVerification.CacheInvalid, effective.Verification);

        // The start-up recheck removes the cache without asking the server.
        var result = LicenseManager.RecheckAsync("1.0.4.1", "en").GetAwaiter().GetResult();
        Assert.Equal(LicenseStatus.Invalid, result.ServerStatus);
        Assert.True(result.CacheCleared);
        Assert.False(result.Online);
        Assert.False(File.Exists(cache));
    }
}
