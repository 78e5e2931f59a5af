/*
 * Installs a signed set of definition files from one of three sources: the web feed, a local
 * folder, or a private-network relay. Each entry point hands ApplyAsync a delegate that maps a
 * file name to its bytes. ApplyAsync holds a lock file, verifies the manifest signature and
 * sequence against any installed set, and stages every required file after checking its size and
 * SHA-256. It then saves a copy of the current set and moves staged files into place one by one.
 * If a move fails, the files already moved are restored from backups.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyleTix.Detection;

// Downloads or imports signed definition sets and applies them atomically with rollback.
public static class PavFeedClient
{
    public const string DefaultManifestUrl = "https://definitions.example/updates/definitions/manifest.json";
    // The feed can be pointed elsewhere (a mirror, a test feed) with CYLETIX_DEFINITIONS_MANIFEST_URL.
    public static string ManifestUrl => Environment.GetEnvironmentVariable("CYLETIX_DEFINITIONS_MANIFEST_URL") ?? DefaultManifestUrl;
    /// <summary>
    /// Each of these names must appear exactly once in the manifest's files array. manifest.sig and
    /// manifest.json are installed after them, separately.
    /// </summary>
    public static readonly string[] Required = ["core.pav", "malware.pav", "yara.pav", "heuristics.pav", "network.pav", "pav.set", "pavbases.sha256", "pav-manifest.json", "installed.pavdefs", "threat-feed.sha256", "threat-feed.yara", "threat-feed-urls.txt", "threat-feed-ips.txt", "cyletix-hashes-v1.txt"];
    public static async Task<string> UpdateAsync(string folder, CancellationToken ct = default)
    {
        // With redirects off, each request reaches only the URI built here, and a 3xx response
        // fails EnsureSuccessStatusCode.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
        return await ApplyAsync(folder, name => Download(http, new Uri(new Uri(ManifestUrl), name), ct), ct);
    }
    public static Task<string> ImportAsync(string folder, string source, CancellationToken ct = default)
    {
        var root = Path.GetFullPath(source);
        // Walks from the source up to the volume root, where Parent becomes null, and rejects any
        // linked ancestor.
        for (var parent = new DirectoryInfo(root); parent is not null; parent = parent.Parent!)
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked definition source");
        // Trailing separators and case are ignored, so C:\defs\ and c:\DEFS count as the same
        // folder.
        if (string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Import source must differ from destination");
        return ApplyAsync(folder, async name =>
        {
            var file = Path.Combine(root, name); if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked definition file");
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Same limits as Download: 1 MiB for manifest files, 256 MiB for everything else.
            return await ReadBounded(stream, name.StartsWith("manifest.", StringComparison.Ordinal) ? 1024 * 1024 : 256 * 1024 * 1024, ct);
        }, ct);
    }
    public static async Task<string> UpdateFromRelayAsync(string folder, Uri relay, CancellationToken ct = default)
    {
        // Only plain HTTP roots on explicit private/loopback IPv4 addresses are accepted.
        if (!(relay.Scheme == Uri.UriSchemeHttp && IPAddress.TryParse(relay.Host, out var host) && host.GetAddressBytes() is { Length: 4 } o
               && (o[0] == 10 || o[0] == 127 || o[0] == 192 && o[1] == 168 || (o[0] == 172 && o[1] is >= 16 and <= 31))
               && relay.AbsolutePath == "/" && relay.Query.Length == 0 && relay.Fragment.Length == 0 && relay.UserInfo.Length == 0))
            throw new InvalidDataException("Explicit private IPv4 relay root required");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
        return await ApplyAsync(folder, name => Download(http, new Uri(relay, name), ct), ct);
    }
    private static async Task<byte[]> Download(HttpClient http, Uri uri, CancellationToken ct)
    {
        // ResponseHeadersRead lets ReadBounded enforce the limit while the body streams, instead
        // of HttpClient buffering it first.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await ReadBounded(stream, uri.AbsolutePath.EndsWith("manifest.json", StringComparison.Ordinal) || uri.AbsolutePath.EndsWith("manifest.sig", StringComparison.Ordinal) ? 1024 * 1024 : 256 * 1024 * 1024, ct);
    }
    private static async Task<byte[]> ReadBounded(Stream stream, int limit, CancellationToken ct)
    {
        using var output = new MemoryStream(); var buffer = new byte[65536]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) != 0)
        {
            // The check runs before writing, so a body of exactly the limit is accepted and one
            // byte more throws.
            if (output.Length + read > limit) throw new InvalidDataException("Definition transport size limit");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    private static async Task<string> ApplyAsync(string folder, Func<string, Task<byte[]>> read, CancellationToken ct)
    {
        // The folder must exist before its attributes can be read in the link walk below.
        Directory.CreateDirectory(folder);
        for (var parent = new DirectoryInfo(Path.GetFullPath(folder)); parent is not null; parent = parent.Parent!)
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked definition destination");
        // FileShare.None makes a second concurrent update on the same folder fail to open the
        // lock. The handle is held until ApplyAsync returns.
        using var gate = new FileStream(Path.Combine(folder, "pav-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var manifest = await read("manifest.json");
        // manifest.sig holds base64 text. Surrounding whitespace is trimmed before decoding.
        var sig = Convert.FromBase64String(Encoding.UTF8.GetString(await read("manifest.sig")).Trim());
        // Verification happens before any JSON field is read.
        VerifyManifest(manifest, sig);
        using var doc = JsonDocument.Parse(manifest);
        var root = doc.RootElement;
        // A publisher pause aborts before anything is staged or written.
        if (!root.GetProperty("autoUpdate").GetBoolean()) throw new InvalidDataException("Publisher paused updates");
        var sequence = root.GetProperty("sequence").GetInt64();
        var now = DateTimeOffset.UtcNow;
        var manifestPath = Path.Combine(folder, "manifest.json");
        // Worked cases against an installed manifest. With old sequence 41 and new 40, the old
        // version is returned if the installed files still match, otherwise the update throws.
        // With equal sequences and different bytes, it throws. With equal sequences and identical
        // bytes, it returns if the files match, otherwise it falls through and reinstalls.
        if (File.Exists(manifestPath) && File.Exists(Path.Combine(folder, "manifest.sig")))
        {
            var previous = File.ReadAllBytes(manifestPath);
            var previousSignature = Convert.FromBase64String(File.ReadAllText(Path.Combine(folder, "manifest.sig")).Trim());
            VerifyManifest(previous, previousSignature);
            using var oldDoc = JsonDocument.Parse(previous);
            var oldSequence = oldDoc.RootElement.GetProperty("sequence").GetInt64();
            if (sequence < oldSequence)
            {
                if (MatchesFiles(oldDoc.RootElement, folder)) return oldDoc.RootElement.GetProperty("baseVersion").GetString()!;
                throw new InvalidDataException("Feed rollback rejected");
            }
            if (sequence == oldSequence && !SHA256.HashData(manifest).AsSpan().SequenceEqual(SHA256.HashData(previous))) throw new InvalidDataException("Feed rollback or sequence reuse");
            if (sequence == oldSequence && MatchesFiles(root, folder)) return root.GetProperty("baseVersion").GetString()!;
        }
        else if (File.Exists(Path.Combine(folder, "installed.pavdefs")))
        {
            var installedPackagePath = Path.Combine(folder, "installed.pavdefs");
            // Reads the installed package's Created value and passes it as the verification time.
            // That lets the older package be checked on its own terms rather than against now.
            var oldPackage = DefinitionJson.Read<DefinitionPackage>(Convert.FromBase64String(DefinitionJson.Read<SignedEnvelope>(File.ReadAllBytes(installedPackagePath)).Payload));
            var oldVerified = PackageVerifier.Verify(File.ReadAllBytes(installedPackagePath), PackageVerifier.TrustedPublicKey, 0, new Version(1, 0, 2), oldPackage.Created);
            if (sequence < oldVerified.Sequence) throw new InvalidDataException("PAV migration rollback rejected");
        }
        // The random stage folder lives inside the destination, so the moves below stay on one
        // volume.
        var stage = Path.Combine(folder, ".pav-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var applied = new List<string>();
        try
        {
            foreach (var name in Required)
            {
                var files = root.GetProperty("files").EnumerateArray().Where(at => at.GetProperty("name").GetString() == name).ToArray();
                if (files.Length != 1) throw new InvalidDataException("Missing or duplicate PAV feed file");
                var file = files[0];
                var size = file.GetProperty("size").GetInt64();
                // A declared size must be between 1 byte and 256 MiB.
                if (size <= 0 || size > 256L * 1024 * 1024) throw new InvalidDataException("PAV file size invalid");
                var data = await read(name);
                // Both the exact length and the hex hash must match. Hex case is ignored.
                if (data.Length != size || !string.Equals(Convert.ToHexString(SHA256.HashData(data)), file.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PAV download hash mismatch");
                await File.WriteAllBytesAsync(Path.Combine(stage, name), data, ct);
                // .pav files are also parsed; a failure here throws and aborts the update. The
                // parsed result is discarded.
                if (name.EndsWith(".pav", StringComparison.Ordinal))
                    PavFile.Read(Path.Combine(stage, name), PackageVerifier.TrustedPublicKey, now);
            }
            PackageVerifier.Verify(File.ReadAllBytes(Path.Combine(stage, "installed.pavdefs")), PackageVerifier.TrustedPublicKey, 0, new Version(1, 0, 2), now);
            // The manifest and signature are staged only after every required file has passed its
            // checks.
            File.WriteAllBytes(Path.Combine(stage, "manifest.json"), manifest);
            File.WriteAllText(Path.Combine(stage, "manifest.sig"), Convert.ToBase64String(sig));
            // The copy is taken before anything in the active folder is overwritten.
            KeepPreviousGoodSet(folder);
            // The manifest moves last, after the signature and all required files.
            foreach (var name in Required.Concat(["manifest.sig", "manifest.json"]))
            {
                var target = Path.Combine(folder, name); var source = Path.Combine(stage, name);
                // A backup copy or an .absent marker is recorded before the overwrite. The name is
                // added to applied only after its move succeeds, so rollback touches only files
                // that were actually replaced.
                if (File.Exists(target)) File.Copy(target, source + ".backup"); else File.WriteAllText(source + ".absent", "");
                File.Move(source, target, true); applied.Add(name);
            }
            return root.GetProperty("baseVersion").GetString()!;
        }
        catch
        {
            // Files are undone in reverse order. A file that was new is deleted, and a replaced
            // file gets its backup copied back. The original exception is then rethrown.
            foreach (var name in applied.AsEnumerable<string>().Reverse())
            {
                var target = Path.Combine(folder, name); var saved = Path.Combine(stage, name);
                if (File.Exists(saved + ".absent")) File.Delete(target);
                else File.Copy(saved + ".backup", target, true);
            }
            throw;
        }
        finally { Directory.Delete(stage, true); }
    }
    private static void KeepPreviousGoodSet(string folder)
    {
        // Keep a bounded recoverable set beside (not recursively inside) the active set.
        var previous = folder.TrimEnd(Path.DirectorySeparatorChar) + ".previous";
        // The copy sits beside the folder: D:\defs is saved to D:\defs.previous via
        // D:\defs.previous.partial.
        var staged = previous + ".partial";
        try
        {
            // With no core.pav, as on a first install, there is nothing worth keeping.
            if (!File.Exists(Path.Combine(folder, "core.pav"))) return;
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            Directory.CreateDirectory(staged);
            foreach (var name in Required.Concat(["manifest.sig", "manifest.json"]))
                if (File.Exists(Path.Combine(folder, name))) File.Copy(Path.Combine(folder, name), Path.Combine(staged, name));
            // The old .previous is replaced only once the partial copy is complete, so a failed
            // copy leaves it intact.
            if (Directory.Exists(previous)) Directory.Delete(previous, true);
            Directory.Move(staged, previous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Optional safety copy.
        }
    }
    /// <summary>
    /// True only if every required name appears once in the manifest and the file on disk has the
    /// same length and SHA-256. An IOException counts as a mismatch.
    /// </summary>
    private static bool MatchesFiles(JsonElement manifest, string folder)
    {
        try
        {
            return Required.All(name =>
            {
                var files = manifest.GetProperty("files").EnumerateArray().Where(f => f.GetProperty("name").GetString() == name).ToArray();
                var path = Path.Combine(folder, name);
                // Comparing lengths first avoids hashing files that cannot match.
                if (files.Length != 1 || !File.Exists(path) || new FileInfo(path).Length != files[0].GetProperty("size").GetInt64()) return false;
                using var stream = File.OpenRead(path);
                return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), files[0].GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (IOException) { return false; }
    }
    /// <summary>
    /// Accepts a manifest of at most 1 MiB and a raw 64-byte signature in fixed-field form. The
    /// embedded key's SPKI hash must equal the pinned value before the signature over the manifest
    /// bytes is checked.
    /// </summary>
    public static void VerifyManifest(byte[] manifest, byte[] sig)
    {
        if (manifest.Length > 1024 * 1024 || sig.Length != 64) throw new InvalidDataException("Invalid feed envelope size");
        using var ec = ECDsa.Create(); ec.ImportFromPem(PackageVerifier.TrustedPublicKey);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(ec.ExportSubjectPublicKeyInfo())), "b60342651d05bfcbeef6dde342e156ec40235b998fb42e3dddace2d12045821a", StringComparison.OrdinalIgnoreCase) || !ec.VerifyData(manifest, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidDataException("PAV feed signature invalid");
    }
}
