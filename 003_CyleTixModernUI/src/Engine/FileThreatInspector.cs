using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CyleTix.Updater;
using System.Runtime.CompilerServices;
using CyleTix.Vapt;
using ScriptInspection = CyleTix.Detection.ScriptInspectionPolicy;
using YaraProvider = CyleTix.Detection.YaraProvider;

namespace CyleTix.ModernUI.Engine;

/// <summary>File inspection: cloud reputation, heuristics and download origin.</summary>
internal sealed class FileThreatInspector : IDisposable
{
    /// <summary>
    /// Directory the definitions database is loaded from and whose file timestamps decide when to
    /// reload it.
    /// </summary>
    private readonly string _definitions;
    /// <summary>
    /// True only when the constructor received null and fell back to the provider's default
    /// directory.
    /// </summary>
    private readonly bool _useBundled;
    private YaraProvider? _yara;
    /// <summary>
    /// Loaded lazily by InspectThreatFeeds and replaced whenever the definitions timestamp changes;
    /// null until the first successful load or after a failed one.
    /// </summary>
    private CyleTixEngineHost.PavDatabaseLoader? _fullDatabase;
    /// <summary>
    /// _rulesTime holds the newest definitions write time seen at the last successful load.
    /// </summary>
    private DateTime _rulesTime, _hashesTime;
    private byte[]? _binaryHashes;
    private Detection.PavMalwareDatabase? _multiHashes;
    private HashSet<string>? _legacyHashes;
    private DateTimeOffset _hashesExpire;
    /// <summary>
    /// Serialises the reload-and-scan sequence so one thread cannot dispose the database while
    /// another scans with it.
    /// </summary>
    private readonly object _feedGate = new();

    /// <summary>The container verdict and per-member identity of the most recent inspection.</summary>
    internal Detection.PavContainerInspection? LastContainerInspection { get; private set; }

    // Double-extension lures (Benign.pdf.exe).
    private static readonly Regex Masquerade = new(
        @"\.(pdf|doc|docx|xls|xlsx|jpg|png|mp4|txt)\.(exe|scr|bat|cmd|vbs|hta|ps1)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal bool UsesBundledDatabase => _useBundled;

    public FileThreatInspector(string? definitions = null)
    {
        _definitions = definitions ?? NetworkProtectionStatusProvider.DefinitionsDirectory;
        _useBundled = definitions == null;
    }

    /// <summary>
    /// Compares full paths case-insensitively, with a separator appended to the trimmed root. For
    /// root C:\Temp, C:\Temp\a.exe matches, but C:\Temp2\a.exe and C:\Temp itself do not. A null or
    /// empty root never matches.
    /// </summary>
    internal static bool Under(string path, string? root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        var fullPath = Path.GetFullPath(path);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool InDownloads(string path) =>
        Under(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads"));

    internal static bool IsMasquerade(string name) => Masquerade.IsMatch(name);

    /// <summary>Cloud lookup of unsigned executables and scripts in Downloads or Temp.</summary>
    internal static async Task<string?> InspectCloudReputationAsync(string path)
    {
        // Development paths and a disabled cloud setting end the lookup before any file is opened.
        if (ScriptInspection.IsDevelopmentPath(path) || !CloudReputation.Enabled) return null;
        if (!InDownloads(path) && !Under(path, Path.GetTempPath())) return null; // no read of any other location
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".exe" or ".dll" or ".scr" or ".ps1" or ".bat" or ".cmd"
            or ".vbs" or ".hta" or ".js")) return null;
        // A file with a valid Authenticode signature is not hashed or sent anywhere.
        if (AuthenticodeTrust.IsValid(path)) return null;
        using var stream = File.OpenRead(path);
        // The limit is 32 MiB (33,554,432 bytes); anything longer returns null without hashing.
        if (stream.Length > 32L * 1024 * 1024) return null; // local engines own large files
        // Hashes the whole stream from its start, and Convert.ToHexString produces the digest in
        // uppercase hex.
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
        var verdict = await CloudHashClient.LookupAsync(digest, Path.GetFileName(path),
            "realtime", null, ["unsigned", "volatile-path"]).ConfigureAwait(false);
        // A "malicious" verdict names the first service, and "clean" stops the lookup. Any other
        // reply, including null, falls through to the VirusTotal multi-engine check.
        if (verdict == "malicious") return "Cloud.MalwareBazaar";
        if (verdict == "clean") return null;
        return await VirusTotalClient.IsMaliciousAsync(digest, CancellationToken.None).ConfigureAwait(false)
            ? "Cloud.VirusTotal.MultiEngine" : null;
    }

    /// <summary>A script that assembles a download at runtime is the loader, whatever the file scores until now.</summary>
    internal static string? InspectScript(string text) =>
        ScriptInspection.IsObfuscatedDownloadCradle(text) ? "Heur.AI.Script.ObfuscatedCradle" : null;

    /// <summary>Shannon entropy in bits per byte. 8.0 is perfectly random (i.e. packed or encrypted).</summary>
    internal static double Entropy(ReadOnlySpan<byte> bytes)
    {
        // An empty span returns 0. For example, bytes 0,0,1,1 give p = 0.5 twice and 1 bit, while
        // all 256 values once each give 8 bits.
        if (bytes.Length == 0) return 0;
        Span<int> counts = stackalloc int[256];
        foreach (var b in bytes) counts[b]++;
        double entropy = 0;
        foreach (var count in counts)
        {
            if (count == 0) continue;
            var p = (double)count / bytes.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    /// <summary>
    /// The layer that catches what no rule has ever seen. Signed binaries are exempt, and only
    /// files under Temp, Downloads or the Desktop are examined, so a scan of Program Files never
    /// touches a byte of this.
    /// </summary>
    internal static string? InspectWithAiBehaviourGuard(string path)
    {
        // Runs cheap path and name tests first, so that only files passing every filter are
        // opened.
        if (ScriptInspection.IsDevelopmentPath(path)) return null;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".exe" or ".dll" or ".scr" or ".ps1" or ".bat" or ".cmd" or ".vbs"
            or ".hta" or ".js"))
        {
            return null;
        }

        // System ownership: a file under the Windows directory or the application's own
        // directory is never challenged here.
        if (Under(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows))
            || Under(path, AppContext.BaseDirectory))
        {
            return null;
        }

        // Temp means either the process temp path or LocalApplicationData\Temp, since the two can
        // differ.
        var isTempLocation =
            Under(path, Path.GetTempPath())
            || Under(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"));
        if (!isTempLocation && !InDownloads(path)
            && !Under(path, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)))
        {
            return null;
        }

        // The masquerade pattern itself requires an executable or script extension, so any file it
        // matches has already passed the extension filter.
        if (Masquerade.IsMatch(Path.GetFileName(path))) return "Heur.AI.DoubleExtension.Masquerade";
        if (extension is ".exe" or ".dll" or ".scr")
        {
            using var fileStream = File.OpenRead(path);
            using var pe = new PEReader(fileStream);
            // An image without an optional header has no sections or imports worth inspecting.
            if (pe.PEHeaders.PEHeader is null) return null;
            // The certificate-table size is tested first so that the Authenticode call only runs
            // on files that carry a certificate.
            var isSigned = pe.PEHeaders.PEHeader.CertificateTableDirectory.Size > 0
                && AuthenticodeTrust.IsValid(path);
            if (isSigned) return null;

            if (Masquerade.IsMatch(Path.GetFileName(path))) return "Heur.AI.DoubleExtension.Masquerade";

            // The packed-and-injecting signature belongs to payloads, not to someone's own build.
            if (!isTempLocation && !InDownloads(path)) return null;

            if (HasPackedInjection(pe))
                return "Heur.AI.PE.PackedInjection";
            return null;
        }

        if (Masquerade.IsMatch(Path.GetFileName(path))) return "Heur.AI.DoubleExtension.Masquerade";
        // Scripts over 2 MiB are skipped; smaller ones are read whole as text and checked for a
        // download cradle.
        if (new FileInfo(path).Length > 2 * 1024 * 1024) return null;
        return InspectScript(File.ReadAllText(path));
    }

    /// <summary>
    /// Both parts must hold. There must be an executable section of 1 byte to 32 MiB whose data
    /// entropy exceeds 7.45, and the image must import an injection API. The length read is the
    /// smaller of SizeOfRawData and the data the reader exposes at that address, so it never runs
    /// past the image.
    /// </summary>
    internal static bool HasPackedInjection(PEReader pe) =>
        pe.PEHeaders.SectionHeaders.Any(section =>
            section.SectionCharacteristics.HasFlag(SectionCharacteristics.MemExecute)
            && section.SizeOfRawData > 0 && section.SizeOfRawData <= 32L * 1024 * 1024
            && Entropy(pe.GetSectionData(section.VirtualAddress)
                .GetContent(0, Math.Min(section.SizeOfRawData, pe.GetSectionData(section.VirtualAddress).Length))
                .AsSpan()) > 7.45)
        && SuspiciousImports(pe);

    /// <summary>
    /// Walks the import directory by hand. Each 20-byte descriptor holds OriginalFirstThunk,
    /// TimeDateStamp, ForwarderChain, Name and FirstThunk, and only the first, fourth and fifth are
    /// used.
    /// </summary>
    private static bool SuspiciousImports(PEReader pe)
    {
        var importTable = pe.PEHeaders.PEHeader!.ImportTableDirectory.RelativeVirtualAddress;
        if (importTable == 0) return false;
        var importReader = pe.GetSectionData(importTable).GetReader();
        // Thunk entries are 8 bytes in PE32+ images and 4 bytes in PE32 images.
        var thunkSize = pe.PEHeaders.PEHeader.Magic == PEMagic.PE32Plus ? 8 : 4;
        // Caps of 1024 descriptors and 65,536 thunks bound the walk on malformed tables.
        for (var descriptorNumber = 0; descriptorNumber < 1024 && importReader.RemainingBytes >= 20; descriptorNumber++)
        {
            var originalFirstThunk = importReader.ReadUInt32();
            importReader.ReadUInt32();
            importReader.ReadUInt32();
            var nameRva = importReader.ReadUInt32();
            var firstThunk = importReader.ReadUInt32();
            // An all-zero descriptor terminates the import directory.
            if (originalFirstThunk == 0 && nameRva == 0 && firstThunk == 0) break;
            // Prefers the lookup table and falls back to the address table when it is absent.
            var thunkRva = originalFirstThunk != 0 ? originalFirstThunk : firstThunk;
            if (thunkRva == 0) continue;
            var thunks = pe.GetSectionData(checked((int)thunkRva)).GetReader();
            for (var thunkNumber = 0; thunkNumber < 65536 && thunks.RemainingBytes >= thunkSize; thunkNumber++)
            {
                var value = thunkSize == 8 ? thunks.ReadUInt64() : thunks.ReadUInt32();
                if (value == 0) break;
                const ulong ordinalFlag = 0x8000000000000000UL;
                const ulong ordinalFlag32 = 0x80000000UL;
                // A set high bit marks an import by ordinal, which has no name to compare.
                if ((value & (thunkSize == 8 ? ordinalFlag : ordinalFlag32)) != 0) continue;
                // A name import points to a hint/name entry, so the 2-byte hint is skipped to
                // reach the name.
                var import = pe.GetSectionData(checked((int)value + 2)).GetReader();
                var name = new List<byte>();
                // Reads at most 256 bytes of the NUL-terminated name.
                for (var i = 0; i < 256 && import.RemainingBytes > 0; i++)
                {
                    var letter = import.ReadByte();
                    if (letter == 0) break;
                    name.Add(letter);
                }
                var importName = System.Text.Encoding.ASCII.GetString(name.ToArray());
                // These four APIs allocate, write and start code in another process, or unmap its
                // image.
                if (importName is "VirtualAllocEx" or "WriteProcessMemory" or "CreateRemoteThread" or "NtUnmapViewOfSection")
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Flags a download whose Zone.Identifier names a blocked host or referrer.
    /// </summary>
    internal static string? InspectDownloadOrigin(string path,
        Func<string, bool>? blocked = null, bool requireDownloads = true)
    {
        // Callers can pass requireDownloads false to check files outside Downloads.
        if (requireDownloads && !InDownloads(path)) return null;
        try
        {
            // Opens the NTFS alternate data stream that carries the zone information.
            using var stream = new StreamReader(path + ":Zone.Identifier");
            // Reads at most 65,536 characters of the stream.
            var buffer = new char[65_536];
            var text = new string(buffer, 0, stream.ReadBlock(buffer, 0, buffer.Length));
            // Splitting on '\n' leaves any '\r' on the line, which the Trim on the extracted value
            // removes.
            foreach (var line in text.Split('\n'))
            {
                if (!line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) continue;
                // The URL is everything after the first '='. The caller's predicate is used when
                // one is given, otherwise the network-protection block list.
                if ((blocked ?? NetworkProtectionStatusProvider.IsUrlOrDomainBlocked)(line[(line.IndexOf('=') + 1)..].Trim()))
                    return "Download.MaliciousOrigin"; // named for what it is, not "AI.Heuristic"
            }
        }
        catch (Exception accessException) when (accessException is IOException or UnauthorizedAccessException)
        {
            // No readable zone information.
        }

        return null;
    }

    /// <summary>
    /// The local threat feeds: the signed definitions set in the definitions directory (hash lists,
    /// YARA, network and heuristic rules) through the engine host's loader, loaded on first use and
    /// again when a file of the set changes. Null when clean or when no readable set is installed.
    /// </summary>
    internal string? InspectThreatFeeds(string path)
    {
        // Everything below, including the scan, runs under the lock.
        lock (_feedGate)
        {
            DateTime stamp;
            try
            {
                // The stamp is the newest UTC write time among the directory's top-level files. An
                // empty or missing directory yields DateTime.MinValue.
                stamp = Directory.Exists(_definitions)
                    ? Directory.EnumerateFiles(_definitions).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max()
                    : DateTime.MinValue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            // Any change in the stamp, including one to an older time, triggers a reload.
            if (_fullDatabase is null || stamp != _rulesTime)
            {
                // The old database is disposed and cleared before loading, so a failed load leaves
                // null and the next call tries again.
                _fullDatabase?.Dispose();
                _fullDatabase = null;
                try { _fullDatabase = CyleTixEngineHost.PavDatabaseLoader.Load(_definitions); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or System.Text.Json.JsonException or FormatException or ArgumentException)
                {
                    return null;
                }
                // The stamp is recorded only after a successful load.
                _rulesTime = stamp;
            }
            var verdict = _fullDatabase.Scan(path);
            // The scanned database's container result is copied while the lock still holds, so it
            // matches this verdict.
            LastContainerInspection = _fullDatabase.LastContainerInspection;
            return verdict;
        }
    }

    /// <summary>
    /// Releases the YARA provider and the loaded database when present.
    /// </summary>
    public void Dispose()
    {
        _yara?.Dispose();
        _fullDatabase?.Dispose();
    }
}
