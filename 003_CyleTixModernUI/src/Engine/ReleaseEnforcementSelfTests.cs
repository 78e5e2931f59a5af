namespace CyleTix.ModernUI.Engine;

/// <summary>
/// --self-test: the release checks, i.e. the six suites that report through a check callback
/// (containers, engineering readiness, family tools, ownership, responsive layout, GUI polish),
/// each in a scratch folder under the temp directory. A suite that throws counts as one failed
/// check. Returns the exit code: 0 when every check passed, 1 otherwise.
/// </summary>
internal static class ReleaseEnforcementSelfTests
{
    internal static int Run()
    {
        int pass = 0, fail = 0;
        void Check(string what, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (ok) pass++; else fail++; }
        string scratch = Path.Combine(Path.GetTempPath(), "cyletix-release-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(scratch);
        var suites = new (string Name, Action Body)[]
        {
            ("Containers", () => ContainerSelfTests.Run(Check, Directory.CreateDirectory(Path.Combine(scratch, "containers")).FullName)),
            ("Engineering", () => EngineeringReadinessSelfTests.Run(Check, Directory.CreateDirectory(Path.Combine(scratch, "engineering")).FullName)),
            ("Family tools", () => FamilyToolsSelfTests.Run(Check)),
            ("Ownership", () => OwnershipSelfTests.Run(Check)),
            ("Responsive layout", () => ResponsiveLayoutSelfTests.Run(Check)),
            ("GUI polish", () => GuiPolishSelfTests.Run(Check)),
        };
        try
        {
            foreach (var (name, body) in suites)
            {
                try { body(); }
                catch (Exception ex) { Check($"{name} suite completes ({ex.GetType().Name}: {ex.Message})", false); }
            }
        }
        finally
        {
            try { Directory.Delete(scratch, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Console.WriteLine($"SELF-TEST: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        return fail == 0 ? 0 : 1;
    }
}
