using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// The per-user quarantine vault under <see cref="AppPaths.VaultDir"/>. Every stored file (blob,
/// record sidecar, index and the pending-removal queue) is authenticated ciphertext beginning with
/// "PAVQ1": AES-256-CBC, then HMAC-SHA256 over marker, IV and ciphertext. The 64-byte key is kept
/// DPAPI-protected for the current user in the vault. A plaintext vault of the earlier layout
/// (index.json plus blobs/&lt;id&gt;.bin and blobs/&lt;id&gt;.json) is encrypted in place when first read.
/// An index that fails authentication lists nothing and refuses restore, delete and new captures,
/// so it is never overwritten.
/// </summary>
public sealed class QuarantineVaultProvider
{
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("PAVQ1");
    private static readonly object Gate = new();
    private const string Held = "quarantined", Restored = "restored";
    private readonly string _root;

    private sealed record PendingRemoval(string Path, string Sha256);

    public QuarantineVaultProvider() : this(null) { }

    public QuarantineVaultProvider(string? root)
    {
        _root = Path.GetFullPath(root ?? AppPaths.VaultDir);
    }

    private string Blobs => Path.Combine(_root, "blobs");
    private string IndexPath => Path.Combine(_root, "index.json");
    private string QueuePath => Path.Combine(_root, "pending-removal.json");
    private string BlobPath(string id) => Path.Combine(Blobs, id + ".bin");
    private string SidecarPath(string id) => Path.Combine(Blobs, id + ".json");

    public int Count => List().Count;

    public int PendingRemovalCount
    {
        get { lock (Gate) { return LoadQueue() is { } q ? q.Count : 0; } }
    }

    /// <summary>
    /// The items the vault holds, newest first (a restored item keeps its record, marked restored,
    /// until it is deleted, but is no longer listed); empty when the index is missing or fails
    /// authentication.
    /// </summary>
    public IReadOnlyList<VaultRecord> List()
    {
        lock (Gate)
        {
            return LoadIndex(out _)?.Where(r => r.RestoreStatus != Restored).OrderByDescending(r => r.QuarantinedUtc).ToList() ?? new List<VaultRecord>();
        }
    }

    /// <summary>
    /// Captures an encrypted copy of the file and leaves the original in place. The copy is read
    /// back and compared with the source hash before the record is kept. Null when the file
    /// cannot be read or the vault is unusable.
    /// </summary>
    public VaultRecord? Quarantine(string path, string threatName, string verdict, string reason)
        => Capture(path, threatName, verdict, reason, out _);

    /// <summary>Captures the file, then removes the original; a removal the system denies is queued for the next start.</summary>
    public QuarantineActionResult QuarantineAndRemove(string path, string threatName, string verdict, string source)
        => QuarantineCore(path, threatName, verdict, source, removeNow: true);

    /// <summary>Captures the file now and queues the original for removal at the next start.</summary>
    public QuarantineActionResult QuarantineForRestart(string path, string threatName, string verdict, string source)
        => QuarantineCore(path, threatName, verdict, source, removeNow: false);

    private QuarantineActionResult QuarantineCore(string path, string threatName, string verdict, string source, bool removeNow)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new QuarantineActionResult(QuarantineOutcome.Skipped, null, "No path");
        string full = Path.GetFullPath(path);
        if (IsInsideVault(full))
            return new QuarantineActionResult(QuarantineOutcome.Skipped, null, "Item is already in the vault");
        if (!File.Exists(full))
            return new QuarantineActionResult(QuarantineOutcome.AlreadyRemoved, null, "File no longer exists");

        var record = Capture(full, threatName, verdict, source, out var error);
        if (record is null)
            return new QuarantineActionResult(QuarantineOutcome.Failed, null, error);
        if (removeNow)
        {
            try
            {
                File.Delete(full);
                return new QuarantineActionResult(QuarantineOutcome.Quarantined, record, "Quarantined and removed");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error = ex.GetType().Name + ": " + ex.Message;
            }
        }
        else
        {
            error = "Removal scheduled for restart";
        }
        lock (Gate) { AddToQueue(new PendingRemoval(full, record.Sha256)); }
        return new QuarantineActionResult(QuarantineOutcome.PendingRemoval, record, error);
    }

    /// <summary>Queues a captured file for removal at the next start. A path with no vault record is not queued.</summary>
    public void EnqueuePendingRemoval(string path)
    {
        string full = Path.GetFullPath(path);
        lock (Gate)
        {
            var record = LoadIndex(out _)?.Where(r => r.RestoreStatus != Restored && string.Equals(r.OriginalPath, full, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.QuarantinedUtc).FirstOrDefault();
            if (record is not null) AddToQueue(new PendingRemoval(full, record.Sha256));
        }
    }

    /// <summary>
    /// Removes each queued original whose bytes still hash to what was captured. A file that has
    /// changed or vanished is left alone and dropped from the queue; one still locked stays queued.
    /// Returns how many files were removed.
    /// </summary>
    public int ProcessPendingRemovals()
    {
        lock (Gate)
        {
            var queue = LoadQueue();
            if (queue is null || queue.Count == 0) return 0;
            int removed = 0;
            var keep = new List<PendingRemoval>();
            foreach (var item in queue)
            {
                try
                {
                    if (!File.Exists(item.Path) || !string.Equals(HashFile(item.Path), item.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                    File.Delete(item.Path);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    keep.Add(item);
                }
            }
            SaveQueue(keep);
            return removed;
        }
    }

    /// <summary>
    /// Writes the stored bytes back to the original path, drops the stored copy and marks the record
    /// restored, so an item restores once. Refuses when a file already stands at that path, when the
    /// item is unknown or already restored, or when the stored bytes fail authentication or their hash.
    /// </summary>
    public bool Restore(string id)
    {
        lock (Gate)
        {
            var index = LoadIndex(out bool trusted);
            var record = index?.FirstOrDefault(r => r.Id == id);
            if (!trusted || index is null || record is null || record.RestoreStatus == Restored || File.Exists(record.OriginalPath)) return false;
            string partial = record.OriginalPath + ".cyletix-restore-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(record.OriginalPath)!);
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    DecryptTo(BlobPath(id), output);
                if (!string.Equals(HashFile(partial), record.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
                File.Move(partial, record.OriginalPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                return false;
            }
            finally
            {
                try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            var restored = record with { RestoreStatus = Restored };
            index[index.IndexOf(record)] = restored;
            SaveIndex(index);
            DeleteItemFiles(id);
            WriteSealed(SidecarPath(id), JsonSerializer.SerializeToUtf8Bytes(restored));
            return true;
        }
    }

    /// <summary>Deletes an item's stored copy (if any) and its record; false when the record is unknown or the index fails authentication.</summary>
    public bool Delete(string id)
    {
        lock (Gate)
        {
            var index = LoadIndex(out bool trusted);
            var record = index?.FirstOrDefault(r => r.Id == id);
            if (!trusted || index is null || record is null) return false;
            index.Remove(record);
            SaveIndex(index);
            DeleteItemFiles(id);
            return true;
        }
    }

    /// <summary>Deletes every stored copy and record. Nothing is removed when the index fails authentication.</summary>
    public void Empty()
    {
        lock (Gate)
        {
            var index = LoadIndex(out bool trusted);
            if (!trusted || index is null) return;
            foreach (var record in index) DeleteItemFiles(record.Id);
            SaveIndex(new List<VaultRecord>());
        }
    }

    /// <summary>SHA-256 (hex) of the decrypted stored bytes, for readback checks and hash lookups.</summary>
    public string ComputeStoredSha256(string id)
    {
        lock (Gate)
        {
            var index = LoadIndex(out bool trusted);
            if (!trusted || index is null || !index.Any(r => r.Id == id && r.RestoreStatus != Restored)) throw new FileNotFoundException("Vault item not found", id);
            try { return ComputeBlobSha256(id); }
            catch (CryptographicException ex) { throw new IOException(ex.Message, ex); }
        }
    }

    private VaultRecord? Capture(string path, string threatName, string verdict, string sourceScanId, out string error)
    {
        error = "";
        lock (Gate)
        {
            string id = Guid.NewGuid().ToString("N");
            try
            {
                string full = Path.GetFullPath(path);
                if (IsInsideVault(full))
                {
                    error = "Item is already in the vault";
                    return null;
                }
                var index = LoadIndex(out bool trusted);
                if (!trusted || index is null)
                {
                    error = "Vault index failed authentication";
                    return null;
                }
                string sha;
                long size;
                // Shared for reading only, so the bytes captured are the bytes hashed.
                using (var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    size = source.Length;
                    sha = HashStream(source);
                    source.Position = 0;
                    EncryptTo(source, BlobPath(id));
                }
                if (!string.Equals(ComputeBlobSha256(id), sha, StringComparison.Ordinal))
                    throw new IOException("Vault readback mismatch");
                var record = new VaultRecord(id, full, Path.GetFileName(full), size, sha, threatName, verdict,
                    DateTime.UtcNow, sourceScanId, Held);
                WriteSealed(SidecarPath(id), JsonSerializer.SerializeToUtf8Bytes(record));
                index.Add(record);
                SaveIndex(index);
                return record;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException or ArgumentException)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                DeleteItemFiles(id);
                return null;
            }
        }
    }

    private string ComputeBlobSha256(string id)
    {
        using var sha = SHA256.Create();
        using (var hashing = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            DecryptTo(BlobPath(id), hashing);
        return Convert.ToHexString(sha.Hash!);
    }

    private bool IsInsideVault(string full)
        => full.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private void DeleteItemFiles(string id)
    {
        foreach (var p in new[] { BlobPath(id), SidecarPath(id) })
        {
            try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ---- index and queue --------------------------------------------------------------------

    /// <summary>
    /// Null with <paramref name="trusted"/> false when the index exists but fails authentication or cannot be read.
    /// A plaintext index of the earlier layout is migrated: records whose plaintext blob still
    /// matches their hash are kept and every file is sealed.
    /// </summary>
    private List<VaultRecord>? LoadIndex(out bool trusted)
    {
        try { return ReadIndex(out trusted); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // An index that cannot be read is treated like one that fails authentication.
            trusted = false;
            return null;
        }
    }

    private List<VaultRecord>? ReadIndex(out bool trusted)
    {
        trusted = true;
        if (!File.Exists(IndexPath)) return new List<VaultRecord>();
        byte[] raw = File.ReadAllBytes(IndexPath);
        if (IsSealed(raw))
        {
            byte[]? plain = TryOpen(raw);
            if (plain is null) { trusted = false; return null; }
            return JsonSerializer.Deserialize<List<VaultRecord>>(plain) ?? new List<VaultRecord>();
        }
        List<VaultRecord> legacy;
        try { legacy = JsonSerializer.Deserialize<List<VaultRecord>>(raw) ?? new List<VaultRecord>(); }
        catch (JsonException) { trusted = false; return null; }
        var kept = new List<VaultRecord>();
        foreach (var record in legacy)
        {
            if (record?.Id is null || record.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || record.Id.Contains("..")) continue;
            string blob = BlobPath(record.Id);
            if (!File.Exists(blob)) continue;
            byte[] content = File.ReadAllBytes(blob);
            if (!IsSealed(content))
            {
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(content)), record.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                using (var plain = new MemoryStream(content)) EncryptTo(plain, blob);
            }
            string sidecar = SidecarPath(record.Id);
            if (!File.Exists(sidecar) || !IsSealed(File.ReadAllBytes(sidecar)))
                WriteSealed(sidecar, JsonSerializer.SerializeToUtf8Bytes(record));
            kept.Add(record);
        }
        SaveIndex(kept);
        return kept;
    }

    private void SaveIndex(List<VaultRecord> index) => WriteSealed(IndexPath, JsonSerializer.SerializeToUtf8Bytes(index));

    /// <summary>
    /// Null when the queue fails authentication or cannot be read. A plaintext list of paths (the earlier layout) is
    /// migrated to the paths that have a vault record, and sealed again.
    /// </summary>
    private List<PendingRemoval>? LoadQueue()
    {
        try { return ReadQueue(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }

    private List<PendingRemoval>? ReadQueue()
    {
        if (!File.Exists(QueuePath)) return new List<PendingRemoval>();
        byte[] raw = File.ReadAllBytes(QueuePath);
        if (IsSealed(raw))
        {
            byte[]? plain = TryOpen(raw);
            return plain is null ? null : JsonSerializer.Deserialize<List<PendingRemoval>>(plain) ?? new List<PendingRemoval>();
        }
        string[] paths;
        try { paths = JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>(); }
        catch (JsonException) { return null; }
        var records = LoadIndex(out _) ?? new List<VaultRecord>();
        var migrated = new List<PendingRemoval>();
        foreach (var p in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var record = records.Where(r => r.RestoreStatus != Restored && string.Equals(r.OriginalPath, p, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.QuarantinedUtc).FirstOrDefault();
            if (record is not null) migrated.Add(new PendingRemoval(record.OriginalPath, record.Sha256));
        }
        SaveQueue(migrated);
        return migrated;
    }

    private void AddToQueue(PendingRemoval item)
    {
        var queue = LoadQueue();
        if (queue is null) return;
        queue.RemoveAll(q => string.Equals(q.Path, item.Path, StringComparison.OrdinalIgnoreCase));
        queue.Add(item);
        SaveQueue(queue);
    }

    private void SaveQueue(List<PendingRemoval> queue) => WriteSealed(QueuePath, JsonSerializer.SerializeToUtf8Bytes(queue));

    // ---- sealing ------------------------------------------------------------------------------

    private static bool IsSealed(byte[] data) => data.AsSpan().StartsWith(Marker);

    private void WriteSealed(string path, byte[] plain)
    {
        using var source = new MemoryStream(plain);
        EncryptTo(source, path);
    }

    private byte[]? TryOpen(byte[] sealedBytes)
    {
        try
        {
            using var plain = new MemoryStream();
            using (var input = new MemoryStream(sealedBytes)) Decrypt(input, plain);
            return plain.ToArray();
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Writes marker, IV, ciphertext and tag to a temporary file, then moves it over <paramref name="path"/>.</summary>
    private void EncryptTo(Stream plain, string path)
    {
        EnsureVault();
        byte[] key = Key();
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var aes = Aes.Create())
            using (var mac = new HMACSHA256(key.AsSpan(32, 32).ToArray()))
            {
                aes.Key = key.AsSpan(0, 32).ToArray();
                aes.GenerateIV();
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var tagging = new CryptoStream(output, mac, CryptoStreamMode.Write);
                    tagging.Write(Marker, 0, Marker.Length);
                    tagging.Write(aes.IV, 0, aes.IV.Length);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var encrypting = new CryptoStream(new NonClosing(tagging), encryptor, CryptoStreamMode.Write))
                        plain.CopyTo(encrypting);
                    tagging.FlushFinalBlock();
                    output.Write(mac.Hash!, 0, mac.Hash!.Length);
                }
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void DecryptTo(string path, Stream output)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Decrypt(input, output);
    }

    /// <summary>The tag is checked over the whole input before any byte is decrypted.</summary>
    private void Decrypt(Stream input, Stream output)
    {
        const int Header = 5 + 16, Tag = 32;
        if (input.Length < Header + Tag + 16) throw new CryptographicException("Vault item too short");
        byte[] key = Key();
        try
        {
            using var mac = new HMACSHA256(key.AsSpan(32, 32).ToArray());
            long body = input.Length - Tag;
            var buffer = new byte[81920];
            long left = body;
            input.Position = 0;
            while (left > 0)
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) throw new CryptographicException("Vault item truncated");
                mac.TransformBlock(buffer, 0, n, null, 0);
                left -= n;
            }
            mac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            var tag = new byte[Tag];
            if (input.Read(tag, 0, Tag) != Tag || !CryptographicOperations.FixedTimeEquals(tag, mac.Hash!))
                throw new CryptographicException("Vault item failed authentication");

            input.Position = 0;
            var header = new byte[Header];
            if (input.Read(header, 0, Header) != Header || !header.AsSpan(0, 5).SequenceEqual(Marker))
                throw new CryptographicException("Vault item marker missing");
            using var aes = Aes.Create();
            aes.Key = key.AsSpan(0, 32).ToArray();
            aes.IV = header.AsSpan(5, 16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            using var decrypting = new CryptoStream(new NonClosing(output), decryptor, CryptoStreamMode.Write);
            left = body - Header;
            while (left > 0)
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) throw new CryptographicException("Vault item truncated");
                decrypting.Write(buffer, 0, n);
                left -= n;
            }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The 64-byte vault key (32 for AES, 32 for HMAC), DPAPI-protected for the current user;
    /// callers zero it after use.
    /// </summary>
    private byte[] Key()
    {
        EnsureVault();
        string path = Path.Combine(_root, ".vault-key.dpapi");
        if (!File.Exists(path))
        {
            byte[] draft = RandomNumberGenerator.GetBytes(64);
            try
            {
                using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(ProtectedData.Protect(draft, null, DataProtectionScope.CurrentUser));
            }
            catch (IOException) when (File.Exists(path)) { }
            finally { CryptographicOperations.ZeroMemory(draft); }
        }
        if (new FileInfo(path).Length > 4096) throw new CryptographicException("Invalid vault key size");
        byte[] key = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        if (key.Length != 64) throw new CryptographicException("Invalid vault key");
        return key;
    }

    /// <summary>Creates the vault; on Windows its ACL is limited to the user and SYSTEM, with inheritance off.</summary>
    private void EnsureVault()
    {
        if (Directory.Exists(Blobs) && File.Exists(Path.Combine(_root, ".vault-key.dpapi"))) return;
        Directory.CreateDirectory(Blobs);
        if (!OperatingSystem.IsWindows()) return;
        DirectorySecurity security = new();
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier sid in new[] { WindowsIdentity.GetCurrent().User!, new(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(_root).SetAccessControl(security);
    }

    private static string HashFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return HashStream(fs);
    }

    private static string HashStream(Stream stream)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>Keeps an inner CryptoStream from closing the stream it writes into.</summary>
    private sealed class NonClosing(Stream inner) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
