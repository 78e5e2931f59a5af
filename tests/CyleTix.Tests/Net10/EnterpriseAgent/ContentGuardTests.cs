/*
 * Tests ContentGuard classification and file admission, plus the gateway sweep over an inspection
 * inbox. Classify must find identifier kinds, and card numbers only when they pass Luhn. Admit
 * sends clean text to an outbox and flagged text to a quarantine file named by its SHA-256. It
 * refuses overlapping directories, undecodable or binary input and oversized files before creating
 * either directory. Each test uses its own temporary root, which Dispose deletes.
 */
using System.Text;
using CyleTix.EnterpriseAgent;

namespace CyleTix.Tests.EnterpriseAgent;

public sealed class ContentGuardTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so parallel test classes never share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyletix-content-test-" + Guid.NewGuid().ToString("N"));

    public ContentGuardTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Classify_FindsEachKind_CardsOnlyWithValidChecksum()
    {
        // One string holds a PAN, a GSTIN, an Aadhaar-style number, a Luhn-valid card number and
        // source code.
        var findings = ContentGuard.Classify("ABCPA1234F 27ABCPA1234F1Z5 2345 6789 0123 4111-1111-1111-1111 namespace Example");
        Assert.Equal(new[] { "aadhaar", "gstin", "pan", "pci", "source-code" }, findings.Select(f => f.Kind).OrderBy(k => k, StringComparer.Ordinal));
        // Only the one Luhn-valid card number counts as a pci candidate.
        Assert.Equal(1, findings.Single(f => f.Kind == "pci").Candidates);

        // Neither 16-digit run yields a finding: one fails Luhn and the other is all zeros.
        Assert.Empty(ContentGuard.Classify("4111111111111112 and 0000000000000000"));
        // These 12 digits give a Luhn sum of 24, which is not a multiple of 10.
        Assert.False(ContentGuard.Luhn("4111 1111 1111"));
        // Each é is two UTF-8 bytes, so MaxBytes / 2 + 1 of them come to MaxBytes + 2 bytes, just
        // over the limit.
        Assert.Throws<InvalidDataException>(() => ContentGuard.Classify(new string('é', ContentGuard.MaxBytes / 2 + 1)));
    }

    [Fact]
    public void Admit_CleanToOutbox_FlaggedToQuarantine_WithReadback()
    {
        string input = Path.Combine(_root, "in", "file.txt"), outbox = Path.Combine(_root, "out"), quarantine = Path.Combine(_root, "q");
        Directory.CreateDirectory(Path.GetDirectoryName(input)!);

        File.WriteAllText(input, "namespace SecretProject");
        var blocked = ContentGuard.Admit(input, outbox, quarantine);
        // Source code is flagged, so the file goes to quarantine.
        Assert.Equal("blocked-to-quarantine", blocked.Decision);
        // The quarantined copy is named by the content's SHA-256 with a .bin extension.
        Assert.Equal(Path.Combine(quarantine, blocked.Sha256 + ".bin"), blocked.StoredPath);
        Assert.Equal("namespace SecretProject", File.ReadAllText(blocked.StoredPath!));
        // A blocked admission never creates the outbox.
        Assert.False(Directory.Exists(outbox));
        // Admitting the same content again gives the same hash.
        Assert.Equal(blocked.Sha256, ContentGuard.Admit(input, outbox, quarantine).Sha256);

        File.WriteAllText(input, "benign local text");
        var admitted = ContentGuard.Admit(input, outbox, quarantine);
        Assert.Equal("admitted", admitted.Decision);
        Assert.Empty(admitted.Findings);
        // "benign local text" is 17 ASCII characters, so 17 bytes.
        Assert.Equal(17, admitted.Bytes);
        Assert.Equal("benign local text", File.ReadAllText(admitted.StoredPath!));
    }

    [Fact]
    public void Admit_RefusesOverlapUndecodableBinaryAndOversized()
    {
        string input = Path.Combine(_root, "in", "file.txt"), outbox = Path.Combine(_root, "out"), quarantine = Path.Combine(_root, "q");
        Directory.CreateDirectory(Path.GetDirectoryName(input)!);
        File.WriteAllText(input, "text");
        // The same directory cannot serve as both outbox and quarantine.
        Assert.Throws<InvalidDataException>(() => ContentGuard.Admit(input, outbox, outbox));
        // An outbox nested inside the quarantine is also refused as overlap.
        Assert.Throws<InvalidDataException>(() => ContentGuard.Admit(input, Path.Combine(quarantine, "out"), quarantine));

        // These bytes are not valid UTF-8, so decoding fails with an ArgumentException-family
        // error.
        File.WriteAllBytes(input, [0xff, 0xfe, 0]);
        Assert.ThrowsAny<ArgumentException>(() => ContentGuard.Admit(input, outbox, quarantine));
        // A NUL character marks the content as binary.
        File.WriteAllText(input, "binary\0content");
        Assert.Throws<InvalidDataException>(() => ContentGuard.Admit(input, outbox, quarantine));
        // One byte over MaxBytes is refused.
        File.WriteAllBytes(input, new byte[ContentGuard.MaxBytes + 1]);
        Assert.Throws<InvalidDataException>(() => ContentGuard.Admit(input, outbox, quarantine));
        // None of the refusals above created either directory.
        Assert.False(Directory.Exists(outbox) || Directory.Exists(quarantine));
    }

    [Fact]
    public void Sweep_AdmitsInbox_WritesOneIncidentPerContent()
    {
        var inbox = Path.Combine(_root, "inspection-inbox");
        Directory.CreateDirectory(inbox);
        File.WriteAllText(Path.Combine(inbox, "sensitive.txt"), "ABCPD1234E");
        File.WriteAllText(Path.Combine(inbox, "clean.txt"), "A harmless business memo.");

        // Both inbox files are processed, one to approved-outbox and one to content-quarantine.
        Assert.Equal(2, ContentTransferGateway.Sweep(_root));
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "approved-outbox")));
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "content-quarantine")));
        // A second sweep finds nothing more to admit.
        Assert.Equal(0, ContentTransferGateway.Sweep(_root));
        var incidents = Directory.GetFiles(Path.Combine(_root, "content-incidents")).Select(File.ReadAllText).ToArray();
        Assert.Equal(2, incidents.Length);
        // Incidents record the finding kind, never the matched value itself.
        Assert.All(incidents, text => Assert.DoesNotContain("ABCPD1234E", text));
        Assert.Contains(incidents, text => text.Contains("\"Kind\":\"pan\""));
    }
}
