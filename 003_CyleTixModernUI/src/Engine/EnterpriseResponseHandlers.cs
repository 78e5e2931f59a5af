/*
 * Runs a requested response operation inside a locally configured root directory. Every path first
 * goes through Safe, and inside Execute also through InRoot, before it is touched. The scan branch
 * loads the definitions database, walks the quick or full roots lazily and checks each file
 * against it, counting files and hits. The recovery branch requires an existing vault whose
 * DPAPI-protected key decrypts to 32 bytes, then has RansomwareRollbackManager restore one file.
 * Exceeding any budget or check throws, so callers get either a complete result or an exception,
 * never a partial one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyleTix.ModernUI.Engine;
/// <summary>Bounded response handlers with local-policy containment. Recovery restores from the existing authenticated snapshot vault.</summary>
public static class EnterpriseResponseHandlers
{
    /// <summary>
    /// Returns the normalized full path. A relative input is rejected, and so is any path where the
    /// target or an existing ancestor is a reparse point, such as a symlink or junction.
    /// </summary>
    static string Safe(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("absolute local path required");
        var full = Path.GetFullPath(path);
        // The walk stops when GetDirectoryName returns null at the volume root, so every existing
        // ancestor is checked.
        for (string? cur = full; cur is { }; cur = Path.GetDirectoryName(cur))
            if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("linked response path refused");
        return full;
    }
    public static JsonObject Execute(string operation, JsonNode parameters, JsonNode localPolicy)
    {
        // The trailing separator keeps a sibling folder from matching. With root "C:\data\", the
        // path "C:\data2\x" fails the prefix test.
        var root = Safe(localPolicy["root"]!.GetValue<string>()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("configured response root unavailable");
        string InRoot(string value)
        {
            var full = Safe(value);
            // Adding a separator to the candidate lets the root itself pass. "C:\data" becomes
            // "C:\data\", which starts with the root.
            if (!(full + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("outside locally authorized response root");
            return full;
        }
        // Scan mode (scan.quick / scan.full): enumerate the locally configured
        // roots under the same containment and scan every candidate with the
        // signed-definition database. No file is modified — detections
        // are reported only (quarantine and removal stay separate actions).
        if (operation is "scan.quick" or "scan.full")
        {
            // The definitions path comes from local policy, not from the request parameters. The
            // database is disposed when the scan branch returns or throws.
            using var db = CyleTixEngineHost.PavDatabaseLoader.Load(Safe(localPolicy["definitions"]!.GetValue<string>()));
            int scanned = 0, threats = 0;
            var timer = Stopwatch.StartNew();
            var findings = new JsonArray();
            // Case-insensitive, so overlapping roots or different casing of one file are scanned
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int entries = 0;
            // These are hard limits. Hitting any of them throws TimeoutException or
            // InvalidDataException instead of returning partial counts.
            const int maxEntries = 8000, maxFiles = 2000, maxDepth = 32;
            const int maxFindings = 100;
            const long maxFileBytes = 64L * 1024 * 1024, maxTotalSeconds = 60;
            // Depth-first with an explicit stack. Because it yields lazily, these budget checks
            // interleave with the per-file scanning in the caller.
            IEnumerable<string> Walk(string scanRoot)
            {
                // A root that names a file yields only that file.
                if (File.Exists(scanRoot)) { yield return scanRoot; yield break; }
                var pending = new Stack<(string Path, int Depth)>();
                pending.Push((scanRoot, 0));
                int directories = 0;
                while (pending.Count > 0)
                {
                    var (dir, depth) = pending.Pop();
                    // Each popped directory counts toward maxFiles (2000), and a depth above 32
                    // ends the scan.
                    if (timer.Elapsed > TimeSpan.FromSeconds(maxTotalSeconds) || ++directories > maxFiles || depth > maxDepth)
                        throw new TimeoutException("scan incomplete: directory budget exceeded");
                    foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                    {
                        if (timer.Elapsed > TimeSpan.FromSeconds(maxTotalSeconds) || ++entries > maxEntries)
                            throw new TimeoutException("scan incomplete: traversal budget exceeded");
                        // Each entry is validated again, so one linked or out-of-root entry aborts
                        // the whole scan.
                        var safe = InRoot(entry);
                        if ((File.GetAttributes(safe) & FileAttributes.Directory) != 0) pending.Push((safe, depth + 1));
                        else yield return safe;
                    }
                }
            }
            // scan.full reads full_roots and scan.quick reads quick_roots. The policy must list 1
            // to 16 of them.
            var roots = localPolicy[operation == "scan.full" ? "full_roots" : "quick_roots"]?.AsArray();
            if (roots is null) throw new InvalidDataException("Locally configured scan roots required");
            if (roots.Count < 1 || roots.Count > 16) throw new InvalidDataException("locally configured quick roots required");
            foreach (var node in roots)
            {
                var scanRoot = InRoot(node!.GetValue<string>());
                foreach (var file in Walk(scanRoot))
                {
                    if (timer.Elapsed > TimeSpan.FromSeconds(maxTotalSeconds) || seen.Count >= maxFiles)
                        throw new TimeoutException("scan incomplete: response budget exceeded");
                    var candidate = InRoot(file);
                    // A repeated path is skipped without counting toward scanned.
                    if (!seen.Add(candidate)) continue;
                    if (new FileInfo(candidate).Length > maxFileBytes)
                        throw new InvalidDataException("scan incomplete: file exceeds response limit");
                    // The stream is opened read-only. It is hashed only for a hit when
                    // include_findings is true, and each finding records just the file name and
                    // its SHA-256.
                    using var stream = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var hit = db.Scan(candidate);
                    if (hit is not null)
                    {
                        threats++;
                        if (parameters["include_findings"]?.GetValue<bool>() == true)
                        {
                            if (findings.Count >= maxFindings) throw new InvalidDataException("Detection batch limit exceeded");
                            findings.Add(new JsonObject { ["name"] = Path.GetFileName(candidate), ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(stream)) });
                        }
                    }
                    if (timer.Elapsed > TimeSpan.FromSeconds(maxTotalSeconds)) throw new TimeoutException("scan incomplete: engine budget exceeded");
                    scanned++;
                }
            }
            // An empty enumeration fails. Zero detections after scanning files is a normal result.
            if (scanned == 0) throw new InvalidDataException("no files scanned");
            // Only an empty enumeration refuses. A scanned root with zero
            // detections is success — threats_found=0 — and reports complete.
            return new JsonObject { ["files_scanned"]=scanned, ["threats_found"]=threats, ["definition_records"]=db.TotalRecords, ["findings"]=findings, ["complete"]=true, ["scope"]="locally authorized " + operation + " roots; bounded signed-definition scan; no quarantine or removal" };
        }
        if (operation == "recover.ransomware")
        {
            // Both original and destination come from the request and must sit under the root.
            // Unlike the scan branch, this prefix check uses them exactly as Safe returned them.
            var file = Safe(parameters["original"]!.GetValue<string>());
            var destination = Safe(parameters["destination"]!.GetValue<string>());
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("outside locally authorized response root");
            var vault = Safe(localPolicy["vault"]!.GetValue<string>());
            // Recovery authenticates only: the catalog key must already exist
            // under this Windows identity.
            if (!Directory.Exists(vault) || !File.Exists(Path.Combine(vault, ".catalog-key.dpapi"))) throw new InvalidDataException("existing identity-bound recovery vault required");
            // The key file is capped at 4096 bytes and decrypted with DPAPI for the current user.
            // It must yield 32 bytes, and the buffer is zeroed in the finally whether or not the
            // check passes.
            var keyFile = new FileInfo(Safe(Path.Combine(vault, ".catalog-key.dpapi")));
            if (keyFile.Length > 4096) throw new CryptographicException("invalid recovery key");
            var protectedKey = File.ReadAllBytes(keyFile.FullName);
            var key = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
            try { if (key.Length != 32) throw new CryptographicException("invalid recovery key"); }
            finally { CryptographicOperations.ZeroMemory(key); }
            var manager = new RansomwareRollbackManager(vault);
            // Overwrite is enabled only when the parameter is explicitly true. A false return from
            // RestoreSnapshot becomes an exception.
            if (!manager.RestoreSnapshot(file, destination, parameters["overwrite"]?.GetValue<bool>() == true)) throw new InvalidDataException("authenticated restore failed");
            // The reported size and hash are read back from the restored destination file.
            using var restored = File.OpenRead(destination);
            return new JsonObject { ["restored"] = true, ["bytes"] = restored.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(restored)), ["scope"] = "existing authenticated snapshot under current Windows identity; file restoration only" };
        }
        // Any operation other than scan.quick, scan.full or recover.ransomware is refused.
        throw new InvalidDataException("unsupported response handler");
    }
}
