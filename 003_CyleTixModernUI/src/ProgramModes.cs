using System.IO;
using System.Text.Json;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI;

/// <summary>
/// Windows Security Center: the antivirus products registered in root\SecurityCenter2 (WMI), read
/// only. Off Windows, or when the query fails, QuerySucceeded is false and the list is empty.
/// </summary>
internal static class WscIntegration
{
    internal sealed record Status(bool QuerySucceeded, bool CyleTixRegisteredInWsc, IReadOnlyList<WscInstalledAvEntry> RegisteredProducts, string? Error);

    public static Status Probe()
    {
        if (!OperatingSystem.IsWindows()) return new(false, false, Array.Empty<WscInstalledAvEntry>(), "Windows Security Center exists only on Windows.");
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
            var products = new List<WscInstalledAvEntry>();
            foreach (System.Management.ManagementObject o in searcher.Get())
                using (o)
                    products.Add(new WscInstalledAvEntry(
                        o["displayName"]?.ToString() ?? "", o["instanceGuid"]?.ToString() ?? "",
                        o["pathToSignedProductExe"]?.ToString() ?? "", o["pathToSignedReportingExe"]?.ToString() ?? "",
                        Convert.ToUInt32(o["productState"] ?? 0u), o["timestamp"]?.ToString() ?? ""));
            return new(true, products.Any(p => p.DisplayName.Contains("CyleTix", StringComparison.OrdinalIgnoreCase)), products, null);
        }
        catch (Exception ex)
        {
            return new(false, false, Array.Empty<WscInstalledAvEntry>(), ex.GetType().Name);
        }
    }
}

/// <summary>--selftest-wsc: product-state decoding and a live probe that must answer without throwing.</summary>
internal static class WscSelfTests
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static int Run()
    {
        int fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (!ok) fail++; }
        Check("0x41000 → enabled, up to date", WscInstalledAvEntry.DecodeProductState(0x41000) is (true, true, _));
        Check("0x60010 → disabled, out of date", WscInstalledAvEntry.DecodeProductState(0x60010) is (false, false, _));
        Check("0x61110 → enabled, out of date", WscInstalledAvEntry.DecodeProductState(0x61110) is (true, false, _));
        var status = WscIntegration.Probe();
        Console.WriteLine(JsonSerializer.Serialize(status, JsonOptions));
        Check("probe answers (products listed only when the query succeeded)", status.QuerySucceeded || status.RegisteredProducts.Count == 0);
        Console.WriteLine($"SELFTEST-WSC: fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        return fail == 0 ? 0 : 1;
    }
}

/// <summary>--self-test: the release suites (readiness, family tools, GUI polish, responsive layout, ownership, containment) in one run.</summary>
internal static class ReleaseEnforcementSelfTests
{
    public static int Run()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }
        var scratch = Path.Combine(Path.GetTempPath(), "cyletix-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            void Suite(string name, Action run)
            {
                // A suite that throws counts as one failure and the remaining suites still run.
                try { run(); }
                catch (Exception ex) { Check($"{name} suite completed ({ex.GetType().Name})", false); }
            }
            Suite("engineering readiness", () => EngineeringReadinessSelfTests.Run(Check, Directory.CreateDirectory(Path.Combine(scratch, "readiness")).FullName));
            Suite("family tools", () => FamilyToolsSelfTests.Run(Check));
            Suite("GUI polish", () => GuiPolishSelfTests.Run(Check));
            Suite("responsive layout", () => ResponsiveLayoutSelfTests.Run(Check));
            Suite("ownership", () => OwnershipSelfTests.Run(Check));
            Suite("containment", () => ContainerSelfTests.Run(Check, Directory.CreateDirectory(Path.Combine(scratch, "container")).FullName));
        }
        finally { try { Directory.Delete(scratch, true); } catch { } }
        Console.WriteLine($"RELEASE-SELF-TEST: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        return fail == 0 ? 0 : 1;
    }
}

/// <summary>
/// The enterprise inspection command line. Nothing in this build names its arguments, so it
/// recognises none and start-up always continues to the next mode.
/// </summary>
internal static class EnterpriseInspectionCli
{
    public static bool TryRun(string[] args, out int exit)
    {
        exit = 0;
        return false;
    }
}
