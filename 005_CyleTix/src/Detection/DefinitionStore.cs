namespace CyleTix.Detection;

using System.Globalization;
using System.Security.Cryptography;

/// <summary>
/// The installed first-party definition package. installed.pavdefs holds the signed envelope in
/// use, previous.pavdefs the one it replaced, and recovery.json the last rollback, if any.
/// </summary>
public sealed class DefinitionStore
{
    /// <summary>
    /// The engine version packages are checked against, the same one the loader and feed use.
    /// </summary>
    public static readonly Version EngineVersion = new(1, 0, 2);
    readonly string _root, _publicKey, _yaraTools;
    string Installed => Path.Combine(_root, "installed.pavdefs");
    string Previous => Path.Combine(_root, "previous.pavdefs");
    string Recovery => Path.Combine(_root, "recovery.json");

    public DefinitionStore(string root, string publicKeyPem, string yaraToolsDir)
    {
        _root = root;
        _publicKey = publicKeyPem;
        _yaraTools = yaraToolsDir;
    }

    /// <summary>
    /// Verifies the envelope against the key and the installed sequence, so a lower sequence is
    /// refused, and refuses an expired package. A newer package moves the current one to
    /// previous.pavdefs; an equal one is reinstalled in place.
    /// </summary>
    public void Install(byte[] envelope, DateTimeOffset now)
    {
        long installedSequence = 0;
        if (File.Exists(Installed))
        {
            try { installedSequence = PackageVerifier.Verify(File.ReadAllBytes(Installed), _publicKey, 0, EngineVersion, now).Sequence; }
            catch (Exception e) when (e is InvalidDataException or FormatException or CryptographicException) { installedSequence = 0; }
        }
        var package = PackageVerifier.Verify(envelope, _publicKey, installedSequence, EngineVersion, now);
        if (now >= package.Expires) throw new InvalidDataException("Definition package expired");
        Directory.CreateDirectory(_root);
        if (package.Sequence > installedSequence && File.Exists(Installed))
        {
            File.Copy(Installed, Previous, true);
            File.Delete(Recovery);
        }
        // Written beside the target and moved over it, so a reader never sees half a package.
        string temporary = Installed + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, envelope);
        File.Move(temporary, Installed, true);
    }

    /// <summary>
    /// Opens the installed package. When it no longer verifies or has expired, the previous
    /// package is restored in its place and the rollback is recorded; when that fails too the
    /// error of the installed package is thrown.
    /// </summary>
    public DetectionSession Open(DateTimeOffset now, string? scratchRoot = null)
    {
        // Scratch space for YARA and archive members defaults to the loader's own cache root.
        string scratch = scratchRoot ?? Environment.GetEnvironmentVariable("CYLETIX_PAV_CACHE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix", "PavCache");
        try { return new DetectionSession(Load(Installed, now), _yaraTools, scratch, ReadRecovery()); }
        catch (Exception e) when (e is InvalidDataException or FormatException or CryptographicException or IOException)
        {
            if (!File.Exists(Previous)) throw;
            DefinitionPackage package;
            try { package = Load(Previous, now); }
            catch (Exception) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw(); throw; }
            File.Copy(Previous, Installed, true);
            var recovery = new FreshnessSnapshot { RecoveryState = "RolledBack", RollbackReason = Reason(e), RollbackTime = now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) };
            File.WriteAllText(Recovery, DefinitionFreshness.ToWire(recovery));
            return new DetectionSession(package, _yaraTools, scratch, recovery);
        }
    }

    /// <summary>
    /// Freshness of the installed package without opening it: its signature is checked, but not
    /// its expiry, so an expired package reads as Stale. Anything unreadable reads as Unavailable.
    /// </summary>
    public FreshnessSnapshot ReadFreshness(DateTimeOffset now)
    {
        FreshnessSnapshot snapshot;
        try { snapshot = DetectionSession.Evaluate(PackageVerifier.Verify(File.ReadAllBytes(Installed), _publicKey, 0, EngineVersion, now), now); }
        catch (Exception e) when (e is InvalidDataException or FormatException or CryptographicException or IOException or UnauthorizedAccessException) { snapshot = new FreshnessSnapshot(); }
        return DetectionSession.WithRecovery(snapshot, ReadRecovery());
    }

    DefinitionPackage Load(string path, DateTimeOffset now)
    {
        var package = PackageVerifier.Verify(File.ReadAllBytes(path), _publicKey, 0, EngineVersion, now);
        if (now >= package.Expires) throw new InvalidDataException("Definition package expired");
        return package;
    }

    FreshnessSnapshot? ReadRecovery()
    {
        try { return File.Exists(Recovery) ? DefinitionFreshness.FromWire(File.ReadAllText(Recovery)) : null; }
        catch (IOException) { return null; }
    }

    static string Reason(Exception e) =>
        e is FileNotFoundException ? "missing"
        : e is CryptographicException || e.Message.Contains("signature", StringComparison.OrdinalIgnoreCase) ? "bad_signature"
        : e.Message.Contains("expired", StringComparison.OrdinalIgnoreCase) ? "expired"
        : "corrupt";
}

/// <summary>
/// One opened package: exact SHA-256 indicators, revocations and YARA rules. Archives are opened
/// by ArchiveScanner and every member is scanned the same way.
/// </summary>
public sealed class DetectionSession : IDisposable
{
    readonly DefinitionPackage _package;
    readonly Dictionary<string, Indicator> _hashes = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _revoked = new(StringComparer.OrdinalIgnoreCase);
    readonly YaraProvider _yara;
    readonly string _scratch;
    readonly FreshnessSnapshot? _recovery;

    internal DetectionSession(DefinitionPackage package, string yaraTools, string scratchRoot, FreshnessSnapshot? recovery)
    {
        _package = package;
        _scratch = scratchRoot;
        _recovery = recovery;
        foreach (var indicator in package.Hashes) _hashes[indicator.Sha256] = indicator;
        foreach (var hash in package.RevokedHashes) _revoked.Add(hash);
        _yara = new YaraProvider(package.Rules, yaraTools, scratchRoot);
    }

    /// <summary>
    /// An indicator counts only between its FirstSeen and Expires times; a revoked hash never
    /// counts.
    /// </summary>
    public DetectionResult Scan(string path, DateTimeOffset now) => ArchiveScanner.Scan(path, _scratch, file =>
    {
        var hits = new List<DetectionHit>();
        string digest;
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) digest = Convert.ToHexString(SHA256.HashData(stream));
        if (_revoked.Contains(digest)) return new DetectionResult(hits);
        if (_hashes.TryGetValue(digest, out var indicator) && indicator.FirstSeen <= now && now < indicator.Expires) hits.Add(new DetectionHit(indicator.Id, _package.Sequence));
        foreach (var rule in _yara.ScanFile(file)) hits.Add(new DetectionHit(rule, _package.Sequence));
        return new DetectionResult(hits);
    });

    public FreshnessSnapshot Freshness(DateTimeOffset now) => WithRecovery(Evaluate(_package, now), _recovery);

    internal static FreshnessSnapshot Evaluate(DefinitionPackage package, DateTimeOffset now)
    {
        var snapshot = DefinitionFreshness.Evaluate(true, package.Created, package.Source, package.Expires, now);
        snapshot.Ring = package.Ring;
        return snapshot;
    }

    internal static FreshnessSnapshot WithRecovery(FreshnessSnapshot snapshot, FreshnessSnapshot? recovery)
    {
        if (recovery is null) return snapshot;
        snapshot.RecoveryState = recovery.RecoveryState;
        snapshot.RollbackReason = recovery.RollbackReason;
        snapshot.RollbackTime = recovery.RollbackTime;
        return snapshot;
    }

    public void Dispose() => _yara.Dispose();
}

public sealed class DetectionResult
{
    public DetectionResult(List<DetectionHit> hits) => Hits = hits;
    public IReadOnlyList<DetectionHit> Hits { get; }
    public bool Detected => Hits.Count != 0;
    /// <summary>
    /// The distinct hit IDs in order, comma separated; empty when nothing was found.
    /// </summary>
    public string Display => string.Join(", ", Hits.Select(h => h.Id).Distinct());
}

public sealed record DetectionHit(string Id, long PackageSequence);
