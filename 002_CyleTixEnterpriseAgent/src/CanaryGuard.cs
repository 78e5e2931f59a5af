using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyleTix.EnterpriseAgent;
/// <summary>What a canary check found: intact, changed or deleted, and where a restore kept the changed bytes.</summary>
public sealed record CanaryReceipt(string Status, string? PreservedChange);

/// <summary>
/// A decoy file (canary.txt) under the root with a snapshot of its bytes (canary.snapshot) and the
/// snapshot's SHA-256 (canary.json). A filesystem watcher reports every change to the decoy through
/// <see cref="Changed"/>. Restore keeps changed bytes aside before putting the snapshot back, and
/// refuses a snapshot whose hash no longer matches.
/// </summary>
public sealed class CanaryGuard : IDisposable
{
    private readonly string _root;
    private readonly FileSystemWatcher _watcher;
    public event Action<CanaryReceipt>? Changed;

    public CanaryGuard(string root)
    {
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        _watcher = new FileSystemWatcher(_root, "canary.txt") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName };
        _watcher.Changed += (_, _) => Report();
        _watcher.Deleted += (_, _) => Report();
        _watcher.Renamed += (_, _) => Report();
        _watcher.EnableRaisingEvents = true;
    }

    private string Canary => Path.Combine(_root, "canary.txt");
    private string Snapshot => Path.Combine(_root, "canary.snapshot");
    private string Manifest => Path.Combine(_root, "canary.json");

    /// <summary>Creates the decoy; an existing decoy is never overwritten (IOException).</summary>
    public CanaryReceipt Deploy()
    {
        var bytes = Encoding.UTF8.GetBytes("CyleTix canary " + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + "\n");
        using (var stream = new FileStream(Canary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes);
        File.WriteAllBytes(Snapshot, bytes);
        File.WriteAllText(Manifest, JsonSerializer.Serialize(new { sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) }));
        return Inspect();
    }

    public CanaryReceipt Inspect()
    {
        if (!File.Exists(Canary)) return new("deleted", null);
        return new(File.ReadAllBytes(Canary).AsSpan().SequenceEqual(Trusted()) ? "intact" : "changed", null);
    }

    /// <summary>Puts the snapshot back; changed bytes are moved to canary.changed-&lt;utc&gt;.txt first.</summary>
    public CanaryReceipt Restore()
    {
        var snapshot = Trusted();
        string? preserved = null;
        if (File.Exists(Canary) && !File.ReadAllBytes(Canary).AsSpan().SequenceEqual(snapshot))
        {
            preserved = Path.Combine(_root, "canary.changed-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + ".txt");
            File.Move(Canary, preserved);
        }
        File.WriteAllBytes(Canary, snapshot);
        var receipt = Inspect();
        return receipt with { PreservedChange = preserved };
    }

    /// <summary>The snapshot bytes, only while they still hash to the value recorded at deployment.</summary>
    private byte[] Trusted()
    {
        var expected = JsonDocument.Parse(File.ReadAllText(Manifest)).RootElement.GetProperty("sha256").GetString();
        var snapshot = File.ReadAllBytes(Snapshot);
        if (Convert.ToHexStringLower(SHA256.HashData(snapshot)) != expected) throw new CryptographicException("canary snapshot altered");
        return snapshot;
    }

    private void Report()
    {
        try { Changed?.Invoke(Inspect()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    public void Dispose() => _watcher.Dispose();
}
