using System.IO;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Scan and remove threats: the engine the program builds (Program.CreateEngine starts the engine host
/// with the shipped definitions), the scan screen's ScanItem and quarantine, the LabCli scan modes and the real-time
/// shield.</summary>
[Collection("GUI data directory")]
public sealed class ScanJobTests : JobEnvironment
{
    // The harmless file the shipped definitions detect (stubs/definitions-feed/shipped-hashes.txt).
    const string TestSample = "CyleTix definitions test sample (SHA-256)\n";
    readonly Dictionary<string, string?> _previous = new[] { "CYLETIX_ENGINEHOST_EXE", "CYLETIX_ENGINE_DIR", "CYLETIX_ENGINE_PIPE" }
        .ToDictionary(n => n, Environment.GetEnvironmentVariable);

    public ScanJobTests()
    {
        var host = new[] { "Debug", "Release" }
            .Select(c => Path.Combine(VendorServices.RepoRoot, "004_CyleTixEngineHost", "bin", c, "net10.0", "CyleTixEngineHost"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var definitions = Path.Combine(DataDir, "engine");
        Directory.CreateDirectory(definitions);
        foreach (var f in Directory.GetFiles(Path.Combine(VendorServices.RepoRoot, "004_CyleTixEngineHost", "definitions")))
            File.Copy(f, Path.Combine(definitions, Path.GetFileName(f)));
        Environment.SetEnvironmentVariable("CYLETIX_ENGINEHOST_EXE", host);
        Environment.SetEnvironmentVariable("CYLETIX_ENGINE_DIR", definitions);
        // The default pipe name carries this process's id, which the host watches to exit with it.
        Environment.SetEnvironmentVariable("CYLETIX_ENGINE_PIPE", null);
    }

    public override void Dispose()
    {
        foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        base.Dispose();
    }

    [Fact]
    public void EngineHostDetectsTheTestFileAndTheVaultTakesIt()
    {
        var sample = Path.Combine(DataDir, "sample.txt");
        var clean = Path.Combine(DataDir, "clean.txt");
        File.WriteAllText(sample, TestSample);
        File.WriteAllText(clean, "nothing here\n");
        var engine = (IScanEngine)Internal.Call("CyleTix.ModernUI.Program", "CreateEngine", false)!;

        Assert.True(engine.IsEngineAvailable);
        var hit = engine.ScanItem(sample);
        Assert.True(hit.Detected, hit.Verdict + " " + hit.Error);
        Assert.Equal("CyleTix_Test_Sample", hit.ThreatName);
        Assert.False(engine.ScanItem(clean).Detected);

        // As the scan screen's "Quarantine all": into the vault and off the disk.
        var vault = new QuarantineVaultProvider();
        var result = vault.QuarantineAndRemove(sample, hit.ThreatName, hit.Verdict, "scan");
        Assert.Equal(QuarantineOutcome.Quarantined, result.Outcome);
        Assert.False(File.Exists(sample));
        Assert.Equal(1, vault.Count);
    }

    [Fact]
    public void ScanWalkSkipsTheVaultButNotAFolderBesideIt()
    {
        var kept = Path.Combine(AppPaths.VaultDir, "kept.bin");
        var beside = Path.Combine(AppPaths.VaultDir + "2", "sample.txt");
        Directory.CreateDirectory(AppPaths.VaultDir);
        Directory.CreateDirectory(Path.GetDirectoryName(beside)!);
        File.WriteAllText(kept, TestSample);
        File.WriteAllText(beside, TestSample);
        var walked = RecursiveFileEnumerator.Enumerate(new[] { DataDir }).ToDictionary(e => e.Path, e => e.Kind);
        Assert.Equal(RecursiveFileEnumerator.EntryKind.FileSkipped, walked[kept]);
        Assert.Equal(RecursiveFileEnumerator.EntryKind.File, walked[beside]);
    }

    [Fact]
    public void LabCliScanPathExitsByVerdict()
    {
        var sample = Path.Combine(DataDir, "sample.txt");
        var clean = Path.Combine(DataDir, "clean.txt");
        File.WriteAllText(sample, TestSample);
        File.WriteAllText(clean, "nothing here\n");
        int Run(params string[] args)
        {
            var output = Console.Out;
            var call = new object?[] { args, 0 };
            try
            {
                Console.SetOut(TextWriter.Null);
                var m = typeof(OfflineScanEngine).Assembly.GetType("CyleTix.ModernUI.Engine.LabCli", true)!
                    .GetMethod("TryRun", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
                Assert.True((bool)m.Invoke(null, call)!);
            }
            finally { Console.SetOut(output); }
            return (int)call[1]!;
        }

        Assert.Equal(1, Run("--scan-path", sample));
        Assert.Equal(0, Run("--scan-path", clean));
        Assert.Equal(2, Run("--scan-path", Path.Combine(DataDir, "missing.txt")));
        var report = Path.Combine(DataDir, "report.json");
        Assert.Equal(1, Run("--scan-path", DataDir, "--scan-report", report));
        Assert.Contains("\"status\": \"DETECTED\"", File.ReadAllText(report));
    }

    [Fact]
    public void ShieldScansAFileCreatedEmptyAndFilledAMomentLater()
    {
        // The shield watches the temp folder too: the program's own data (activity log) goes elsewhere, as it does
        // for a user, so that the shield is idle when the file appears.
        var data = Path.Combine(AppContext.BaseDirectory, "shield-data-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", data);
        var watched = Path.Combine(DataDir, "downloads");
        Directory.CreateDirectory(watched);
        Environment.SetEnvironmentVariable("CYLETIX_RT_WATCH_DIR", watched);
        var engine = (IScanEngine)Internal.Call("CyleTix.ModernUI.Program", "CreateEngine", false)!;
        var hits = new System.Collections.Concurrent.ConcurrentQueue<ThreatHit>();
        var shield = new GuiRealtimeShield(engine, hits.Enqueue);
        try
        {
            shield.Start();
            Assert.Contains(watched, shield.WatchedRoots);
            Thread.Sleep(2000);
            // As a copy or a download writes: the file appears empty, its content follows a moment later.
            var file = Path.Combine(watched, "setup.com");
            File.WriteAllBytes(file, []);
            Thread.Sleep(400);
            File.WriteAllBytes(file, CyleTix.Canary.TestPattern.Bytes());
            for (int i = 0; i < 100 && !hits.Any(h => h.Path == file); i++) Thread.Sleep(100);
            Assert.Contains(hits, h => h.Path == file && h.Action == ThreatAction.Quarantined);
            Assert.False(File.Exists(file));
        }
        finally
        {
            shield.Dispose();
            Environment.SetEnvironmentVariable("CYLETIX_RT_WATCH_DIR", null);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }
}
