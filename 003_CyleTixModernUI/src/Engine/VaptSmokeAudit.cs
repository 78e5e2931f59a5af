/*
 * Runs a one-shot audit of the installed program and its host, then writes the results as report
 * files into the given directory. The three scanner modules go through a local helper that turns
 * any exception into a short error entry, so one failing scanner does not stop the others. Local
 * host and patch checks are merged into one extra assessment, and the remote version check is
 * reduced to a summary object. The exit code is 0 only when no scanner failed and the version
 * service was reachable.
 */
using System.Text.Json;
using CyleTix.Vapt;

namespace CyleTix.ModernUI.Engine;

internal static class VaptSmokeAudit
{
    internal static async Task<int> Run(string directory, IScanEngine engine)
    {
        Directory.CreateDirectory(directory);
        var errors = new List<string>();
        var assessments = new List<Assessment>();
        // A failed module adds no assessment and records only its exception type name, not the
        // message.
        async Task collect(string name, Func<Task<Assessment>> action)
        {
            try { assessments.Add(await action()); }
            catch (Exception ex)
            {
                errors.Add($"{name}: {ex.GetType().Name}");
            }
        }
        await collect("Website", () => WebsiteScanner.Scan("https://vendor-site.example",
            new WebsiteOptions(true, OwnershipMode.ProvenPlatformAssessment), CancellationToken.None));
        // Task.Run wraps the synchronous folder and installer scans so they fit the helper's
        // Task-returning shape.
        await collect("Source sample", () => Task.Run(() => SourceScanner.Folder(
            Path.Combine(AppContext.BaseDirectory, "audit-sample"))));
        await collect("Installer self audit", () => Task.Run(() => InstallerScanner.Scan(
            Path.Combine(AppContext.BaseDirectory, "RalleRio.exe"),
            path => VaptMasterAudit.Detect(engine, path))));
        // These two calls are not wrapped by the helper, so an exception here ends Run before any
        // file is written.
        var local = LocalSecurityAudit.Run();
        var patches = LocalSecurityAudit.Patches();
        // Every host and patch finding is relabelled with the category "host" and the same fixed
        // classification codes, whatever check produced it.
        assessments.Add(new Assessment("Host & LAN", "Local Windows host", local.At,
            local.Findings.Concat(patches.Findings).Select(finding => new Finding("host",
                finding.Check, finding.Passed, finding.Evidence, finding.Remedy,
                "CWE-693", "A05:2021")).ToArray(),
            ["Read-only configuration inventory. Restart-dependent runtime properties and external reachability are not proved."]));
        var remote = new AppVersionClient();
        var remoteState = await remote.CheckAsync();
        // CustomerSafe is true only when the service answered, the version is not stale or older,
        // and no update is offered.
        var remoteDecision = new
        {
            remote.CurrentVersion,
            remote.CurrentUpdateVersion,
            remoteState,
            Stale = remote.IsStaleOrOlderThanCurrent(remoteState),
            UpdateOffer = remote.ShouldOfferUpdate(remoteState),
            CustomerSafe = remoteState.Reachable
                && !remote.IsStaleOrOlderThanCurrent(remoteState)
                && !remote.ShouldOfferUpdate(remoteState)
        };
        File.WriteAllText(Path.Combine(directory, "assessments.json"), Reports.Json(assessments));
        File.WriteAllText(Path.Combine(directory, "assessments.html"), Reports.Html(assessments));
        File.WriteAllText(Path.Combine(directory, "smoke.json"), JsonSerializer.Serialize(new
        {
            Generated = DateTimeOffset.UtcNow,
            Remote = remoteDecision,
            Local = local,
            Patches = patches,
            Problems = errors
        }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Audit modules={assessments.Count} collectionErrors={errors.Count}");
        // Returns 1 when any module failed or the service was unreachable, even though all three
        // files were still written.
        return errors.Count == 0 && remoteState.Reachable ? 0 : 1;
    }
}
