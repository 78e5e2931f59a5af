/*
 * Runs a false-positive audit of the signature database against the system folder. It hashes and
 * scans a fixed sample of executables and writes a JSON report with per-file results and the
 * hashes of the .pav database files. It returns a process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.Detection;
using CyleTixEngineHost;

namespace CyleTix.ModernUI.Engine;

internal static class CleanBaselineAudit
{
    internal static int Run(string databaseDirectory, string output)
    {
        var watch = Stopwatch.StartNew();
        // The cache directory is set next to the output file before the database is loaded.
        Environment.SetEnvironmentVariable("CYLETIX_PAV_CACHE", Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, "baseline-cache"));
        using var database = PavDatabaseLoader.Load(databaseDirectory);
        var files = new System.Collections.Generic.List<object>();
        var scanned = 0;
        var errors = 0;
        var false_positives = 0;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Takes only top-level .exe and .dll files, sorted case-insensitively and capped at 256,
        // so repeated runs pick the same sample.
        foreach (var path in Directory.EnumerateFiles(root).Where(p => Path.GetExtension(p).ToLowerInvariant() is ".exe" or ".dll").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(256))
        {
            try
            {
                using var stream = File.OpenRead(path);
                // Hashing reads the open stream, while Scan receives the path. The stream stays
                // open so its Length can go into the record.
                var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                var malware = database.Scan(path);
                scanned++;
                // The sampled system files are treated as clean, so any detection counts as a
                // false positive.
                if (malware is not null) false_positives++;
                files.Add(new { name = Path.GetFileName(path), sha256 = digest, bytes = stream.Length, detection = malware });
            }
            catch (Exception exception) { errors++; files.Add(new { name = Path.GetFileName(path), error = exception.GetType().Name }); }
        }
        watch.Stop();
        var report = new { generatedAt = DateTimeOffset.UtcNow, root, sampling = "First 256 top-level EXE/DLL paths in ordinal-ignore-case order; read only", records = database.TotalRecords, hybrid = PavHybridTelemetry.Current, scanned, errors, false_positives, elapsedSeconds = watch.Elapsed.TotalSeconds, databases = Directory.EnumerateFiles(databaseDirectory, "*.pav").Order().Select(p => new { name = Path.GetFileName(p), sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))) }).ToArray(), files };
        File.WriteAllText(output, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Clean baseline: records={database.TotalRecords} scanned={scanned} falsePositives={false_positives} errors={errors}");
        // Success needs exactly 256 scanned files; a folder with fewer matches returns 1 even with
        // no detections or errors.
        return scanned == 256 && false_positives == 0 && errors == 0 ? 0 : 1;
    }
}
