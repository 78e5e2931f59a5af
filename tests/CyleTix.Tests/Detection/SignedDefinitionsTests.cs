#if NETFRAMEWORK
extern alias cyletix;
#endif
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CyleTix.Detection;
using CyleTixEngineHost;

namespace CyleTix.Tests.Detection;
#if NETFRAMEWORK
// On net48 every assembly compiles its own compat ECDsa; the library's methods take the library's.
using ECDsa = cyletix::CyleTix.Compat.ECDsa;
#endif

/// <summary>
/// The signed forms: .pav files, definition sets as the engine host loads them, and the
/// first-party definition store. The set test signs with the stand-in feed's key, whose public
/// half is the library's embedded trusted key.
/// </summary>
public sealed class SignedDefinitionsTests : IDisposable
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    readonly string _root = Path.Combine(Path.GetTempPath(), "cyletix-defs-" + Guid.NewGuid().ToString("N"));

    public SignedDefinitionsTests() => Directory.CreateDirectory(_root);
    public void Dispose() => Directory.Delete(_root, true);

    static ECDsa FeedKey()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "stubs", "definitions-feed", "signing-private.pem"))) dir = dir.Parent;
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(dir!.FullName, "stubs", "definitions-feed", "signing-private.pem")));
        return key;
    }

    static string Sha(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    static PavHeader Header(string category, string format, int records, DateTimeOffset created, DateTimeOffset expires) =>
        new("PAV1", format, "2026.12.14.1", created.ToString("O"), expires.ToString("O"), category, records, "", "");

    string WriteFile(string name, byte[] content)
    {
        string path = Path.Combine(_root, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void Pav_file_reads_back_only_with_its_key_unaltered_and_unexpired()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        string path = Path.Combine(_root, "network.pav");
        byte[] payload = Encoding.UTF8.GetBytes("[\"bad.example\"]");
        PavFile.Write(path, Header("network", "json", 1, Now.AddHours(-1), Now.AddDays(7)), payload, key);

        var (header, read) = PavFile.Read(path, pem, Now);
        Assert.Equal(("network", 1, "2026.12.14.1"), (header.Category, header.RecordCount, header.Version));
        Assert.Equal(payload, read);

        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => PavFile.Read(path, other.ExportSubjectPublicKeyInfoPem(), Now)).Message);
        Assert.Contains("expired", Assert.Throws<InvalidDataException>(() => PavFile.Read(path, pem, Now.AddDays(7))).Message);
        byte[] bytes = File.ReadAllBytes(path);
        bytes[bytes.Length - 70] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => PavFile.Read(path, pem, Now)).Message);
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("PAV0 not a base"));
        Assert.Throws<InvalidDataException>(() => PavFile.Read(path, pem, Now));
    }

    [Fact]
    public void Definition_set_signed_with_the_feed_key_loads_and_scans()
    {
        using var key = FeedKey();
        byte[] coreSample = Encoding.ASCII.GetBytes("CYLETIX CORE HASH FIXTURE"), binarySample = Encoding.ASCII.GetBytes("CYLETIX PMS1 SHA FIXTURE"), md5Sample = Encoding.ASCII.GetBytes("CYLETIX PMS1 MD5 FIXTURE");
        DateTimeOffset created = Now.AddHours(-1), expires = Now.AddDays(30);
        var package = new DefinitionPackage
        {
            Schema = 1, Sequence = 1, RollbackTarget = 0, Ring = "stable", Source = "CyleTix test feed", Licence = "CyleTix-Owned", MinimumEngineVersion = "1.0.2",
            Created = created, Expires = expires,
            Hashes = { new Indicator("Test_Core_1", Sha(coreSample), "CyleTix test feed", "CyleTix-Owned", created.AddDays(-1), expires, "approved", "made for this test") }
        };
        var set = Directory.CreateDirectory(Path.Combine(_root, "set")).FullName;
        PavFile.Write(Path.Combine(set, "core.pav"), Header("core", "envelope", 1, created, expires), PackageVerifier.Sign(package, key), key);
        var pms = new byte[20 + 32 + 16];
        "PMS1"u8.CopyTo(pms);
        pms[4] = 1;
        pms[8] = 1;
        SHA256.HashData(binarySample).CopyTo(pms, 20);
        MD5.HashData(md5Sample).CopyTo(pms, 52);
        PavFile.Write(Path.Combine(set, "malware.pav"), Header("malware", "cyletix-pav-multi1", 2, created, expires), pms, key);
        foreach (var category in new[] { "yara", "heuristics", "network" })
            PavFile.Write(Path.Combine(set, category + ".pav"), Header(category, "json", 0, created, expires), "[]"u8.ToArray(), key);

        string? cache = Environment.GetEnvironmentVariable("CYLETIX_PAV_CACHE");
        Environment.SetEnvironmentVariable("CYLETIX_PAV_CACHE", Path.Combine(_root, "cache"));
        try
        {
            using var loaded = PavDatabaseLoader.Load(set);
            Assert.Equal((5, 3, "2026.12.14.1"), (loaded.BaseCount, loaded.TotalRecords, loaded.Version));
            Assert.Equal("CyleTix.PAV.SHA256", loaded.Scan(WriteFile("core.bin", coreSample)));
            Assert.Equal("CyleTix.PAV.SHA256", loaded.Scan(WriteFile("binary.bin", binarySample)));
            Assert.Equal("CyleTix.PAV.MD5", loaded.Scan(WriteFile("md5.bin", md5Sample)));
            Assert.Null(loaded.Scan(WriteFile("clean.txt", Encoding.ASCII.GetBytes("nothing to see"))));
        }
        finally { Environment.SetEnvironmentVariable("CYLETIX_PAV_CACHE", cache); }
    }

    static DefinitionPackage Package(long sequence, string sha, DateTimeOffset expires) => new()
    {
        Schema = 2, Sequence = sequence, RollbackTarget = sequence - 1, Ring = "canary", Source = "CyleTix test feed", Licence = "CyleTix-Owned", MinimumEngineVersion = "1.0.0",
        Created = Now.AddHours(-1), Expires = expires,
        Hashes = { new Indicator("Test_Store_" + sequence, sha, "CyleTix test feed", "CyleTix-Owned", Now.AddDays(-1), Now.AddDays(30), "approved", "made for this test") }
    };

    [Fact]
    public void Store_installs_opens_and_scans_files_and_archive_members()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] sample = Encoding.ASCII.GetBytes("CYLETIX STORE FIXTURE");
        var store = new DefinitionStore(Path.Combine(_root, "store"), key.ExportSubjectPublicKeyInfoPem(), Path.Combine(_root, "yara-tools"));
        store.Install(PackageVerifier.Sign(Package(3, Sha(sample), Now.AddDays(30)), key), Now);
        using var session = store.Open(Now, Path.Combine(_root, "scratch"));
        var hit = session.Scan(WriteFile("sample.bin", sample), Now);
        Assert.True(hit.Detected);
        Assert.Equal(new DetectionHit("Test_Store_3", 3), hit.Hits[0]);
        Assert.Equal("Test_Store_3", hit.Display);
        string zip = Path.Combine(_root, "sample.zip");
        using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("inner/sample.bin").Open()) entry.Write(sample);
        Assert.True(session.Scan(zip, Now).Detected);
        Assert.False(session.Scan(WriteFile("clean.bin", Encoding.ASCII.GetBytes("clean")), Now).Detected);
        // The indicator counts only until it expires.
        Assert.False(session.Scan(Path.Combine(_root, "sample.bin"), Now.AddDays(31)).Detected);
        var freshness = session.Freshness(Now);
        Assert.Equal(("Fresh", "canary", "Healthy", ""), (freshness.State, freshness.Ring, freshness.RecoveryState, freshness.RollbackReason));
    }

    [Fact]
    public void Store_refuses_rollback_and_expiry_and_recovers_from_a_damaged_package()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string root = Path.Combine(_root, "store");
        var store = new DefinitionStore(root, key.ExportSubjectPublicKeyInfoPem(), Path.Combine(_root, "yara-tools"));
        Assert.Equal("Unavailable", store.ReadFreshness(Now).State);
        string sha = Sha(Encoding.ASCII.GetBytes("x"));
        store.Install(PackageVerifier.Sign(Package(2, sha, Now.AddDays(30)), key), Now);
        store.Install(PackageVerifier.Sign(Package(3, sha, Now.AddDays(30)), key), Now);
        Assert.Throws<InvalidDataException>(() => store.Install(PackageVerifier.Sign(Package(1, sha, Now.AddDays(30)), key), Now));
        Assert.Throws<InvalidDataException>(() => store.Install(PackageVerifier.Sign(Package(4, sha, Now.AddMinutes(-1)), key), Now));
        Assert.Equal("Fresh", store.ReadFreshness(Now).State);

        // A damaged installed package rolls back to the one it replaced, and says so.
        string installed = Path.Combine(root, "installed.pavdefs");
        var envelope = DefinitionJson.Read<SignedEnvelope>(File.ReadAllBytes(installed));
        var signature = Convert.FromBase64String(envelope.Signature);
        signature[0] ^= 1;
        File.WriteAllBytes(installed, DefinitionJson.Write(envelope with { Signature = Convert.ToBase64String(signature) }));
        using (var session = store.Open(Now, Path.Combine(_root, "scratch")))
        {
            var freshness = session.Freshness(Now);
            Assert.Equal(("RolledBack", "bad_signature"), (freshness.RecoveryState, freshness.RollbackReason));
            Assert.Equal(new DetectionHit("Test_Store_2", 2), session.Scan(WriteFile("x.bin", Encoding.ASCII.GetBytes("x")), Now).Hits[0]);
        }
        var read = store.ReadFreshness(Now);
        Assert.Equal(("Fresh", "RolledBack", "bad_signature"), (read.State, read.RecoveryState, read.RollbackReason));
    }
}
