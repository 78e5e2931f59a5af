/*
 * Keeps a local, tamper-checked backup vault of small user files and puts them back when
 * ransomware-like activity is seen. SnapshotFile gzips each protected file into the vault under a
 * hashed name, next to a JSON catalog entry authenticated with an HMAC whose key is protected by
 * DPAPI. ObserveChange receives file events, remembers recent changes, and calls
 * QuarantineAndRestore when a canary is touched, a known ransom extension appears, or a freshly
 * written file looks random. RestoreSnapshot checks the catalog and the content hash before it
 * swaps the file back in through a temporary name. Every vault operation runs under the static
 * Gate lock, which is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyleTix.ModernUI.Engine;

[SupportedOSPlatform("windows")]
public sealed class RansomwareRollbackManager
{
    /// <summary>
    /// ProtectFolder drops a file with this name into each guarded folder. Any event on it counts
    /// as tampering, and SnapshotFile never backs it up.
    /// </summary>
    public const string CanaryName = ".cyletix-canary.txt";
    /// <summary>
    /// Per-file cap of 10 MiB. Larger files are never snapshotted, and catalog entries that claim a
    /// larger length are rejected.
    /// </summary>
    private const long MaxFile = 10 * 1024 * 1024;
    /// <summary>
    /// Total vault budget of 256 MiB, measured across every file in the vault, including keys and
    /// catalogs.
    /// </summary>
    private const long MaxVault = 256L * 1024 * 1024;
    /// <summary>
    /// Static, so separate instances pointing at the same vault still serialize their reads and
    /// writes. Monitor is reentrant, which lets ObserveChange reach RestoreSnapshot while already
    /// holding it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The whole set is replaced in one assignment rather than edited in place, so readers see
    /// either the old set or the new one, never a half-built set.
    /// </summary>
    private static volatile HashSet<string> ProtectedExtensionSet = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".rtf", ".xls", ".xlsx", ".ppt", ".pptx",
        ".pdf", ".txt", ".csv", ".jpg", ".png", ".json",
        ".xml", ".zip", ".jpeg", ".900", ".tsf", ".tly", ".tbk", ".bkp", ".dbf", ".mdb", ".accdb", ".sqlite"
    };
    /// <summary>
    /// Returns a sorted copy, so callers cannot change the live set.
    /// </summary>
    public static IReadOnlyCollection<string> ProtectedExtensions
        => ProtectedExtensionSet.OrderBy(e => e, StringComparer.Ordinal).ToArray();
    public static void SetProtectedExtensions(IEnumerable<string> extensions)
    {
        // Entries are trimmed and lowercased, and anything that is not a dot followed by 1 to 12
        // letters or digits is dropped without error. For example, " .DOCX " is kept as ".docx",
        // while "docx" and ".tar.gz" are discarded.
        HashSet<string> next = extensions.Select(e => e.Trim().ToLowerInvariant())
            .Where(e => Regex.IsMatch(e, @"^\.[a-z0-9]{1,12}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cap is checked after filtering and de-duplication, so a list with more than 80 raw
        // entries can still pass.
        if (next.Count > 80) throw new ArgumentException();
        ProtectedExtensionSet = next;
    }
    /// <summary>
    /// Extensions appended by known ransomware. A name such as report.docx.locked is traced back to
    /// report.docx.
    /// </summary>
    private static readonly HashSet<string> Encrypted = new(StringComparer.OrdinalIgnoreCase)
        { ".locked", ".encrypted", ".ryuk", ".akira", ".lockbit" };
    private readonly string _vault;
    /// <summary>
    /// Runs a full vault scan with HMAC checks on each call, so it is not cheap.
    /// </summary>
    public int SnapshotCount => ListSnapshots().Count;
    public bool VaultAvailable => Directory.Exists(_vault) && SafePath(_vault);

    public IReadOnlyList<Snapshot> ListSnapshots()
    {
        lock (Gate)
        {
            List<Snapshot> snapshots = [];
            if (!SafePath(_vault)) throw new IOException("Unsafe rollback vault");
            // Only catalog files are enumerated. An entry whose .json is missing is invisible here
            // even if its .gz exists.
            foreach (string json in Directory.EnumerateFiles(_vault, "*.json"))
            {
                try
                {
                    if (!SafePath(json) || new FileInfo(json).Length > 64 * 1024) continue;
                    Backup? b = ReadCatalog(json);
                    // Rejects entries with an impossible length, a relative path, an extension
                    // that is no longer protected, or a hash that is not 64 hex characters. A
                    // SHA-256 hex string is exactly 64 characters.
                    if (b is null || b.Length is < 0 or > MaxFile || string.IsNullOrWhiteSpace(b.Path) || !Path.IsPathFullyQualified(b.Path) || !ProtectedExtensionSet.Contains(Path.GetExtension(b.Path)) || string.IsNullOrWhiteSpace(b.Hash) || b.Hash.Length != 64 || !b.Hash.All(Uri.IsHexDigit)) continue;
                    string expected = EntryBasePath(b.Path);
                    // The catalog must sit at the name derived from its own recorded path. This
                    // stops a valid entry from being copied under another file's name.
                    if (!string.Equals(json, expected + ".json", StringComparison.OrdinalIgnoreCase) || !File.Exists(expected + ".gz") || !SafePath(expected + ".gz")) continue;
                    // Entries written without a timestamp fall back to the catalog file's write
                    // time.
                    snapshots.Add(new Snapshot(b.Path, b.Length, b.CapturedUtc ?? File.GetLastWriteTimeUtc(json)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or CryptographicException) { }
            }
            return snapshots.OrderByDescending(s => s.CapturedUtc).ToArray();
        }
    }
    private readonly Dictionary<string, DateTime> _changed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _restored = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _canaryTamper;
    public RansomwareRollbackManager(string? vault = null)
    {
        // The path is made absolute once, so the StartsWith check in RestoreSnapshot compares like
        // with like.
        _vault = Path.GetFullPath(vault ?? Path.Combine(AppPaths.DataDir, "RollbackVault"));
        Directory.CreateDirectory(_vault);
        if (!SafePath(_vault)) throw new IOException("Rollback vault contains a reparse point");
        // Windows ACLs only: elsewhere the vault keeps the data folder's own permissions.
        if (!OperatingSystem.IsWindows()) return;
        DirectorySecurity security = new();
        // Turns off inherited rules and discards existing ones. Only the current user and
        // LocalSystem end up with access.
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier sid in new[] { WindowsIdentity.GetCurrent().User!, new(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(_vault).SetAccessControl(security);
    }

    private byte[] CatalogKey()
    {
        // The key lives inside the vault, so it falls under the same ACL and the same size budget.
        string path = Path.Combine(_vault, ".catalog-key.dpapi");
        if (!SafePath(path)) throw new IOException("Unsafe catalog key");
        if (!File.Exists(path))
        {
            // Generated once and stored only in DPAPI-protected form. The plaintext copy is zeroed
            // even if the write fails.
            byte[] draft = RandomNumberGenerator.GetBytes(32);
            try
            {
                using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(ProtectedData.Protect(draft, null, DataProtectionScope.CurrentUser));
            }
            finally { CryptographicOperations.ZeroMemory(draft); }
        }
        // The size is checked before Unprotect so an oversized file is never fed to DPAPI.
        if (new FileInfo(path).Length > 4096) throw new CryptographicException("Invalid catalog key size");
        byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        if (key.Length != 32) throw new CryptographicException("Invalid catalog key");
        return key;
    }

    private Backup? ReadCatalog(string path)
    {
        // The .auth file must be exactly 32 bytes, which is the HMAC-SHA256 output size.
        if (!SafePath(path) || !SafePath(path + ".auth") || !File.Exists(path + ".auth") || new FileInfo(path).Length > 64 * 1024 || new FileInfo(path + ".auth").Length != 32) return null;
        byte[] payload = File.ReadAllBytes(path);
        byte[] key = CatalogKey();
        try
        {
            // A constant-time comparison avoids leaking how many leading bytes of the tag matched.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, payload), File.ReadAllBytes(path + ".auth"))) return null;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        // Deserialization happens only after the tag matches, so unauthenticated JSON is never
        // parsed.
        return JsonSerializer.Deserialize<Backup>(payload);
    }

    /// <summary>
    /// The full path is uppercased before hashing, so C:\A.txt and c:\a.TXT share one
    /// 64-hex-character vault name.
    /// </summary>
    private string EntryBasePath(string path) => Path.Combine(_vault,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))));

    private static bool SafePath(string path)
    {
        // Walks from the path up to the drive root, where GetDirectoryName returns null and the
        // loop ends. It rejects the path if any component that exists is a symlink or junction.
        string current = Path.GetFullPath(path);
        while (current is not null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
            current = Path.GetDirectoryName(current)!;
        }
        return true;
    }

    public bool SnapshotFile(string path)
    {
        lock (Gate)
        {
            try
            {
                path = Path.GetFullPath(path);
                if (!ProtectedExtensionSet.Contains(Path.GetExtension(path)) || Path.GetFileName(path) == CanaryName || !SafePath(path)) return false;
                string metadataPath = EntryBasePath(path) + ".json";
                // An existing entry is never refreshed. The call only reports whether the existing
                // catalog still verifies.
                if (File.Exists(metadataPath)) return ReadCatalog(metadataPath) is not null;
                string objectPath = EntryBasePath(path) + ".gz";
                FileInfo fi = new(path);
                // The extra 4096 bytes leave headroom for the catalog and tag written alongside
                // the object.
                if (fi.Length > MaxFile || Directory.EnumerateFiles(_vault).Sum(p => new FileInfo(p).Length) + fi.Length + 4096 > MaxVault) return false;
                byte[] content;
                using (FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The length is checked again on the open handle, because the file may have
                    // grown since FileInfo was read.
                    if (source.Length > MaxFile) return false;
                    content = new byte[checked((int)source.Length)];
                    source.ReadExactly(content);
                    // Any byte left after the buffer means the file grew during the read, and the
                    // snapshot is abandoned.
                    if (source.ReadByte() != -1) return false;
                }
                if (!SafePath(objectPath + ".next") || !SafePath(objectPath) || !SafePath(metadataPath) || !SafePath(metadataPath + ".auth")) return false;
                // The object is written to .next and then moved into place, so a crash cannot
                // leave a truncated .gz under the real name.
                using (FileStream sink = File.Create(objectPath + ".next"))
                using (GZipStream compressor = new(sink, CompressionLevel.Fastest))
                    compressor.Write(content);
                File.Move(objectPath + ".next", objectPath, true);
                Backup entry = new(path, Convert.ToHexString(SHA256.HashData(content)), content.Length, DateTime.UtcNow);
                byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(entry);
                byte[] key = CatalogKey();
                try
                {
                    File.WriteAllBytes(metadataPath + ".auth", HMACSHA256.HashData(key, plaintext));
                }
                finally { CryptographicOperations.ZeroMemory(key); }
                // The JSON is written after its tag. Because ListSnapshots keys on the .json file,
                // a half-written entry stays hidden.
                File.WriteAllBytes(metadataPath, plaintext);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
        }
    }

    public void ProtectFolder(string root)
    {
        try
        {
            if (!SafePath(root)) return;
            string canary = Path.Combine(root, CanaryName);
            if (!File.Exists(canary)) File.WriteAllText(canary, "CyleTix harmless ransomware detection canary.\r\n");
            EnumerationOptions opts = new() { RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint };
            // Capped at 2000 files per folder. The canary itself is skipped later by SnapshotFile.
            foreach (string file in Directory.EnumerateFiles(root, "*", opts).Take(2000))
                SnapshotFile(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }
    public bool RestoreFile(string original) => RestoreSnapshot(original, original, true);

    public bool RestoreSnapshot(string original, string destination, bool overwrite = false)
    {
        lock (Gate)
        {
            string? temporary = null;
            try
            {
                original = Path.GetFullPath(original);
                destination = Path.GetFullPath(destination);
                // Refuses to restore into the vault itself or through a reparse point.
                if (!SafePath(_vault) || !SafePath(destination) || destination.StartsWith(_vault + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                string key = EntryBasePath(original);
                if (!SafePath(key + ".json") || !SafePath(key + ".gz") || new FileInfo(key + ".json").Length > 64 * 1024) return false;
                Backup? entry = ReadCatalog(key + ".json");
                // The case-insensitive path match prevents one entry's content being restored for
                // a different file whose name happens to collide.
                if (entry is null || !string.Equals(original, entry.Path, StringComparison.OrdinalIgnoreCase)
                    || entry.Length > MaxFile || entry.Length < 0) return false;
                using FileStream source = File.OpenRead(key + ".gz");
                using GZipStream decompressor = new(source, CompressionMode.Decompress);
                byte[] content = new byte[checked((int)entry.Length)];
                decompressor.ReadExactly(content);
                // The decompressed stream must end exactly at the recorded length and match the
                // recorded SHA-256.
                if (decompressor.ReadByte() != -1 || Convert.ToHexString(SHA256.HashData(content)) != entry.Hash) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // This marker in the temporary name makes ObserveChange ignore the events caused
                // by the restore write.
                temporary = destination + ".cyletix-restore-" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(temporary, content);
                // Recorded before the move, so the resulting change event arrives within the
                // 5-second ignore window.
                _restored[destination] = DateTime.UtcNow;
                // With overwrite false, an existing destination makes Move throw, and the method
                // returns false.
                File.Move(temporary, destination, overwrite);
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or CryptographicException) { return false; }
            finally { try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    public int QuarantineAndRestore(string? attackerFile, IEnumerable<string> affectedFiles)
    {
        if (!string.IsNullOrEmpty(attackerFile) && File.Exists(attackerFile))
            new QuarantineVaultProvider(null).QuarantineAndRemove(
                attackerFile, "CyleTix.PAV.Ransomware", "HEURISTIC", "rollback");
        // Paths are de-duplicated case-insensitively, and only successful restores are counted.
        int restored = affectedFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count(RestoreFile);
        ActivityLogProvider.Log("Info", "AI Guard",
            $"Ransomware rollback: restored {restored} file(s) from protected backup vault", "", 0);
        return restored;
    }
    public void ObserveChange(string path, string? oldPath = null)
    {
        lock (Gate)
        {
            if (path.Contains(".cyletix-restore-", StringComparison.OrdinalIgnoreCase)) return;
            // Skips files this manager restored less than 5 seconds ago, so a restore does not
            // trigger a fresh detection.
            if (_restored.TryGetValue(path, out DateTime restoredAt) && restoredAt > DateTime.UtcNow.AddSeconds(-5)) return;
            if (Path.GetFileName(path) == CanaryName || (oldPath is not null && Path.GetFileName(oldPath) == CanaryName))
            {
                _canaryTamper = DateTime.UtcNow;
                ActivityLogProvider.Log("Detection", "AI Guard", "CyleTix.PAV.Ransomware.CanaryTamper", path, 0);
                // On canary tampering, every protected file changed in the last 15 seconds is
                // rolled back.
                QuarantineAndRestore(null, _changed.Where(p => p.Value > DateTime.UtcNow.AddSeconds(-15)).Select(p => p.Key).ToArray());
                return;
            }
            // For a rename, the old name is used. Otherwise a ransom extension is stripped, so
            // a.docx.locked is traced to a.docx.
            string? attributedPath = oldPath
                ?? (Encrypted.Contains(Path.GetExtension(path)) ? Path.ChangeExtension(path, null) : path);
            if (!ProtectedExtensionSet.Contains(Path.GetExtension(attributedPath))) return;
            _changed[attributedPath] = DateTime.UtcNow;
            // Entries older than 30 seconds are pruned, keeping the map small. The 15-second
            // window used above always falls inside this.
            foreach (string expired in _changed.Where(p => p.Value < DateTime.UtcNow.AddSeconds(-30)).Select(p => p.Key).ToArray())
                _changed.Remove(expired);
            bool entropyHigh = false;
            // Entropy is measured only within 15 seconds of canary tampering.
            if (_canaryTamper > DateTime.UtcNow.AddSeconds(-15) && File.Exists(path))
            {
                try
                {
                    using FileStream fs = File.OpenRead(path);
                    byte[] sample = new byte[65536];
                    int count = fs.Read(sample);
                    int[] frequency = new int[256];
                    foreach (byte b in sample.Take(count)) frequency[b]++;
                    // Shannon entropy in bits per byte, which ranges from 0 to 8. Evenly spread
                    // bytes score 8.0, while plain English text usually stays well below 7.5.
                    double entropy = frequency.Where(c => c > 0).Sum(c => -(double)c / count * Math.Log2((double)c / count));
                    // Requiring more than 256 bytes keeps very short samples from being judged.
                    entropyHigh = count > 256 && entropy > 7.5;
                }
                catch (IOException) { }
            }
            if (Encrypted.Contains(Path.GetExtension(path)) || entropyHigh)
                QuarantineAndRestore(null, new[] { attributedPath });
        }
    }

    public static string? InspectCommand(string command)
    {
        // A case-insensitive match for commands that delete shadow copies or the backup catalog,
        // or that turn off boot recovery. A match anywhere in the text counts.
        if (!Regex.IsMatch(command, @"(?is)\b(vssadmin(?:\.exe)?\s+delete\s+shadows|wmic\s+shadowcopy\s+delete|wbadmin\s+delete\s+catalog|bcdedit\s+/set\s+(?:\{[^}]+\}\s+)?recoveryenabled\s+no)\b"))
            return null;
        return "CyleTix.PAV.Ransomware.ShadowCopyTamper";
    }

    public static string? InspectScript(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Only these five script types are read. Anything else returns null without touching the
        // file.
        if (extension is not ".ps1" and not ".bat" and not ".cmd" and not ".vbs" and not ".js") return null;
        // Files over 1 MiB are skipped and treated as no finding.
        try { return new FileInfo(path).Length <= 1024 * 1024 ? InspectCommand(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
    }
    /// <summary>
    /// Public view of a vault entry that has passed every catalog check.
    /// </summary>
    public sealed record Snapshot(string OriginalPath, long Length, DateTime CapturedUtc);
    /// <summary>
    /// Serialized form of the catalog entry. CapturedUtc is nullable so entries without a timestamp
    /// still deserialize.
    /// </summary>
    private sealed record Backup(string Path, string Hash, long Length, DateTime? CapturedUtc = null);
}
