using CyleTix.Detection;

namespace CyleTix.Tests.Detection;

public class PackageVerifierTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 6, 0, 0, TimeSpan.Zero);
    static readonly Version Engine = new(1, 0, 2);
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    internal static DefinitionPackage Package(DateTimeOffset now, string sha, long sequence = 2) => new()
    {
        Schema = 1, Sequence = sequence, RollbackTarget = sequence - 1, Ring = "stable", Source = "CyleTix test feed",
        Licence = "CyleTix-Owned", MinimumEngineVersion = "1.0.0", Created = now.AddHours(-1), Expires = now.AddDays(30),
        Hashes = { new Indicator("Test_Hash_1", sha, "CyleTix test feed", "CyleTix-Owned", now.AddDays(-1), now.AddDays(30), "approved", "made for this test") }
    };

    static SourceRule Rule(string id, string text) => new(id, "CyleTix test feed", "MIT", Now.AddDays(-1), Now.AddDays(30), "approved", text);

    public static TheoryData<string, Action<DefinitionPackage>> Refusals => new()
    {
        { "ring", p => p.Ring = "beta" },
        { "schema", p => p.Schema = 3 },
        { "rollback target not below sequence", p => p.RollbackTarget = p.Sequence },
        { "engine too old", p => p.MinimumEngineVersion = "1.0.3" },
        { "blank source", p => p.Source = " " },
        { "control character in licence", p => p.Licence = "CyleTix\n" },
        { "empty package", p => p.Hashes.Clear() },
        { "pending indicator", p => p.Hashes[0] = p.Hashes[0] with { Review = "pending" } },
        { "indicator seen after creation", p => p.Hashes[0] = p.Hashes[0] with { FirstSeen = p.Created.AddMinutes(1) } },
        { "indicator licence needs review", p => p.Hashes[0] = p.Hashes[0] with { Licence = "GPL-3.0" } },
        { "malformed hash", p => p.Hashes[0] = p.Hashes[0] with { Sha256 = Sha[..63] } },
        { "duplicate hash in other case", p => p.Hashes.Add(p.Hashes[0] with { Id = "Test_Hash_2", Sha256 = Sha.ToUpperInvariant() }) },
        { "malformed revocation", p => p.RevokedHashes.Add("xyz") },
        { "rule id shared with hash", p => p.Rules.Add(Rule("Test_Hash_1", "rule Test_Hash_1 { condition: false }")) },
        { "rule name differs from id", p => p.Rules.Add(Rule("Rule_A", "rule Rule_B { condition: false }")) },
        { "rule imports a module", p => p.Rules.Add(Rule("Rule_A", "import \"pe\"\nrule Rule_A { condition: false }")) },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Validate_refuses(string name, Action<DefinitionPackage> spoil)
    {
        var package = Package(Now, Sha);
        PackageVerifier.Validate(package, 0, Engine, Now);
        spoil(package);
        var error = Record.Exception(() => PackageVerifier.Validate(package, 0, Engine, Now));
        Assert.True(error is InvalidDataException, name + ": " + (error?.GetType().Name ?? "accepted"));
    }

    [Fact]
    public void Validate_allows_reinstall_but_refuses_a_lower_sequence()
    {
        var package = Package(Now, Sha, sequence: 5);
        PackageVerifier.Validate(package, 5, Engine, Now);
        Assert.Throws<InvalidDataException>(() => PackageVerifier.Validate(package, 6, Engine, Now));
    }
}
