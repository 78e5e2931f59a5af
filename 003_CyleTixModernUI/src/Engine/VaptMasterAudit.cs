using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CyleTix.Vapt;

namespace CyleTix.ModernUI.Engine;

internal static class VaptMasterAudit
{
    internal static Finding[] Detect(IScanEngine engine, string path)
    {
        // Never invent a verdict: an unavailable engine or demo surrogate is a reviewable gap, not a pass.
        if (!engine.IsEngineAvailable || engine is DemoScanEngine)
            return [new Finding("detection", "CyleTix detection scan", null, "Real engine unavailable", "Load trusted definitions and retry.", "CWE-693", "A05:2021")];
        var result = engine.ScanItem(path);
        // A scan error yields null instead of a pass or fail; otherwise Passed is true only when
        // nothing was detected.
        return [new Finding("detection", "CyleTix detection scan", result.Error.Length == 0 ? !result.Detected : null, "Verdict: " + result.Verdict + "; backend: " + engine.EngineBackendName + "; this verdict does not establish every provider ran.", "Review detections and provider coverage; a clean verdict does not prove safety.", "CWE-693", "A05:2021")];
    }

    internal static async Task<int> Run(IScanEngine engine, string root, string output)
    {
        Directory.CreateDirectory(output);
        var results = new List<Assessment>();
        var errors = new List<string>();
        async Task RunTarget(string name, Func<Task<Assessment>> action)
        {
            try
            {
                // One defective target must not erase a multi-hour audit; we record and continue.
                var result = await action();
                results.Add(result);
                // Each target also gets its own JSON file as soon as it finishes, so partial
                // output survives a later crash.
                File.WriteAllText(Path.Combine(output, name + ".json"), Reports.Json([result]));
            }
            catch (Exception ex) { errors.Add(name + ": " + ex.GetType().Name); }
        }

        await RunTarget("website", () => WebsiteScanner.Scan("https://product-website.example", new WebsiteOptions(Consent: true)));
        // Staged installers and the installed GUI are scanned as payloads.
        var installers = new[]{
            ("home-installer", @"D:\CyleTix-Build\releases\current\CyleTix-Setup-1.0.3-x64.exe"),
            ("enterprise-installer", @"D:\CyleTix-Build\releases\current\CyleTix-Enterprise-Setup-1.0.3-x64.exe"),
            ("installed-gui", @"C:\Program Files\CyleTix\RalleRio.exe")
        };
        foreach (var pair in installers)
            await RunTarget(pair.Item1, () => Task.Run(() => InstallerScanner.Scan(pair.Item2, p => Detect(engine, p))));

        foreach (var enterprise in new[] { false, true })
        {
            // Source presets run outside the local RunTarget wrapper, so an exception here aborts the
            // audit before any combined report is written.
            var source = SourcePresets.Repository(root, enterprise);
            results.Add(source);
            File.WriteAllText(Path.Combine(output, (enterprise ? "enterprise-source" : "home-source") + ".json"), Reports.Json([source]));
        }

        // Every assessment is persisted even when a target fails; the error report lists the failed targets.
        File.WriteAllText(Path.Combine(output, "assessments.json"), Reports.Json(results));
        File.WriteAllText(Path.Combine(output, "assessments.html"), Reports.Html(results));
        File.WriteAllBytes(Path.Combine(output, "assessments.pdf"), Reports.Pdf(results));
        File.WriteAllText(Path.Combine(output, "errors.json"), JsonSerializer.Serialize(errors));
        foreach (var result in results) Console.WriteLine($"{result.Target}: {result.Score}/{result.Grade}, checks={result.Findings.Length}, review={result.Findings.Count(f => f.Passed == false)}, unknown={result.Findings.Count(f => f.Passed is null)}");
        // Exit code 1 means at least one target failed; review findings alone still return 0.
        return errors.Count == 0 ? 0 : 1;
    }
}
