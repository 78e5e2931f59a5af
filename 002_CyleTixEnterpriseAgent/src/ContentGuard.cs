/*
 * Screens a text file's bytes before staging and files them by content hash. Admit resolves the
 * three paths, rejects overlapping roots and reparse points, reads the file under the size cap,
 * and decodes it as strict UTF-8. Classify then counts pattern matches per class; card candidates
 * also have to pass Luhn. Clean content goes to the outbox and flagged content to quarantine,
 * named by SHA-256 hex. The written file is read back and its hash compared before the receipt is
 * returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleTix.EnterpriseAgent;

public static class ContentGuard
{
    /// <summary>
    /// 4 MiB, that is 4,194,304 bytes, applied both to the UTF-8 byte count in Classify and to the
    /// raw file length in Admit.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Each label becomes the class of a ContentFinding; for "pci", Classify counts with
    /// CardPatterns and Luhn, not with the regex paired here.
    /// </summary>
    private static readonly (string Class, Regex Regex)[] Patterns =
    [
        ("aadhaar", Pattern(@"(?<!\d)[2-9]\d{3}[ -]?\d{4}[ -]?\d{4}(?!\d)")),
        ("pan", Pattern(@"\b[A-Z]{3}[ABCFGHLJPT][A-Z][0-9]{4}[A-Z]\b")),
        ("gstin", Pattern(@"\b[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][A-Z0-9]Z[A-Z0-9]\b")),
        ("pci", Pattern(@"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)")),
        ("source-code", Pattern(@"(?:\b(?:class|namespace|SELECT|INSERT INTO|def)\s+[A-Za-z_]|\b(?:API_KEY|PASSWORD|SECRET)\s*=)"))
    ];
    /// <summary>
    /// Every pattern gets a 300 ms match timeout; a match that runs longer throws
    /// RegexMatchTimeoutException out of Classify.
    /// </summary>
    private static Regex Pattern(string value) => new(value, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(300));

    /// <summary>Classifies content within the exact UTF-8 length limit; malformed content must be blocked by callers.</summary>
    public static ContentFinding[] Classify(string content)
    {
        // Counts UTF-8 bytes, not chars: 2,100,000 two-byte characters are 4,200,000 bytes and
        // throw.
        if (Encoding.UTF8.GetByteCount(content) > MaxBytes) throw new InvalidDataException("Content limit");
        // Yields one finding per class that has at least one candidate, in Patterns order, or an
        // empty array when nothing matches.
        return Patterns.Select(p => new ContentFinding(p.Class, p.Class == "pci" ? CardPatterns.Sum(pattern => pattern.Matches(content).Count(match => Luhn(match.Groups[1].Value))) : p.Regex.Matches(content).Count)).Where(f => f.Candidates > 0).ToArray();
    }

    /// <summary>
    /// Seven patterns for lengths 13 to 19; length 16 yields quantifier {15}. The match sits inside
    /// a lookahead, so it is empty, the digits land in group 1, and candidates can overlap.
    /// </summary>
    private static readonly Regex[] CardPatterns = Enumerable.Range(13, 7).Select(length => Pattern(@"(?<!\d)(?=(\d(?:[ -]?\d){" + (length - 1) + @"})(?!\d))")).ToArray();
    /// <summary>Validates card checksum and rejects non-card digit repetition or impossible lengths.</summary>
    public static bool Luhn(string value)
    {
        // Drops separators, so "4111-1111-1111-1111" becomes 16 digits.
        string digits = new(value.Where(char.IsAsciiDigit).ToArray());
        // A single repeated digit such as thirteen zeros sums to 0 and would pass the checksum, so
        // it is rejected here.
        if (digits.Length is < 13 or > 19 || digits.Distinct().Count() == 1) return false;
        int sum = 0; bool doubled = false;
        for (int index = digits.Length - 1; index >= 0; index--)
        {
            // Every second digit from the right is doubled, and 9 is subtracted when the result
            // exceeds 9: 8 becomes 16, then 7.
            int digit = digits[index] - '0'; if (doubled && (digit *= 2) > 9) digit -= 9; sum += digit; doubled = !doubled;
        }
        return sum % 10 == 0;
    }

    /// <summary>Fails closed if a path or any ancestor crosses a reparse boundary.</summary>
    public static void NoReparse(string path)
    {
        // Walks from the full path up to the root. Components that do not exist yet are skipped,
        // so paths about to be created pass.
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse path rejected");
    }

    /// <summary>Validates a small regular UTF-8 file and stages clean content to the outbox, flagged content to quarantine.</summary>
    public static AdmissionReceipt Admit(string source, string outbox, string quarantine)
    {
        // Compares case-insensitively on a separator boundary: root C:\s\out contains C:\s\out\x
        // but not C:\s\outbox.
        static bool Within(string path, string root) => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        source = Path.GetFullPath(source); outbox = Path.GetFullPath(outbox); quarantine = Path.GetFullPath(quarantine);
        // Rejects nesting in either direction between the two targets, and a source inside either
        // target.
        if (Within(outbox, quarantine) || Within(quarantine, outbox) || Within(source, outbox) || Within(source, quarantine)) throw new InvalidDataException("Overlapping staging paths");
        NoReparse(Path.GetDirectoryName(source)!); NoReparse(outbox); NoReparse(quarantine);
        // Throws if the source itself is a link or a directory; GetAttributes throws if the source
        // is missing.
        if ((File.GetAttributes(source) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0) throw new InvalidDataException("Regular file required");
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxBytes) throw new InvalidDataException("Content limit");
        // ReadExactly throws EndOfStreamException if the file yields fewer bytes than its length.
        byte[] bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes);
        // The throwing decoder rejects invalid UTF-8 instead of substituting replacement
        // characters.
        string content = new UTF8Encoding(false, true).GetString(bytes); if (content.Contains('\0')) throw new InvalidDataException("Binary data requires a format decoder");
        var findings = Classify(content); string digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        string destination = findings.Length == 0 ? outbox : quarantine; Directory.CreateDirectory(destination); NoReparse(destination);
        // Identical bytes map to the same name, so readmitting a file reuses the existing copy.
        string output = Path.Combine(destination, digest + ".bin");
        if (!File.Exists(output))
        {
            // CreateNew throws if another writer creates the file after the Exists check;
            // Flush(true) pushes the data to disk.
            using var writer = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None); writer.Write(bytes); writer.Flush(true);
        }
        // Also verifies a copy left by an earlier run, since its hash has to equal that of the
        // bytes just read.
        NoReparse(Path.GetDirectoryName(output)!); if ((File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0 || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(output)), SHA256.HashData(bytes))) throw new IOException("Staging readback failed");
        return new AdmissionReceipt(digest, bytes.Length, findings.Length == 0 ? "admitted" : "blocked-to-quarantine", findings, output);
    }
}
