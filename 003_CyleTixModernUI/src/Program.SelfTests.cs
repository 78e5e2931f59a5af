using System.IO;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI;

// Self-tests named by Program.cs (--selftest-licence-ui, --selftest-startup-persist,
// --selftest-drive-scan, --selftest-recursive-scan), in the PASS/FAIL style of the others.
static partial class Program
{
    private static void SelfTestSummary(string name, int pass, int fail)
    {
        Console.WriteLine($"{name}: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        Environment.ExitCode = fail == 0 ? 0 : 1;
    }

    // ---- --selftest-licence-ui : the footer/account state each licence projection maps to ----
    private static void SelfTestLicenceUi()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }
        var now = DateTime.UtcNow;
        LicenseStatusResolver.Effective Eff(LicenseState s, LicenseVerification v, bool activated, int used = 1, int total = 1) =>
            new(s, "Total Security", 30, now.AddDays(30), used, total, "ABCDE-•••••-VWXYZ", activated, v, now);
        Check("server verified → licensed online", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true)) == LicenseUiState.LicensedOnline);
        Check("offline grace → licensed offline", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.OfflineGrace, true)) == LicenseUiState.LicensedOffline);
        Check("OFFLINE activation mode → licensed offline", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true), "offline") == LicenseUiState.LicensedOffline);
        Check("over-seat verified → seat limit, never licensed", LicenseUiStateMapper.From(Eff(LicenseState.Licensed, LicenseVerification.ServerVerified, true, 2, 1)) == LicenseUiState.SeatLimit);
        Check("recheck required → recheck", LicenseUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.RecheckRequired, true)) == LicenseUiState.RecheckRequired);
        Check("expired → expired", LicenseUiStateMapper.From(Eff(LicenseState.Expired, LicenseVerification.NotActivated, false)) == LicenseUiState.Expired);
        Check("local trial → unlicensed", LicenseUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.NotActivated, false)) == LicenseUiState.Unlicensed);
        Check("corrupt cache → error", LicenseUiStateMapper.From(Eff(LicenseState.Trial, LicenseVerification.CacheInvalid, false)) == LicenseUiState.Error);
        SelfTestSummary("SELFTEST-LICENCE-UI", pass, fail);
    }

    // ---- --selftest-startup-persist : startup entry classification ----
    private static void SelfTestStartupPersist()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }
        var temp = StartupPersistenceMonitor.ClassifyOne("Updater", "HKCU Run", true, @"C:\Users\bob\AppData\Local\Temp\upd.exe");
        Check("temp-folder command → suspicious path", temp.Classification == StartupPersistenceMonitor.Class.SuspiciousPath);
        var agent = StartupPersistenceMonitor.ClassifyOne("Ollama", "HKCU Run", true, @"C:\Program Files\Ollama\ollama app.exe");
        Check("AI agent → AI-agent related", agent.Classification == StartupPersistenceMonitor.Class.AiAgentRelated);
        var list = StartupPersistenceMonitor.Classify(new[] { new StartupApp("Updater", "HKCU Run", ImpactLevel.Unknown, true, @"C:\Users\Public\x.exe") });
        Check("classify keeps one entry per app", list.Count == 1 && StartupPersistenceMonitor.CountByClass(list, StartupPersistenceMonitor.Class.SuspiciousPath) == 1);
        Check("every class has a label key", Enum.GetValues(typeof(StartupPersistenceMonitor.Class)).Cast<StartupPersistenceMonitor.Class>().All(c => StartupPersistenceMonitor.LocalizationKey(c).Length > 0));
        try { Console.WriteLine($"live startup entries: {StartupPersistenceMonitor.Snapshot().Count}"); }
        catch (Exception ex) { Console.WriteLine("live startup entries unavailable: " + ex.GetType().Name); }
        SelfTestSummary("SELFTEST-STARTUP-PERSIST", pass, fail);
    }

    // ---- --selftest-drive-scan : drive pick-list and top-level discovery caps ----
    private static void SelfTestDriveScan()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }
        var root = Path.Combine(Path.GetTempPath(), "cyletix-drive-scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            for (int i = 0; i < 5; i++) File.WriteAllText(Path.Combine(root, $"f{i}.txt"), "x");
            Check("per-drive cap honoured", DriveScanScope.EnumerateTopLevelFiles(new[] { root }, perDriveCap: 3).Count == 3);
            Check("overlapping roots dedupe", DriveScanScope.EnumerateTopLevelFiles(new[] { root, root }).Count == 5);
            Check("missing root skipped", DriveScanScope.EnumerateTopLevelFiles(new[] { Path.Combine(root, "none") }).Count == 0);
            Check("scope label counts drives", DriveScanScope.ScopeLabel(new[] { "E:\\", "F:\\" }) == "E:\\, F:\\ (2 drives)");
            var drives = DriveScanScope.ListSelectableDrives();
            Console.WriteLine($"selectable drives: {drives.Count}");
            Check("pick-list holds fixed/removable drives only", drives.All(d => d.Type is DriveType.Fixed or DriveType.Removable));
        }
        finally { try { Directory.Delete(root, true); } catch { } }
        SelfTestSummary("SELFTEST-DRIVE-SCAN", pass, fail);
    }

    // ---- --selftest-recursive-scan : recursive enumeration, depth and file caps ----
    private static void SelfTestRecursiveScan()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }
        var root = Path.Combine(Path.GetTempPath(), "cyletix-recursive-" + Guid.NewGuid().ToString("N"));
        var deep = Path.Combine(root, "a", "b", "c");
        Directory.CreateDirectory(deep);
        try
        {
            File.WriteAllText(Path.Combine(root, "top.txt"), "x");
            File.WriteAllText(Path.Combine(deep, "deep.txt"), "x");
            var all = RecursiveFileEnumerator.Enumerate(new[] { root }).Where(e => e.Kind == RecursiveFileEnumerator.EntryKind.File).ToList();
            Check("recursive finds nested files", all.Count == 2);
            var flat = RecursiveFileEnumerator.Enumerate(new[] { root }, new RecursiveFileEnumerator.Options { Recursive = false }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
            Check("non-recursive stays at the top", flat == 1);
            var capped = RecursiveFileEnumerator.Enumerate(new[] { root }, new RecursiveFileEnumerator.Options { MaxFiles = 1 }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
            Check("file cap honoured", capped == 1);
            var shallow = RecursiveFileEnumerator.Enumerate(new[] { root }, new RecursiveFileEnumerator.Options { MaxDepth = 1 }).Count(e => e.Kind == RecursiveFileEnumerator.EntryKind.File);
            Check("depth cap leaves deep files out", shallow == 1);
        }
        finally { try { Directory.Delete(root, true); } catch { } }
        SelfTestSummary("SELFTEST-RECURSIVE-SCAN", pass, fail);
    }
}
