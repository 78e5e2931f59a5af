/*
 * Decides from a file's extension which kind of container it claims to be, checks its leading
 * bytes where a kind has a known header, and reports which built-in marker rules fire on its
 * contents. Inspect reads the whole stream (or, for OOXML archives, each macro project entry) into
 * memory under size caps. Results come back as a status string plus rule ids, and the caller's
 * stream position is put back afterward.
 */
using System.IO.Compression;
using System.Text;

namespace CyleTix.Detection;

public sealed class PavContainerRule
{
    /// <summary>
    /// 16 MiB cap, applied to the whole file, to each archive entry and to the collected macro
    /// data. Archive entries together may reach twice this.
    /// </summary>
    public const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// A rule fires only when every one of its markers occurs somewhere in the scanned bytes, in
    /// any order and at any distance.
    /// </summary>
    private static readonly PavContainerRule[] Rules =
    [
        new("HTML.CredentialForm", "html", "<form", "password", "https://"),
        new("JS.DynamicWriter", "js", "document.write", "fromCharCode"),
        new("Office.AutoLaunch", "ooxml", "AutoOpen", "Shell"),
        new("RTF.EmbeddedObject", "rtf", "\\object", "\\objdata"),
        new("PDF.JavaScriptAction", "pdf", "/JavaScript", "/OpenAction"),
        new("PDF.LaunchAction", "pdf", "/Launch", "/Win"),
        new("LNK.EncodedLauncher", "lnk", "powershell", "-enc"),
    ];
    private readonly string _id, _kind;
    private readonly PavHexPatternMatcher[] _patterns;
    private PavContainerRule(string id, string kind, params string[] markers)
    {
        _id = id;
        _kind = kind;
        _patterns = markers.Select(s => new PavHexPatternMatcher(PavHexPatternMatcher.Ascii(s))).ToArray();
    }
    /// <summary>
    /// All over the pattern array means one missing marker makes the whole rule fail.
    /// </summary>
    private bool Matches(byte[] data) => _patterns.All(p => p.IsMatch(data));
    public static PavContainerInspection Inspect(Stream stream, string path)
    {
        // Restored in finally, so early returns and caught exceptions leave the caller's stream
        // where it was.
        var position = stream.Position;
        try
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Kind comes from the extension alone. For example "Invoice.HTM" lowercases to ".htm"
            // and maps to "html". An unlisted extension gets no kind and the result is
            // NotApplicable.
            var kind = extension switch
            {
                ".html" or ".htm" or ".hta" => "html",
                ".js" => "js",
                ".docm" or ".docx" or ".xlsm" or ".xlsx" => "ooxml",
                ".rtf" => "rtf",
                ".pdf" => "pdf",
                ".lnk" => "lnk",
                _ => ""
            };
            if (kind.Length == 0) return new PavContainerInspection("NotApplicable", Array.Empty<string>());
            // Length is checked before any read, so oversized files are never buffered.
            if (stream.Length > MaximumBytes) return new PavContainerInspection("UnscannedLimit", Array.Empty<string>());
            stream.Position = 0;
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            // && binds tighter than ||, so each header test only applies to its own kind. The link
            // header test also rejects files shorter than 20 bytes.
            if (kind == "pdf" && !bytes.AsSpan().StartsWith("%PDF-"u8)
                || kind == "rtf" && !bytes.AsSpan().StartsWith("{\\rtf"u8)
                || kind == "lnk" && (bytes.Length < 20 || !bytes.AsSpan(0, 20).SequenceEqual(Convert.FromHexString("4C0000000114020000000000C000000000000046"))))
                return new PavContainerInspection("UnrecognizedContainer", Array.Empty<string>());
            var found = new List<string>();
            if (kind == "ooxml")
            {
                using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
                // Over 128 entries stops inspection before any entry is read.
                if (archive.Entries.Count > 128) return new PavContainerInspection("UnscannedLimit", found);
                long total = 0;
                foreach (var entry in archive.Entries)
                {
                    // Every entry counts toward the 32 MiB total, including entries that are not
                    // scanned.
                    total = checked(total + entry.Length);
                    if (entry.Length > MaximumBytes || total > MaximumBytes * 2L) return new PavContainerInspection("UnscannedLimit", found);
                    if (!entry.FullName.EndsWith("/vbaProject.bin", StringComparison.OrdinalIgnoreCase)) continue;
                    using var input = entry.Open();
                    using var buffer = new MemoryStream();
                    var chunk = new byte[8192];
                    int read;
                    while ((read = input.Read(chunk)) > 0)
                    {
                        // Decompressed bytes are capped independently of the entry's declared
                        // Length.
                        if (buffer.Length + read > MaximumBytes) return new PavContainerInspection("UnscannedLimit", found);
                        buffer.Write(chunk, 0, read);
                    }
                    var data = buffer.ToArray();
                    foreach (var rule in Rules.Where(r => r._kind == kind))
                        if (rule.Matches(data)) found.Add(rule._id);
                }
                // Distinct is needed because several vbaProject.bin entries can trigger the same
                // rule.
                return new PavContainerInspection("PartialInspection", found.Distinct().ToArray());
            }
            foreach (var rule in Rules.Where(r => r._kind == kind))
                if (rule.Matches(bytes)) found.Add(rule._id);
            return new PavContainerInspection("PartialInspection", found);
        }
        catch (Exception ex) when (ex is InvalidDataException or OverflowException or IOException)
        {
            // For example, a corrupt zip or a failed read lands here. Other exception types still
            // propagate.
            return new PavContainerInspection("UnscannedContainer", Array.Empty<string>());
        }
        finally
        {
            stream.Position = position;
        }
    }
}
