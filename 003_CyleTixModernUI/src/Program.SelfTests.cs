using System;
using System.IO;
using System.Linq;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI;

internal static partial class Program
{
    private static void Report(string name, int pass, int fail)
    {
        Console.WriteLine($"{name}: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // A nonzero exit code lets scripts detect a failed self-test.
        Environment.ExitCode = fail != 0 ? 1 : 0;
    }

    // ---- --selftest-licence-ui : footer and account states from the resolved licence ----
    private static void SelfTestLicenceUi()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }

        LicenseStatusResolver.Effective Eff(LicenseState state, LicenseVerification verification, bool activated = false, int used = 0, int total = 0) =>
            new(state, "Enterprise", 10, DateTime.Now.AddDays(10), used, total, "", activated, verification, DateTime.UtcNow);

        var trial = Eff(LicenseState.Trial, LicenseVerification.NotActivated);
        Check("engine trial shows unlicensed", LicenseUiStateMapper.From(trial) == LicenseUiState.Unlicensed);
        Check("engine trial offers sign-in and buy, never activate", LicenseAccountUiStateMapper.From(trial, false, false) is { State: LicenseAccountUiState.SignedOut, ShowBuy: true, ShowActivate: false });
        Check("expired shows expired", LicenseUiStateMapper.From(Eff(LicenseState.Expired, LicenseVerification.NotActivated)) == LicenseUiState.Expired);
        Check("rejected cache shows error", LicenseUiStateMapper.From(Eff(LicenseState.Expired, LicenseVerification.CacheInvalid)) == LicenseUiState.Error);
        Check("over-seat beats every other state", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true, 3, 2)) == LicenseUiState.SeatLimit);
        Check("server-verified licence shows online", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true)) == LicenseUiState.LicensedOnline);
        Check("offline grace shows offline", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.OfflineGrace, true)) == LicenseUiState.LicensedOffline);
        Check("OFFLINE activation mode shows offline", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true), "offline") == LicenseUiState.LicensedOffline);
        Check("stale check asks for a recheck", LicenseUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.RecheckRequired, true)) == LicenseUiState.RecheckRequired);
        Check("discovered subscription is pending, not activated", LicenseAccountUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.EntitledPendingProtect), true, true) is { State: LicenseAccountUiState.SignedInActivationPending, ShowActivate: true });
        Check("pending without activation hides Activate", !LicenseAccountUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.EntitledPendingProtect), true, true, activationAvailable: false).ShowActivate);
        Check("failed activation is reported", LicenseAccountUiStateMapper.From(trial, true, false, activationFailed: true).State == LicenseAccountUiState.ActivationFailed);

        Report("SELFTEST-LICENCE-UI", pass, fail);
    }

    // ---- --selftest-startup-persist : Run-entry classification ----
    private static void SelfTestStartupPersist()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }

        var entries = StartupPersistenceMonitor.Classify(new[]
        {
            new StartupApp("CyleTix", "CyleTix Private Limited", ImpactLevel.Low, true, @"""C:\Users\Public\RalleRio.exe"" --tray"),
            new StartupApp("OneDrive", "Microsoft Corporation", ImpactLevel.Medium, true, @"C:\Program Files\Microsoft OneDrive\OneDrive.exe"),
            new StartupApp("Updater", "Unknown", ImpactLevel.High, true, @"C:\Users\Public\upd.exe"),
            new StartupApp("Notes", "Example", ImpactLevel.Low, false, @"C:\Program Files\Notes\notes.exe"),
        });
        Check("every entry is classified once", entries.Count == 4);
        Check("product entry is KnownCyleTix even from a shared path", entries[0].Classification == StartupPersistenceMonitor.Class.KnownCyleTix);
        Check("inbox component is KnownMicrosoft", entries[1].Classification == StartupPersistenceMonitor.Class.KnownMicrosoft);
        Check("shared-path launcher is flagged for review", entries[2].Classification == StartupPersistenceMonitor.Class.SuspiciousPath);
        Check("ordinary entry stays Unknown and keeps its state", entries[3].Classification == StartupPersistenceMonitor.Class.Unknown && !entries[3].Enabled);
        Check("counts by class", StartupPersistenceMonitor.CountByClass(entries, StartupPersistenceMonitor.Class.SuspiciousPath) == 1);

        Report("SELFTEST-STARTUP-PERSIST", pass, fail);
    }

    // ---- --selftest-drive-scan : drive arrival and the drive scan scope ----
    private static void SelfTestDriveScan()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }

        var tracker = new DriveArrivalTracker();
        var first = tracker.Update(new[] { new DriveSnapshot(@"C:\", DriveType.Fixed), new DriveSnapshot(@"D:\", DriveType.Fixed) }, @"C:\");
        Check("drives mounted at start are not arrivals", first.Arrived.Count == 0);
        var usb = tracker.Update(new[] { new DriveSnapshot(@"C:\", DriveType.Fixed), new DriveSnapshot(@"D:\", DriveType.Fixed), new DriveSnapshot(@"E:\", DriveType.Removable), new DriveSnapshot(@"Z:\", DriveType.Network) }, @"C:\");
        Check("a new removable drive arrives, a network drive does not", usb.Arrived.SequenceEqual(new[] { @"E:\" }));
        var gone = tracker.Update(new[] { new DriveSnapshot(@"C:\", DriveType.Fixed), new DriveSnapshot(@"D:\", DriveType.Fixed) }, @"C:\");
        Check("an unplugged drive departs", gone.Departed.SequenceEqual(new[] { @"E:\" }));

        string root = Path.Combine(Path.GetTempPath(), "pav-drivescan-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        for (int i = 0; i < 5; i++) File.WriteAllText(Path.Combine(root, $"f{i}.txt"), "x");
        File.WriteAllText(Path.Combine(root, "sub", "deep.txt"), "x");
        var files = DriveScanScope.EnumerateTopLevelFiles(new[] { root, root, Path.Combine(root, "missing") });
        Check("top-level files only, overlapping roots once, missing root skipped", files.Count == 5 && files.All(f => Path.GetDirectoryName(f) == root));
        Check("per-drive cap is honoured", DriveScanScope.EnumerateTopLevelFiles(new[] { root }, perDriveCap: 3).Count == 3);
        Check("scope label names the drives", DriveScanScope.ScopeLabel(new[] { @"E:\", @"F:\" }) == @"E:\, F:\ (2 drives)" && DriveScanScope.ScopeLabel(Array.Empty<string>()) == "(none)");
        try { Directory.Delete(root, recursive: true); } catch { }

        Report("SELFTEST-DRIVE-SCAN", pass, fail);
    }

    // ---- --selftest-recursive-scan : folder walk limits ----
    private static void SelfTestRecursiveScan()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }

        string root = Path.Combine(Path.GetTempPath(), "pav-recursive-" + Guid.NewGuid().ToString("N")[..8]);
        var deep = Path.Combine(root, "a", "b", "c");
        Directory.CreateDirectory(deep);
        File.WriteAllText(Path.Combine(root, "top.txt"), "x");
        File.WriteAllText(Path.Combine(root, "a", "mid.txt"), "x");
        File.WriteAllText(Path.Combine(deep, "deep.txt"), "x");

        var all = RecursiveFileEnumerator.Enumerate(new[] { root }).Where(e => e.Kind == RecursiveFileEnumerator.EntryKind.File).ToList();
        Check("recursive walk finds every file", all.Count == 3);
        var flat = RecursiveFileEnumerator.Enumerate(new[] { root }, new RecursiveFileEnumerator.Options { Recursive = false }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
        Check("non-recursive walk stays at the top", flat == 1);
        var capped = RecursiveFileEnumerator.Enumerate(new[] { root }, new RecursiveFileEnumerator.Options { MaxFiles = 2 }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
        Check("file cap is honoured", capped == 2);
        var twice = RecursiveFileEnumerator.Enumerate(new[] { root, root + Path.DirectorySeparatorChar }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
        Check("the same root given twice is walked once", twice == 3);
        Check("missing root yields nothing and does not throw", !RecursiveFileEnumerator.Enumerate(new[] { Path.Combine(root, "missing") }).Any(e => e.Kind == RecursiveFileEnumerator.EntryKind.File));
        try { Directory.Delete(root, recursive: true); } catch { }

        Report("SELFTEST-RECURSIVE-SCAN", pass, fail);
    }
}
