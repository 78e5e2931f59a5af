// STAND-IN for the vendor's definitions build: makes a signed .pav set (core, malware, yara,
// heuristics, network, pav.set) and the feed files PavFeedClient requires from a list of
// SHA-256/MD5 hashes, with the project's own PackageVerifier.Sign and PavFile.Write. No YARA rules.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyleTix.Detection;

namespace CyleTix.DefinitionsFeed;

public sealed class DefinitionSetBuilder
{
    public long Sequence { get; set; } = 1;
    public string? BaseVersion { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public TimeSpan Lifetime { get; set; } = TimeSpan.FromDays(365);
    public bool AutoUpdate { get; set; } = true;

    /// <summary>(hash, name) pairs: 64 hex digits are SHA-256, 32 are MD5. Names are optional.</summary>
    public List<(string Hash, string Name)> Hashes { get; } = new();

    public static string DefaultKeyPath => Path.Combine(AppContext.BaseDirectory, "signing-private.pem");

    /// <summary>Reads "hash [name]" lines; blank lines and lines starting with '#' are skipped.</summary>
    public void AddHashList(string path)
    {
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            Hashes.Add((parts[0], parts.Length > 1 ? parts[1].Trim() : ""));
        }
    }

    public void Build(string outputDirectory, string privateKeyPath)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(privateKeyPath));
        Build(outputDirectory, key);
    }

    public void Build(string outputDirectory, ECDsa key)
    {
        var sha256 = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var md5 = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (hash, name) in Hashes)
        {
            string h = hash.ToUpperInvariant();
            if (Regex.IsMatch(h, @"\A[0-9A-F]{64}\z")) sha256[h] = name.Length > 0 ? name : "CyleTix_Test_" + h[..12];
            else if (Regex.IsMatch(h, @"\A[0-9A-F]{32}\z")) md5.Add(h);
            else throw new InvalidDataException("Not a SHA-256 or MD5 hash: " + hash);
        }
        if (sha256.Count == 0) throw new InvalidDataException("At least one SHA-256 hash is needed for the signed core package");
        var created = Created.ToUniversalTime();
        created = new DateTimeOffset(created.Ticks - created.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        var expires = created + Lifetime;
        string version = BaseVersion ?? "1.0." + Sequence.ToString(CultureInfo.InvariantCulture);
        Directory.CreateDirectory(outputDirectory);

        // core: the signed first-party package with every SHA-256 as an approved indicator.
        var package = new DefinitionPackage
        {
            Schema = 1, Sequence = Sequence, RollbackTarget = Sequence - 1, Ring = "stable",
            Source = "CyleTix definitions stand-in", Licence = "CyleTix-Owned", MinimumEngineVersion = "1.0.2",
            Created = created, Expires = expires,
            Hashes = sha256.Select(p => new Indicator(p.Value, p.Key, "CyleTix definitions stand-in", "CyleTix-Owned",
                created, expires, "approved", "Test sample made for this project")).ToList(),
            Rules = new List<SourceRule>(), RevokedHashes = new List<string>()
        };
        byte[] envelope = PackageVerifier.Sign(package, key);
        Base(outputDirectory, "core", "cyletix-pavdefs1", envelope, package.Hashes.Count, version, created, expires, key);

        // malware: the PMS1 tables, SHA-256 then MD5, each sorted; no AVI4 records, no allowlist.
        using (var payload = new MemoryStream())
        {
            Span<byte> count = stackalloc byte[4];
            payload.Write("PMS1"u8);
            foreach (int n in new[] { sha256.Count, md5.Count, 0, 0 }) { BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)n); payload.Write(count); }
            foreach (string h in sha256.Keys) payload.Write(Convert.FromHexString(h));
            foreach (string h in md5) payload.Write(Convert.FromHexString(h));
            Base(outputDirectory, "malware", "cyletix-pav-multi1", payload.ToArray(), sha256.Count + md5.Count, version, created, expires, key);
        }
        Base(outputDirectory, "yara", "cyletix-pav-yara1", DefinitionJson.Write(new List<SourceRule>()), 0, version, created, expires, key);
        Base(outputDirectory, "heuristics", "cyletix-pav-json1", Encoding.UTF8.GetBytes("[]"), 0, version, created, expires, key);
        Base(outputDirectory, "network", "cyletix-pav-json1", Encoding.UTF8.GetBytes("[]"), 0, version, created, expires, key);

        string[] bases = ["core.pav", "malware.pav", "yara.pav", "heuristics.pav", "network.pav"];
        Text(outputDirectory, "pav.set", "# CyleTix PAV1 definition set " + version + "\n" + string.Join("\n", bases) + "\n");
        Text(outputDirectory, "pavbases.sha256", string.Concat(bases.Select(b => Sha256(Path.Combine(outputDirectory, b)) + "  " + b + "\n")));
        File.WriteAllBytes(Path.Combine(outputDirectory, "pav-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(new
        {
            baseVersion = version, sequence = Sequence, created = created.ToString("O", CultureInfo.InvariantCulture),
            bases = bases.Select(b => new { name = b, sha256 = Sha256(Path.Combine(outputDirectory, b)) })
        }));
        File.WriteAllBytes(Path.Combine(outputDirectory, "installed.pavdefs"), envelope);
        Text(outputDirectory, "threat-feed.sha256", "# CyleTix threat feed: SHA-256\n" + string.Concat(sha256.Keys.Select(h => h.ToLowerInvariant() + "\n")));
        Text(outputDirectory, "threat-feed.yara", "// CyleTix threat feed: no YARA rules in this set\n");
        Text(outputDirectory, "threat-feed-urls.txt", "# CyleTix threat feed: URLs (none in this set)\n");
        Text(outputDirectory, "threat-feed-ips.txt", "# CyleTix threat feed: IP addresses (none in this set)\n");
        Text(outputDirectory, "cyletix-hashes-v1.txt", "# CyleTix SHA256 Rules v1\n" + string.Concat(sha256.Select(p => p.Key.ToLowerInvariant() + "\tCyleTix.Hash." + p.Value + "\n")));
        WriteManifest(outputDirectory, key);
    }

    /// <summary>manifest.json lists every file PavFeedClient requires with its size and SHA-256; manifest.sig is its P1363 signature in Base64.</summary>
    public void WriteManifest(string directory, ECDsa key)
    {
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            autoUpdate = AutoUpdate,
            sequence = Sequence,
            baseVersion = BaseVersion ?? "1.0." + Sequence.ToString(CultureInfo.InvariantCulture),
            files = PavFeedClient.Required.Select(name => new { name, size = new FileInfo(Path.Combine(directory, name)).Length, sha256 = Sha256(Path.Combine(directory, name)) })
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllBytes(Path.Combine(directory, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(directory, "manifest.sig"), Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) + "\n");
    }

    static void Base(string directory, string category, string format, byte[] payload, int records, string version, DateTimeOffset created, DateTimeOffset expires, ECDsa key) =>
        PavFile.Write(Path.Combine(directory, category + ".pav"),
            new PavHeader("PAV1", format, version, created.ToString("O", CultureInfo.InvariantCulture), expires.ToString("O", CultureInfo.InvariantCulture), category, records, "", ""),
            payload, key);

    static void Text(string directory, string name, string content) => File.WriteAllText(Path.Combine(directory, name), content, new UTF8Encoding(false));

    static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
}
