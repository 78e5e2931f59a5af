/*
 * Exercises QuarantineVaultProvider in its own vault folder under a fresh temp directory for each
 * test. It covers quarantine with removal, restore, delete, empty, removal queued for restart, and
 * opening a plaintext vault. Blobs, the index and the pending-removal queue are checked on disk
 * for the Marker prefix. Flipped bytes in a blob or in the index must make the vault refuse to
 * restore or change anything. One test sets CYLETIX_DATA_DIR so that RansomwareRollbackManager's
 * default vault lands inside the test directory, and restores the variable in finally.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui;

/// <summary>The GUI's quarantine vault, driven the way the scan, vault and shield screens drive it.</summary>
[Collection(GuiDataDir.Name)]
public class QuarantineVaultTests
{
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("PAVQ1");

    /// <summary>
    /// Returns the temp directory, the vault root path (not created here) and a sample file holding
    /// the given content.
    /// </summary>
    static (string Dir, string Vault, string File) Fixture(string content = "stand-in for a detected file (harmless)")
    {
        var dir = Path.Combine(Path.GetTempPath(), "gui-vault-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "detected-sample.txt");
        File.WriteAllText(file, content);
        return (dir, Path.Combine(dir, "vault"), file);
    }

    [Fact]
    public void QuarantinedFileIsRemovedStoredEncryptedAndRestoredOnce()
    {
        var (_, root, file) = Fixture();
        var original = File.ReadAllBytes(file);
        var vault = new QuarantineVaultProvider(root);

        var act = vault.QuarantineAndRemove(file, "EICAR-Test-File", "SIGNATURE", "scan-1");
        Assert.Equal(QuarantineOutcome.Quarantined, act.Outcome);
        Assert.False(File.Exists(file));
        var record = Assert.Single(vault.List());
        Assert.Equal(act.Record, record);
        Assert.Equal(file, record.OriginalPath);
        // ComputeStoredSha256 must read the stored copy back to the original bytes. Its result is
        // compared with Convert.ToHexString's uppercase hex.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(original)), vault.ComputeStoredSha256(record.Id));
        var blob = File.ReadAllBytes(Path.Combine(root, "blobs", record.Id + ".bin"));
        // The blob starts with Marker and must not contain the sample's text, so the content is
        // not stored readable.
        Assert.True(blob.AsSpan().StartsWith(Marker));
        Assert.DoesNotContain("detected file", Encoding.ASCII.GetString(blob));
        Assert.True(File.ReadAllBytes(Path.Combine(root, "index.json")).AsSpan().StartsWith(Marker));

        // A re-scan of the removed path is resolved, not a failure.
        Assert.Equal(QuarantineOutcome.AlreadyRemoved, vault.QuarantineAndRemove(file, "EICAR-Test-File", "SIGNATURE", "scan-2").Outcome);

        // Restore writes the bytes back, removes the record from Count and deletes the blob.
        Assert.True(vault.Restore(record.Id));
        Assert.Equal(original, File.ReadAllBytes(file));
        Assert.Equal(0, vault.Count);
        Assert.False(File.Exists(Path.Combine(root, "blobs", record.Id + ".bin")));
        // The restored file is gone again: the item still restores only once, and its record is deleted on request.
        File.Delete(file);
        // Restore is refused the second time. Delete then returns true once and false on the next
        // call, although Count already reads 0.
        Assert.False(vault.Restore(record.Id));
        Assert.True(vault.Delete(record.Id));
        Assert.False(vault.Delete(record.Id));
    }

    [Fact]
    public void RansomwareRollbackQuarantinesTheAttackerIntoTheUserVault()
    {
        var (dir, _, attacker) = Fixture("synthetic encryptor stand-in (harmless)");
        var previous = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", Path.Combine(dir, "data"));
        try
        {
            // The snapshot folder is given explicitly, but the vault is the default one, which
            // follows CYLETIX_DATA_DIR to dir/data/vault.
            var rollback = new RansomwareRollbackManager(Path.Combine(dir, "snapshots"));
            // An empty list of files to restore gives 0, while the given file is still moved into
            // the vault under a fixed detection name.
            Assert.Equal(0, rollback.QuarantineAndRestore(attacker, Array.Empty<string>()));
            Assert.False(File.Exists(attacker));
            var record = Assert.Single(new QuarantineVaultProvider().List());
            Assert.Equal(attacker, record.OriginalPath);
            Assert.Equal("CyleTix.PAV.Ransomware", record.DetectionName);
            Assert.True(File.Exists(Path.Combine(dir, "data", "vault", "blobs", record.Id + ".bin")));
        }
        finally { Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", previous); }
    }

    [Fact]
    public void QuarantineRefusesBlankLockedAndInVaultPaths()
    {
        var (dir, root, file) = Fixture();
        var vault = new QuarantineVaultProvider(root);
        // A blank path is Skipped, and a path with no file is AlreadyRemoved rather than Failed.
        Assert.Equal(QuarantineOutcome.Skipped, vault.QuarantineAndRemove("  ", "x", "SIGNATURE", "t").Outcome);
        Assert.Equal(QuarantineOutcome.AlreadyRemoved, vault.QuarantineAndRemove(Path.Combine(dir, "gone.txt"), "x", "SIGNATURE", "t").Outcome);

        // Unreadable (exclusively held): Failed with a reason, the original kept, nothing stored.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // The FileShare.None handle keeps the vault from reading the file, so the call fails
            // with a reason and produces no record.
            var failed = vault.QuarantineAndRemove(file, "x", "SIGNATURE", "t");
            Assert.Equal(QuarantineOutcome.Failed, failed.Outcome);
            Assert.NotEmpty(failed.Reason);
            Assert.Null(failed.Record);
        }
        Assert.True(File.Exists(file));
        Assert.Equal(0, vault.Count);

        // Quarantine without removal keeps the original and returns a record. Its blob path is
        // then offered back, and a path inside the vault is Skipped and left in place.
        var stored = vault.Quarantine(file, "x", "MANUAL", "manual")!;
        var blob = Path.Combine(root, "blobs", stored.Id + ".bin");
        Assert.Equal(QuarantineOutcome.Skipped, vault.QuarantineAndRemove(blob, "x", "SIGNATURE", "t").Outcome);
        Assert.True(File.Exists(blob));
    }

    [Fact]
    public void RestoreRefusesToOverwriteAndRefusesAlteredContent()
    {
        var (_, root, file) = Fixture();
        var vault = new QuarantineVaultProvider(root);
        var rec = vault.Quarantine(file, "Manually added", "MANUAL", "manual")!;
        // Quarantine alone keeps the original, so restore must refuse to overwrite it.
        Assert.True(File.Exists(file));
        // Refused because a file still sits at the original path.
        Assert.False(vault.Restore(rec.Id));

        File.Delete(file);
        var blob = Path.Combine(root, "blobs", rec.Id + ".bin");
        var bytes = File.ReadAllBytes(blob);
        // Flips one bit 40 bytes from the end of the blob. Restore must then fail and write
        // nothing, ComputeStoredSha256 throws IOException, and the record stays.
        bytes[bytes.Length - 40] ^= 1;
        File.WriteAllBytes(blob, bytes);
        Assert.False(vault.Restore(rec.Id));
        Assert.False(File.Exists(file));
        Assert.Throws<IOException>(() => vault.ComputeStoredSha256(rec.Id));
        Assert.Equal(1, vault.Count);
    }

    [Fact]
    public void DeleteAndEmptyRemoveRecordsAndStoredCopies()
    {
        var (dir, root, file) = Fixture();
        var vault = new QuarantineVaultProvider(root);
        var second = Path.Combine(dir, "second.txt");
        File.WriteAllText(second, "another harmless sample");
        var a = vault.QuarantineAndRemove(file, "A", "SIGNATURE", "t").Record!;
        var b = vault.QuarantineAndRemove(second, "B", "SIGNATURE", "t").Record!;
        Assert.Equal(2, vault.Count);

        Assert.True(vault.Delete(a.Id));
        Assert.False(vault.Delete(a.Id));
        Assert.False(File.Exists(Path.Combine(root, "blobs", a.Id + ".bin")));
        Assert.Equal(b.Id, Assert.Single(vault.List()).Id);

        // Empty removes every record and blob without bringing either original back.
        vault.Empty();
        Assert.Equal(0, vault.Count);
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "blobs")));
        Assert.False(File.Exists(file) || File.Exists(second));
    }

    [Fact]
    public void TamperedIndexListsNothingAndRefusesEveryChange()
    {
        var (dir, root, file) = Fixture();
        var vault = new QuarantineVaultProvider(root);
        var rec = vault.QuarantineAndRemove(file, "A", "SIGNATURE", "t").Record!;
        var index = Path.Combine(root, "index.json");
        var bytes = File.ReadAllBytes(index);
        // Flips one bit in the last byte of the sealed index. From then on the vault reads as
        // empty and refuses restore, delete, empty and new quarantines, leaving the index bytes
        // exactly as they were tampered.
        bytes[bytes.Length - 1] ^= 1;
        File.WriteAllBytes(index, bytes);

        Assert.Equal(0, vault.Count);
        Assert.False(vault.Restore(rec.Id));
        Assert.False(vault.Delete(rec.Id));
        vault.Empty();
        Assert.True(File.Exists(Path.Combine(root, "blobs", rec.Id + ".bin")));
        var other = Path.Combine(dir, "other.txt");
        File.WriteAllText(other, "x");
        // The new quarantine fails and the file stays in place, because the unreadable index is
        // never rewritten.
        Assert.Equal(QuarantineOutcome.Failed, vault.QuarantineAndRemove(other, "B", "SIGNATURE", "t").Outcome);
        Assert.True(File.Exists(other));
        Assert.Equal(bytes, File.ReadAllBytes(index));
    }

    [Fact]
    public void RestartQueueRemovesOnlyUnchangedCapturedOriginals()
    {
        var (dir, root, file) = Fixture();
        var vault = new QuarantineVaultProvider(root);
        var changed = Path.Combine(dir, "changed.txt");
        File.WriteAllText(changed, "captured bytes");

        // QuarantineForRestart stores a copy, leaves the file in place and queues it. The queue
        // file also starts with Marker.
        Assert.Equal(QuarantineOutcome.PendingRemoval, vault.QuarantineForRestart(file, "A", "SIGNATURE", "t").Outcome);
        Assert.Equal(QuarantineOutcome.PendingRemoval, vault.QuarantineForRestart(changed, "B", "SIGNATURE", "t").Outcome);
        Assert.True(File.Exists(file));
        Assert.Equal(2, vault.PendingRemovalCount);
        Assert.True(File.ReadAllBytes(Path.Combine(root, "pending-removal.json")).AsSpan().StartsWith(Marker));

        // A path never captured is not queued.
        var unowned = Path.Combine(dir, "unowned.txt");
        File.WriteAllText(unowned, "keep");
        // unowned was never captured, so enqueueing it leaves the count at 2.
        vault.EnqueuePendingRemoval(unowned);
        Assert.Equal(2, vault.PendingRemovalCount);

        // changed is overwritten after capture. Processing removes only file, whose bytes still
        // match, and returns 1. The queue then empties, and the replaced file survives.
        File.WriteAllText(changed, "replacement clean bytes");
        Assert.Equal(1, vault.ProcessPendingRemovals());
        Assert.False(File.Exists(file));
        Assert.Equal("replacement clean bytes", File.ReadAllText(changed));
        Assert.Equal(0, vault.PendingRemovalCount);
        Assert.True(File.Exists(unowned));
    }

    [Fact]
    public void PlaintextVaultOfTheEarlierLayoutIsSealedAndKept()
    {
        // The layout EngineeringReadinessSelfTests writes: index.json and blobs/<id>.bin/.json in plain text.
        var (dir, root, _) = Fixture();
        // Builds the earlier layout by hand: plain blobs, a plain JSON index with two records, and
        // a per-record JSON for the first record only.
        var blobs = Path.Combine(root, "blobs");
        Directory.CreateDirectory(blobs);
        var plain = Encoding.UTF8.GetBytes("Harmless legacy migration fixture");
        var restore = Path.Combine(dir, "legacy-restore.txt");
        var id = Guid.NewGuid().ToString("N");
        var record = new VaultRecord(id, restore, "legacy-restore.txt", plain.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(plain)), "synthetic", "TEST", DateTime.UtcNow, "migration", "quarantined");
        // Copies the record under a new Id and path. Its blob below will not match the copied hash
        // or size.
        var forged = record with { Id = Guid.NewGuid().ToString("N"), OriginalPath = Path.Combine(dir, "forged.txt") };
        File.WriteAllBytes(Path.Combine(blobs, id + ".bin"), plain);
        File.WriteAllBytes(Path.Combine(blobs, forged.Id + ".bin"), Encoding.UTF8.GetBytes("bytes that do not match the record"));
        File.WriteAllText(Path.Combine(root, "index.json"), JsonSerializer.Serialize(new[] { record, forged }));
        File.WriteAllText(Path.Combine(blobs, id + ".json"), JsonSerializer.Serialize(record));

        // Opening the vault lists only the matching record and rewrites the index, its blob and
        // its JSON with the Marker prefix. Restore then returns the original plain bytes.
        var vault = new QuarantineVaultProvider(root);
        Assert.Equal(id, Assert.Single(vault.List()).Id);
        foreach (var p in new[] { Path.Combine(root, "index.json"), Path.Combine(blobs, id + ".bin"), Path.Combine(blobs, id + ".json") })
            Assert.True(File.ReadAllBytes(p).AsSpan().StartsWith(Marker), p);
        Assert.True(vault.Restore(id));
        Assert.Equal(plain, File.ReadAllBytes(restore));
    }
}
