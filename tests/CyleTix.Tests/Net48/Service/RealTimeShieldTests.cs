extern alias service;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class RealTimeShieldTests : IDisposable
{
    // Under the test output folder, not under TEMP/TMP: those are on the shield's built-in allowlist.
    private readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rtshield-" + Guid.NewGuid().ToString("N"));

    public RealTimeShieldTests() { Directory.CreateDirectory(root); }

    public void Dispose() { try { Directory.Delete(root, true); } catch { } }

    // The service's scan chain for the shield: hash rules, then the engine's verdict text, mapped to a
    // shield verdict the way BrinoZo.startRealTimeShield maps it.
    private static RealTimeShieldVerdict ServiceScan(string path, string engineDir, Func<string> engine)
    {
        string verdict = CyleTixHashRules.MatchFile(path, engineDir, null)
            ?? EngineVerdictPolicy.ScanWithRetry(engine, _ => { });
        if (verdict == "CLEAN") return RealTimeShieldVerdict.Clean;
        if (string.IsNullOrEmpty(verdict) || verdict.StartsWith("ERROR")) return RealTimeShieldVerdict.Error;
        return RealTimeShieldVerdict.Detected;
    }

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void FileDroppedInWatchedFolderIsQueuedScannedAndCounted()
    {
        string engineDir = Path.Combine(root, "engine");
        Directory.CreateDirectory(engineDir);
        byte[] bad = Encoding.ASCII.GetBytes("known bad sample " + Guid.NewGuid());
        File.WriteAllText(Path.Combine(engineDir, CyleTixHashRules.FileName),
            CyleTixHashRules.Header + "\n" + Sha256(bad) + "\tCyleTix.Hash.Sample-1\n");
        string watched = Path.Combine(root, "watched");
        Directory.CreateDirectory(watched);

        var scanned = new ConcurrentQueue<string>();
        var done = new CountdownEvent(2);
        var shield = new RealTimeShieldController(path =>
        {
            scanned.Enqueue(path);
            var v = ServiceScan(path, engineDir, () => "CLEAN");
            done.Signal();
            return v;
        }, null);
        shield.Start(new RealTimeShieldPolicy { ExtensionInclude = "exe|tx*" }, watched);
        try
        {
            Assert.Equal(RealTimeShieldState.Observing, shield.State);
            File.WriteAllText(Path.Combine(watched, "notes.txt"), "harmless");
            Thread.Sleep(300);
            // Written beside the folder and moved in, so the scan never sees a half-written file.
            string staged = Path.Combine(root, "dropper.exe");
            File.WriteAllBytes(staged, bad);
            File.Move(staged, Path.Combine(watched, "dropper.exe"));
            File.WriteAllText(Path.Combine(watched, "image.png"), "not in the extension list");
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "the shield did not scan the dropped files");
            Thread.Sleep(300);
        }
        finally { shield.Stop(); }

        Assert.Equal(RealTimeShieldState.Off, shield.State);
        Assert.DoesNotContain(scanned, p => p.EndsWith("image.png"));
        Assert.Equal(1, shield.DetectionCount);
        Assert.True(shield.EventsScanned >= 2);
    }

    [Fact]
    public void ProcessEventAppliesPolicyAndLabelsFailures()
    {
        var policy = new RealTimeShieldPolicy { MaxBytes = 10, TimeoutSec = 1, ExclusionPaths = new[] { Path.Combine(root, "skip") } };
        string file = Path.Combine(root, "a.exe");
        File.WriteAllText(file, "x");

        var throwing = new RealTimeShieldController(_ => throw new IOException("engine gone"), null);
        throwing.Start(policy, root);
        var slow = new RealTimeShieldController(_ => { Thread.Sleep(1100); return RealTimeShieldVerdict.Clean; }, null);
        slow.Start(policy, root);
        var none = new RealTimeShieldController(null, null);
        none.Start(policy, root);
        try
        {
            Assert.Equal(RealTimeShieldVerdict.Error, throwing.ProcessEvent(new RealTimeShieldEvent { Path = file, Bytes = 1 }));
            Assert.Equal(RealTimeShieldVerdict.Timeout, slow.ProcessEvent(new RealTimeShieldEvent { Path = file, Bytes = 1 }));
            Assert.Equal(RealTimeShieldVerdict.Error, none.ProcessEvent(new RealTimeShieldEvent { Path = file, Bytes = 1 }));
            // Oversize and excluded files are skipped before any scan.
            Assert.Equal(RealTimeShieldVerdict.Skipped, throwing.ProcessEvent(new RealTimeShieldEvent { Path = file, Bytes = 11 }));
            Assert.Equal(RealTimeShieldVerdict.Skipped, throwing.ProcessEvent(new RealTimeShieldEvent { Path = Path.Combine(root, "skip"), Bytes = 1 }));
            Assert.Equal(RealTimeShieldVerdict.Skipped, throwing.LastEvent.Verdict);
        }
        finally { throwing.Stop(); slow.Stop(); none.Stop(); }
    }

    [Fact]
    public void KernelShieldRescansAFileRewrittenAfterItsCleanVerdict()
    {
        PavR5VerdictPolicy.ClearCache();
        string file = Path.Combine(root, "r5.exe");
        File.WriteAllText(file, "a");
        Assert.Equal(PavR5VerdictPolicy.Allow, PavR5VerdictPolicy.DecideWithCache(file, _ => RealTimeShieldVerdict.Clean, true, out _, out _));
        File.WriteAllText(file, "changed");
        Assert.Equal(PavR5VerdictPolicy.Block, PavR5VerdictPolicy.DecideWithCache(file, _ => RealTimeShieldVerdict.Detected, true, out _, out bool hit));
        Assert.False(hit);
    }

    [Fact]
    public void ShieldRefusesWholeDriveOrMissingRoot()
    {
        var shield = new RealTimeShieldController(_ => RealTimeShieldVerdict.Clean, null);
        Assert.Throws<ArgumentException>(() => shield.Start(new RealTimeShieldPolicy(), ""));
        Assert.Throws<ArgumentException>(() => shield.Start(new RealTimeShieldPolicy(), Path.Combine(root, "absent")));
        Assert.Equal(RealTimeShieldState.Off, shield.State);
    }

    [Fact]
    public void EngineVerdictsMapToDetectionOrError()
    {
        Assert.Equal("Trojan.X", EngineVerdictPolicy.Map("INFECTED", "Trojan.X", null));
        Assert.Equal("DETECTED", EngineVerdictPolicy.Map("DETECTED", " ", null));
        Assert.True(EngineVerdictPolicy.IsDetection(EngineVerdictPolicy.Map("DETECTED", "", null)));
        Assert.Equal("ERROR: TIMEOUT - pipe closed", EngineVerdictPolicy.Map("TIMEOUT", null, "pipe closed"));
        Assert.True(EngineVerdictPolicy.IsError(EngineVerdictPolicy.Map(null, null, null)));
        Assert.True(EngineVerdictPolicy.IsError("Unavailable"));
        Assert.False(EngineVerdictPolicy.IsDetection("clean"));

        int calls = 0;
        Assert.Equal("ERROR: busy", EngineVerdictPolicy.ScanWithRetry(() => { calls++; return "ERROR: busy"; }, _ => { }));
        Assert.Equal(3, calls);
        calls = 0;
        Assert.Equal("CLEAN", EngineVerdictPolicy.ScanWithRetry(() => ++calls == 2 ? "CLEAN" : "ERROR: busy", _ => { }));
    }
}
