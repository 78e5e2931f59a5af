/*
 * Covers three jobs: checking and installing downloaded definition files, choosing the definition
 * version the UI shows, and a sample scan engine for previews. DefinitionUpdater parses a JSON
 * manifest, compares dotted versions, checks staged files against the manifest's sizes and SHA-256
 * hashes, and copies them into the engine directory all-or-nothing, rolling back on any failure.
 * DefinitionVersion prefers the version in signed `.pav` feed headers and otherwise cleans the
 * engine-reported version. DemoScanEngine keeps all of its state in per-instance lists and fields,
 * persists nothing, and detects only a single test marker. ApplyAtomic re-hashes every file
 * itself, so it does not depend on VerifyStaged having run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using QRCoder;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
namespace CyleTix.ModernUI.Engine
{
/// <summary>
/// Holds no instance state. Apart from RunAsync, every member is static and works only on its
/// arguments and the file system.
/// </summary>
public sealed class DefinitionUpdater
{
    /// <summary>
    /// The argument is not stored, so every instance behaves the same whatever URL is passed.
    /// </summary>
    public DefinitionUpdater(string? manifestUrl = null) { }

    // ---- PAV threat-feed definition update ----------------------------------------------------
    public async Task<DefUpdateResult> RunAsync(string engineDir, string localBaseVersion, System.Net.Http.HttpClient http, CancellationToken ct = default)
    {
        // Any exception from the feed client becomes a rejected result rather than propagating.
        // This includes a cancellation through ct that surfaces as an exception. On success the
        // result is always marked up to date and never asks for a restart.
        try
        {
            // This resolves to CommonApplicationData\CyleTix\Definitions. It is also the first
            // directory DefinitionVersion.Normalize searches for signed headers, so freshly
            // applied feeds are what the UI reports.
            string defsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "Definitions");
            // The returned version string is only embedded in the result message and is not
            // compared with localBaseVersion.
            string version = await CyleTix.Detection.PavFeedClient.UpdateAsync(defsDir, ct);
            return new DefUpdateResult(Applied: true, RestartRequired: false, UpToDate: true,
                $"PAV definitions applied: {version}");
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the message, so callers see something like
            // "IOException" without its detail text.
            return new DefUpdateResult(Applied: false, RestartRequired: false, UpToDate: false,
                $"PAV update rejected: {ex.GetType().Name}");
        }
    }

    // ---- Feature toggles (testable + env-gated default) ---------------------------------------
    public const string EnableVar = "CYLETIX_ENABLE_DEF_AUTOUPDATE";

    /// <summary>Auto-apply is OFF unless explicitly enabled.</summary>
    public static bool AutoApplyEnabled
    {
        get
        {
            // Only this process's environment is read, and it is read again on every access, so
            // changing the variable takes effect without a restart.
            string? v = Environment.GetEnvironmentVariable(EnableVar);
            // Only "1" or a case-insensitive "true" enables auto-apply. An unset variable, "yes",
            // "0" or " 1" with a space all leave it off.
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    // ---- Offline detached RSA signature verification ------------------------------------------
    public static bool VerifyManifestSignature(byte[] manifestBytes, byte[] signature, string publicKeyXml)
    {
        // Any exception is swallowed into false, such as malformed key XML or a null argument. A
        // caller therefore cannot tell a bad key from a bad signature.
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            // Verification hashes the whole manifest with SHA-256 and checks a PKCS#1 v1.5
            // signature, so the signature must be over the exact bytes later passed to
            // ParseManifest.
            return rsa.VerifyData(manifestBytes, signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    // ---- Manifest parse -----------------------------------------------------------------------
    public static DefManifest? ParseManifest(byte[] bytes)
    {
        // Returns null when the bytes are not valid JSON. It also returns null when any expected
        // field holds a non-string value, because JsonElement.GetString throws on numbers or
        // objects and that throw is caught here.
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // A missing or JSON-null string field becomes "" rather than failing the parse.
            string baseVersion = root.TryGetProperty("baseVersion", out var bv) ? bv.GetString() ?? "" : "";
            string channel = root.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : "";
            string engineVersion = root.TryGetProperty("engineVersion", out var ev) ? ev.GetString() ?? "" : "";
            // Auto-update defaults to true. Only a literal JSON false disables it; the string
            // "false", 0 or null leave it enabled.
            bool autoUpdate = !root.TryGetProperty("autoUpdate", out var au) || au.ValueKind != JsonValueKind.False;
            var files = new List<DefFile>();
            if (root.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Array)
                foreach (var f in fs.EnumerateArray())
                {
                    string name = f.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    // The size becomes -1 when it is missing or not an integer that fits in a
                    // long. VerifyStaged treats -1 as "skip the size check".
                    long size = f.TryGetProperty("size", out var s) && s.TryGetInt64(out var sz) ? sz : -1;
                    // The hash is lowercased here so later comparisons work on one canonical form.
                    string sha = f.TryGetProperty("sha256", out var h) ? (h.GetString() ?? "").ToLowerInvariant() : "";
                    // Entries without a name or without exactly 64 hash characters are dropped
                    // silently. A manifest whose entries are all malformed therefore parses to an
                    // empty file list, and that list verifies and applies as a no-op.
                    if (name.Length > 0 && sha.Length == 64) files.Add(new DefFile(name, size, sha));
                }
            // The raw manifest bytes are kept on the result alongside the parsed fields.
            return new DefManifest(baseVersion, channel, engineVersion, files, autoUpdate, bytes);
        }
        catch { return null; }
    }

    // ---- Version comparison: "2026.06" vs "2026.06.18" / "27411" vs "27410" -------------------
    public static bool IsNewer(string remote, string local)
    {
        // A blank remote is never newer, and any non-blank remote beats a blank local.
        if (string.IsNullOrWhiteSpace(remote)) return false;
        if (string.IsNullOrWhiteSpace(local)) return true;
        // Compares dot-separated parts numerically, left to right. A part that is missing,
        // non-numeric or too big for an int counts as 0. For "1.2.1" vs "1.2", the parts 1=1 and
        // 2=2 match, then 1 > 0 gives true. "27411" vs "27410" gives true at the first part. Equal
        // versions and "1.0" vs "1" give false.
        var r = remote.Split('.'); var l = local.Split('.');
        for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
        {
            int a = i < r.Length && int.TryParse(r[i], out var ra) ? ra : 0;
            int b = i < l.Length && int.TryParse(l[i], out var lb) ? lb : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    // ---- Staged files vs manifest: size + SHA-256 check before apply --------------------------
    public static (bool ok, string reason) VerifyStaged(string stagingDir, DefManifest m)
    {
        // Checks files in manifest order and stops at the first failure. The reason string names
        // that file, and an empty file list passes.
        foreach (var f in m.Files)
        {
            string p = Path.Combine(stagingDir, f.Name);
            if (!File.Exists(p)) return (false, $"missing staged file: {f.Name}");
            var fi = new FileInfo(p);
            // The size is compared before hashing, so a truncated download fails cheaply without
            // reading the whole file.
            if (f.Size >= 0 && fi.Length != f.Size) return (false, $"size mismatch (partial/corrupt): {f.Name}");
            // The integrity helper's verdict is checked before the hash, so such a file is
            // rejected with its own reason even if its hash would match.
            if (DefinitionFileIntegrity.IsObviouslyInvalidFile(p)) return (false, $"obviously invalid / zero-filled staged file rejected: {f.Name}");
            string actual;
            try
            {
                using var stream = File.OpenRead(p);
                using var sha = SHA256.Create();
                // Compare on the canonical lowercase hex (never seed an uppercase hash).
                actual = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }
            catch (Exception ex) { return (false, $"unreadable staged file {f.Name}: {ex.Message}"); }
            // Both sides are already lowercase, so the case-insensitive comparison only guards
            // against an uppercase value reaching the manifest record some other way.
            if (!string.Equals(actual, f.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, $"SHA-256 mismatch (tampered): {f.Name}");
        }
        return (true, "");
    }

    // Plain SHA-256 of a file path, as lowercase hex.
    private static string Sha256FileHex(string path)
    {
        // Reads the whole file. IO errors are not caught here; they propagate to ApplyAtomic's
        // catch and trigger rollback.
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    // ---- Atomic apply: All-or-Nothing across the WHOLE resource set; each file goes through a
    // hash-checked temp file beside its destination; rollback on failure.
    public static (bool ok, string message) ApplyAtomic(string stagingDir, string engineDir, string backupDir, DefManifest m)
    {
        // Both directories are created before the loop. Failures here happen outside the try, so
        // they throw to the caller instead of returning (false, message).
        Directory.CreateDirectory(engineDir);
        Directory.CreateDirectory(backupDir);
        // A name is recorded only once its file sits at the destination. A file that fails before
        // the move never touched its destination and needs no rollback.
        var applied = new List<string>();   // names actually applied (for rollback)
        try
        {
            foreach (var f in m.Files)
            {
                string src = Path.Combine(stagingDir, f.Name);
                string dst = Path.Combine(engineDir, f.Name);
                string bak = Path.Combine(backupDir, f.Name);
                // The marker sits beside the backup and tells rollback to delete the new file
                // instead of restoring a copy.
                string marker = bak + ".was-absent";   // distinguishes "no prior file" from a restored one
                // The temp file is placed in the destination directory so that Replace and Move
                // stay on the same volume. The GUID suffix keeps concurrent or repeated attempts
                // from colliding.
                string tmp = dst + ".cyletix-update-" + Guid.NewGuid().ToString("N") + ".tmp";
                if (File.Exists(dst))
                {
                    File.Copy(dst, bak, overwrite: true);                     // backup old (only if there WAS an old)
                    // Deleting a marker that does not exist does not throw, so this is harmless on
                    // the normal path.
                    File.Delete(marker);                                      // a marker left by an earlier fresh install no longer applies
                }
                else File.WriteAllText(marker, "absent");                     // fresh install: mark so rollback deletes
                File.Copy(src, tmp, overwrite: true);                         // bytes → temp file beside the destination
                // durable + re-hash the exact temp path
                DefinitionFileIntegrity.FlushPath(tmp);
                // The hash is checked on the temp copy before the destination is touched, so a bad
                // copy throws while the old file is still in place.
                if (!string.Equals(Sha256FileHex(tmp), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"temporary apply hash mismatch: {f.Name}");
                if (DefinitionFileIntegrity.IsObviouslyInvalidFile(tmp)) throw new IOException($"temporary apply rejected zero-filled/invalid: {f.Name}");
                // A null backup name means File.Replace keeps no copy of its own; the earlier
                // File.Copy to bak is the only backup.
                if (File.Exists(dst)) File.Replace(tmp, dst, destinationBackupFileName: null, ignoreMetadataErrors: true);   // replace the existing file in one step
                else File.Move(tmp, dst);                                     // fresh install (no prior file): just move into place
                // The name is recorded before the read-back checks, so a mismatch found after the
                // move still rolls this file back.
                applied.Add(f.Name);
                DefinitionFileIntegrity.FlushPath(dst);
                // The destination is re-hashed after the flush, which catches corruption
                // introduced by the move or replace itself.
                if (!string.Equals(Sha256FileHex(dst), f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException($"post-apply read-back hash mismatch: {f.Name}");
                if (DefinitionFileIntegrity.IsObviouslyInvalidFile(dst)) throw new IOException($"post-apply read-back rejected zero-filled/invalid: {f.Name}");
            }
            return (true, "");
        }
        catch (Exception ex)
        {
            // rollback every applied file: restore the prior file if there was one, else remove the new one
            foreach (var name in applied.AsEnumerable().Reverse())
            {
                try
                {
                    string bak = Path.Combine(backupDir, name);
                    string marker = bak + ".was-absent";
                    string dst = Path.Combine(engineDir, name);
                    // The marker is checked before the backup. A stale backup left from an earlier
                    // run is therefore ignored for a file that was newly added this time.
                    if (File.Exists(marker))            // it was a fresh install we added → delete it
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                    }
                    else if (File.Exists(bak))          // it previously existed → restore the backup
                    {
                        // The backup is copied, not moved, so it stays in backupDir after
                        // rollback.
                        File.Copy(bak, dst, overwrite: true);
                    }
                }
                catch { /* best-effort per file; keep rolling back the rest */ }
            }
            // Carries the message of the first failing step. Per-file rollback errors are
            // swallowed above and are not reflected here.
            return (false, $"apply failed, rolled back: {ex.Message}");
        }
    }
}

internal static class DefinitionVersion
{
    /// <summary>
    /// Trims whitespace, then strips every leading 'v' or 'V', so " vV27411 " becomes "27411". A
    /// null value, a result with no digit, or any character outside printable ASCII (including '?')
    /// yields "".
    /// </summary>
    internal static string Clean(string value)
    {
        value = (value ?? "").Trim().TrimStart('v', 'V');
        return value.Length > 0
            && value.Any(char.IsDigit)
            && value.All(c => c is >= ' ' and <= '~' && c != '?')
                ? value
                : "";
    }
    internal static DateTime FileDate(string directory)
    {
        // Gives the newest last-write time, in UTC, of any `.pav` file in the directory.
        // DefaultIfEmpty stops Max from throwing when there are none, and a missing directory is
        // caught; both cases give DateTime.MinValue.
        try { return Directory.EnumerateFiles(directory, "*.pav").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max(); }
        catch { return DateTime.MinValue; }
    }
    // Show the version of the installed `.pav` feed when one can be read; otherwise a cleaned
    // version from the engine, or a date-based one.
    public static DefinitionInfo Normalize(DefinitionInfo defs) => Normalize(defs, out _);
    /// <summary>
    /// authenticated is true only when a directory of verified headers was found. A version taken
    /// from the fallback path never sets it.
    /// </summary>
    public static DefinitionInfo Normalize(DefinitionInfo defs, out bool authenticated)
    {
        authenticated = false;
        string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix");
        // Newest directory whose `.pav` headers all carry one version.
        CyleTix.Detection.PavHeader[]? promoted = null;
        // When ResolveEngineDir returns null, the search falls back to ProgramData\CyleTix\engine.
        foreach (string directory in new[] { Path.Combine(programData, "Definitions"), EngineHostLauncher.ResolveEngineDir() ?? Path.Combine(programData, "engine") })
        {
            try
            {
                // Each header is read with the trusted public key and the current time. If any one
                // file in a directory throws, the whole directory is skipped by the catch below.
                var headers = Directory.GetFiles(directory, "*.pav").Select(p => CyleTix.Detection.PavFile.Read(p, CyleTix.Detection.PackageVerifier.TrustedPublicKey, DateTimeOffset.UtcNow).Item1).ToArray();
                // A directory counts only if it has at least one `.pav` file and every header in
                // it reports the same version.
                if (headers.Length == 0 || headers.Select(f => f.Version).Distinct().Count() != 1) continue;
                // Directories are compared by the first header's creation time. On a tie the
                // earlier candidate, the Definitions directory, is kept, and a creation time that
                // cannot be parsed skips the directory.
                if (promoted is null || DateTimeOffset.Parse(headers[0].CreatedUtc) > DateTimeOffset.Parse(promoted[0].CreatedUtc)) promoted = headers;
            }
            catch { /* no verified feed here */ }
        }
        if (promoted is not null)
        {
            authenticated = true;
            // Record counts from "core" and "installed" headers are excluded from the sum. The sum
            // is used only when the engine did not report a positive signature count.
            long records = promoted.Where(f => f.Category is not ("core" or "installed")).Sum(f => f.RecordCount);
            // Released is set to the date part of the header's UTC creation time, with no time of
            // day.
            return defs with { Version = promoted[0].Version, Released = DateTimeOffset.Parse(promoted[0].CreatedUtc).UtcDateTime.Date, SignatureCount = defs.SignatureCount > 0 ? defs.SignatureCount : records };
        }
        string cleaned = Clean(defs.Version);
        // A set of fixed version values and prefixes is treated as unknown and blanked.
        if (cleaned == "bundled" || cleaned.StartsWith("4.9.") || cleaned.StartsWith("2026.06")) cleaned = "";
        // A date-based version is built only when the engine says it is up to date, has signatures
        // and has a known release date outside the blanked month.
        if (cleaned.Length == 0 && defs.UpToDate && defs.SignatureCount > 0 && defs.Released > DateTime.MinValue && defs.Released.ToString("yyyy.MM") != "2026.06")
            cleaned = defs.Released.ToString("yyyy.MM.dd");
        // Released is cleared whenever the version is empty, so the UI never shows a date without
        // a version.
        return defs with { Version = cleaned, Released = cleaned.Length == 0 ? DateTime.MinValue : defs.Released };
    }
}
}

namespace CyleTix.ModernUI.Engine
{
/// <summary>
/// Implements IScanEngine entirely in memory with fixed sample data. Setters and list edits affect
/// only this instance and are lost when it is discarded.
/// </summary>
public sealed class DemoScanEngine : IScanEngine
{
    /// <summary>
    /// Toggling replaces an entry with a modified copy, so references previously returned by
    /// GetModules keep their old state.
    /// </summary>
    private readonly List<ProtectionModule> _modules = new()
    {
        new("rtshield","Real-time file shield","Scans files the moment they are opened, saved or executed.",true,false),
        new("aiguard","AI behaviour guard","Watches process behaviour and flags suspicious patterns in real time.",true,true),
        new("web","Web protection","Blocks malicious and phishing websites before they load.",true,false),
        new("firewall","Firewall","Monitors inbound and outbound network connections.",true,false),
        new("usb","USB & device control","Automatically scans removable drives on connection.",true,false),
        new("email","Email scanner","Inspects attachments and links in incoming mail.",true,false),
        new("ips","Intrusion Prevention","Blocks network intrusions, brute-force and malicious IPs.",true,false),
    };

    /// <summary>
    /// ScanItem prepends new detections here. The same list instance is what GetLiveThreats
    /// returns.
    /// </summary>
    private readonly List<ThreatHit> _live = new()
    {
        new("Trojan.GenericKD.71204","C:\\Users\\Sam\\Downloads\\invoice_4471.exe",ThreatAction.Quarantined,DetectionSource.Ai,0.98),
        new("Win32.Heur.Packed","C:\\Temp\\setup_cracked.exe",ThreatAction.Quarantined,DetectionSource.Heuristic,0),
        new("PUA.Adware.InstallCore","C:\\Users\\Sam\\AppData\\Local\\dl\\helper.dll",ThreatAction.Review,DetectionSource.Ai,0.74),
    };

    /// <summary>
    /// GetStatistics counts this list, so restores, deletes and manual additions change the
    /// reported quarantine count.
    /// </summary>
    private readonly List<QuarantineItem> _quarantine = new()
    {
        new("Trojan.GenericKD.71204","invoice_4471.exe","486 KB",new DateTime(2026,6,16,9,41,0),DetectionSource.Ai),
        new("Win32.Heur.Packed","setup_cracked.exe","2.1 MB",new DateTime(2026,6,15,18,7,0),DetectionSource.Heuristic),
        new("EICAR-Test-File","eicar.com","68 B",new DateTime(2026,6,14,11,22,0),DetectionSource.Signature),
        new("PUA.Adware.InstallCore","helper.dll","312 KB",new DateTime(2026,6,13,7,55,0),DetectionSource.Ai),
    };

    private ScheduleConfig _schedule = new(true, new TimeOnly(2,0), new[]{false,true,false,true,false,true,false}, ScanKind.Quick);
    private readonly List<ExclusionItem> _exclusions = new()
    {
        new("C:\\Dev\\build\\release", ExclusionKind.Folder),
        new("C:\\Games\\Steam\\steamapps", ExclusionKind.Folder),
        new("C:\\Tools\\netcat.exe", ExclusionKind.File),
        new(".iso", ExclusionKind.Extension),
    };
    private EngineSettings _engineSettings = new(true, true, true, false, true, true, DefaultAction.Ask);
    private UpdateSettings _updateSettings = new(true, "Every 4 hours", ProxyKind.None, "", 8080);
    private IpsSettings _ips = new(true, true, true, true);
    private readonly List<string> _ipExclusions = new(){ "192.168.1.10", "10.0.0.5" };
    private WebSettings _web = new(true, true, true);
    private readonly List<string> _urlExclusions = new(){ "internal.corp.example", "192.168.1.1" };
    private NotificationSettings _notifications = new(false, true, true);
    private PrivacySettings _privacy = new(true, false);
    /// <summary>
    /// This is the only input to IsEngineAvailable and EngineBackendName; it can be set only at
    /// construction.
    /// </summary>
    public bool ReportUnavailable { get; init; }
    public SecurityStatus GetStatus() => new(ProtectionState.Protected, 92, "27411",
        new DateTime(2026,6,16,6,12,0), 8742119, true, 263);

    public IReadOnlyList<ProtectionModule> GetModules() => _modules;

    public void SetModuleEnabled(string moduleId, bool enabled)
    {
        // Ids are matched exactly and the first match is changed. An unknown id is ignored
        // silently.
        int i = _modules.FindIndex(m=>m.Id==moduleId);
        if(i>=0) _modules[i] = _modules[i] with {Enabled=enabled};
    }

    public IReadOnlyList<ThreatHit> GetLiveThreats() => _live;
    /// <summary>Engine-unreachable badge — tracks ReportUnavailable only.</summary>
    public bool IsEngineAvailable => !ReportUnavailable;
    public string EngineBackendName => ReportUnavailable
        ? "Engine offline"
        : "Preview · sample data";

    // ---- UI PROTOTYPE (demo) on-demand scan --------------------------------------------------
    // This minimal build only statically detects the standard EICAR test marker so the
    // scan/quarantine flow can be demonstrated end-to-end. It is NOT a real engine.
    private static readonly string EicarMarker = CyleTix.Canary.TestPattern.MarkerText();
    /// <summary>
    /// Scans only the first 1 MiB of the file, so a marker placed later goes undetected. Status is
    /// "DETECTED", "CLEAN" or "ERROR". Read failures such as denied access return ERROR with the
    /// exception message instead of throwing.
    /// </summary>
    public ScanFileResult ScanItem(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new ScanFileResult(path ?? "", false, "", "ERROR", "file not found");
            const int cap = 1024 * 1024;
            byte[] buf;
            using (var fs = File.OpenRead(path))
            {
                // The cap keeps the int cast in range even for files larger than 2 GiB.
                int n = (int)Math.Min(fs.Length, cap);
                buf = new byte[n];
                int read = 0;
                while (read < n)
                {
                    int r = fs.Read(buf, read, n - read);
                    // If the file shrinks while being read, the loop stops early and the unread
                    // tail of the buffer stays zero.
                    if (r <= 0) break;
                    read += r;
                }
            }
            // Encoding.ASCII turns every byte above 127 into '?', so only plain ASCII marker text
            // can match.
            string text = Encoding.ASCII.GetString(buf);
            if (text.Contains(EicarMarker))
            {
                var name = "EICAR-Test-File";
                var hit = new ThreatHit(name, path, ThreatAction.Review, DetectionSource.Signature, 0);
                // Each detection is prepended without a duplicate check, so scanning the same file
                // twice lists it twice.
                _live.Insert(0, hit);
                return new ScanFileResult(path, true, name, "DETECTED", "");
            }
            return new ScanFileResult(path, false, "", "CLEAN", "");
        }
        catch (Exception ex)
        {
            return new ScanFileResult(path ?? "", false, "", "ERROR", ex.Message);
        }
    }

    // The demo engine scans synchronously, so there is no running scan to cancel.
    public void RequestCancelScan() { }

    /// <summary>
    /// Always returns the same snapshot; nothing here tracks a real scan.
    /// </summary>
    public ScanProgress GetScanProgress() => new(@"C:\Windows\System32\drivers\etc\hosts.bak", 63, 184226, 3, 1840, TimeSpan.FromMinutes(2) + TimeSpan.FromSeconds(14));

    public IReadOnlyList<QuarantineItem> GetQuarantine() => _quarantine;
    /// <summary>
    /// Restoring only drops the entry from the list; no file is written back, so it behaves exactly
    /// like delete.
    /// </summary>
    public void RestoreQuarantine(QuarantineItem item) => _quarantine.Remove(item);
    public void DeleteQuarantine(QuarantineItem item) => _quarantine.Remove(item);
    public void EmptyQuarantine() => _quarantine.Clear();

    public DefinitionInfo GetDefinitions() => new("27411", new DateTime(2026,6,16,6,12,0), 8742119, true);

    public UpdateStatusInfo GetUpdateStatus() => new("update.status.uptodate", "27411", new DateTime(2026,6,16,6,12,0), true);

    /// <summary>
    /// The prompt is ignored and the same reply is always returned.
    /// </summary>
    public string AskAssistant(string prompt) => "I'm the CyleTix assistant (demo mode). Once a provider is configured in Settings → AI Assistant, I'll answer questions about threats, scan results and how to use CyleTix. For now this is a placeholder reply.";

    public ScheduleConfig GetSchedule() => _schedule;
    public void SetSchedule(ScheduleConfig schedule) => _schedule = schedule;

    public IReadOnlyList<ExclusionItem> GetExclusions() => _exclusions;
    public void AddExclusion(ExclusionItem item) => _exclusions.Add(item);
    public void RemoveExclusion(ExclusionItem item) => _exclusions.Remove(item);

    public EngineSettings GetEngineSettings() => _engineSettings;
    public void SetEngineSettings(EngineSettings settings) => _engineSettings = settings;

    public UpdateSettings GetUpdateSettings() => _updateSettings;
    public void SetUpdateSettings(UpdateSettings settings) => _updateSettings = settings;

    public IReadOnlyList<LogEntry> GetLogs()
    {
        // Log times are computed relative to the local date on every call, so the sample entries
        // always look recent.
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        return new List<LogEntry>
        {
            new(today.AddHours(9).AddMinutes(41), LogSeverity.Detection, "Threat", "Quarantined Trojan.GenericKD.71204 (invoice_4471.exe)", "Flagged by AI behaviour guard (98% confidence) for process injection and contacting a known C2 host. File isolated in the vault."),
            new(today.AddHours(9).AddMinutes(40), LogSeverity.Blocked, "Web", "Blocked phishing site login-paypa1-secure.com", "Domain impersonates PayPal; flagged by web protection reputation lookup before the page loaded."),
            new(today.AddHours(3).AddMinutes(12), LogSeverity.Blocked, "IPS", "Blocked brute-force on RDP from 185.220.101.47", "142 failed authentication attempts in 60s. Remote Access Protection blocked the source IP."),
            new(today.AddHours(6).AddMinutes(12), LogSeverity.Update, "Update", "Definitions updated to v27411 (+1,842 signatures)", "Automatic update completed successfully over HTTPS."),
            new(today.AddHours(6).AddMinutes(11), LogSeverity.Info, "Scan", "Quick Scan completed — 184,226 objects, 3 threats", "Scheduled Quick Scan. 3 threats quarantined, 0 require attention."),
            new(yesterday.AddHours(18).AddMinutes(7), LogSeverity.Detection, "Threat", "Quarantined Win32.Heur.Packed (setup_cracked.exe)", "Heuristic detection on a UPX-packed executable from C:\\Temp."),
            new(yesterday.AddHours(12).AddMinutes(3), LogSeverity.Blocked, "Firewall", "Blocked outbound connection from netcat.exe", "An untrusted app attempted an outbound connection to 45.9.148.215:4444."),
            new(yesterday.AddHours(6).AddMinutes(8), LogSeverity.Update, "Update", "Definitions updated to v27410 (+2,114 signatures)", "Automatic update completed successfully over HTTPS."),
            new(new DateTime(2026,6,14,11,22,0), LogSeverity.Detection, "Threat", "Quarantined EICAR-Test-File (eicar.com)", "Standard signature match on the EICAR antivirus test file."),
        };
    }

    /// <summary>
    /// Everything except the quarantine count is fixed.
    /// </summary>
    public Statistics GetStatistics() => new(4_512_889, 147, _quarantine.Count, new DateTime(2026,6,16,6,11,0), new DateTime(2026,6,16,6,12,0));

    public LicenseInfo GetLicense() => new(LicenseState.Trial, "Total Security", "Trial licence", new DateTime(2026,7,9), 23, "1.0.4.1", "2026.06.16", "PAV / PAV · PAV");

    public bool IsAiProviderConfigured() => false;

    /// <summary>
    /// Uses case-sensitive substring checks. "HTTP" does not match, while "won" also matches inside
    /// words such as "wonder".
    /// </summary>
    public ScamResult AnalyzeText(string input)
    {
        input ??= string.Empty;
        if (input.Contains("http") || input.Contains("verify") || input.Contains("urgent") || input.Contains("won"))
            return new ScamResult(ScamLevel.Scam, "This looks like a phishing scam.",
                new[] { "Creates false urgency to make you act fast.", "Link domain does not match the real brand.", "Asks you to verify credentials or payment details." }, 0.93, true);
        return new ScamResult(ScamLevel.Safe, "No obvious scam signals found.",
            new[] { "No suspicious links or urgency cues detected.", "Sender language looks normal." }, 0.71, true);
    }

    /// <summary>
    /// Returns the same verdict whatever the path, without opening the file.
    /// </summary>
    public ScamResult AnalyzeImage(string filePath) => new(
        ScamLevel.Suspicious, "This screenshot shows signs of a tech-support / lottery scam.",
        new[] { "On-screen text uses pressure tactics (\"act now\").", "Displays a phone number for a fake support line.", "Branding does not match a legitimate vendor." }, 0.82, true);

    public IpsSettings GetIpsSettings() => _ips;
    public void SetIpsSettings(IpsSettings settings) => _ips = settings;

    /// <summary>
    /// A new list is built on every call, so callers cannot change the stored data through it.
    /// </summary>
    public IReadOnlyList<BlockedConnection> GetBlockedConnections() => new List<BlockedConnection>
    {
        new("185.220.101.47", "Brute-force on RDP (port 3389)", new DateTime(2026,6,16,3,12,0), 142),
        new("45.9.148.215", "Known malicious IP (botnet C2)", new DateTime(2026,6,15,22,41,0), 7),
        new("103.74.19.8", "Port scan / intrusion signature", new DateTime(2026,6,15,14,9,0), 23),
    };

    public IReadOnlyList<string> GetIpExclusions() => _ipExclusions;
    /// <summary>
    /// Blank values are rejected, but duplicates are not; Remove deletes only the first match.
    /// </summary>
    public void AddIpExclusion(string ip) { if (!string.IsNullOrWhiteSpace(ip)) _ipExclusions.Add(ip); }
    public void RemoveIpExclusion(string ip) => _ipExclusions.Remove(ip);

    public WebSettings GetWebSettings() => _web;
    public void SetWebSettings(WebSettings settings) => _web = settings;

    public IReadOnlyList<string> GetUrlExclusions() => _urlExclusions;
    /// <summary>
    /// Same rules as the IP list: blank values are skipped, duplicates are kept, and Remove takes
    /// the first match.
    /// </summary>
    public void AddUrlExclusion(string url) { if (!string.IsNullOrWhiteSpace(url)) _urlExclusions.Add(url); }
    public void RemoveUrlExclusion(string url) => _urlExclusions.Remove(url);

    public void AddFileToVault(string filePath)
    {
        // The file itself is never read or moved. A blank path gets a fixed placeholder name, and
        // the entry is timestamped with local time.
        string name = string.IsNullOrWhiteSpace(filePath) ? "manual-item.bin" : Path.GetFileName(filePath);
        _quarantine.Insert(0, new QuarantineItem("Manually added", name, "—", DateTime.Now, DetectionSource.Signature));
    }

    public NotificationSettings GetNotificationSettings() => _notifications;
    public void SetNotificationSettings(NotificationSettings settings) => _notifications = settings;

    public PrivacySettings GetPrivacySettings() => _privacy;
    public void SetPrivacySettings(PrivacySettings settings) => _privacy = settings;
}

}
