/*
 * Rolls back to one fixed baseline installer, snapshots and restores a few configuration files,
 * and reports local install health. PrepareBaselineRollbackAsync finds the installer and returns
 * its path, checking a machine-wide copy, then a per-user cache, then downloading it.
 * StartBaselineRollback then re-verifies that path and launches it. VerifyBaselineSetup backs
 * every step: it checks size, SHA-256, Authenticode signer and file version. SnapshotConfiguration
 * writes copies plus a name-to-hash manifest that RestoreConfiguration reads back, so a restore
 * needs an earlier snapshot of the same folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace CyleTix.ModernUI.Engine;

/// <summary>Pure rollback predicates and conservative post-install health snapshots.</summary>
public static class AppUpdateRollback
{
    /// <summary>The immediate baseline used by the baseline rollback.</summary>
    public const string PreviousBaselineVersion = "1.0.2";
    /// <summary>SHA-256 of CyleTix-Setup-1.0.2-x64.exe.</summary>
    public const string PreviousBaselineSha256 = "9ECF5E3E7BA1685DB5121442E6D775399FC51CD2D99AA03698827D4B334A7EBC";
    /// <summary>
    /// The exact byte count is checked before hashing, against any declared Content-Length, and
    /// again while streaming the download.
    /// </summary>
    public const long PreviousBaselineSizeBytes = 205182552;
    public const string PreviousBaselineUrl = "https://cyletix.example/download/releases/CyleTix-Setup-1.0.2-x64.exe";
    /// <summary>
    /// Compared case-insensitively with the thumbprint of the certificate taken from the
    /// installer's signature.
    /// </summary>
    public const string BaselineSignerThumbprint = "5E7BFCB59CE6DB492037815EE3FEFB191A8F49E7";

    public static bool CanRollbackTo(string current, string target) =>
        Version.TryParse(current, out var c) && Version.TryParse(target, out var t) &&
        Version.TryParse(PreviousBaselineVersion, out var baseline) &&
        c.Major == 1 && c.Minor == 0 && c.Build == 3 && c.Revision <= 0 &&
        t == baseline && t == new Version(PreviousBaselineVersion) && t < c;

    /// <summary>Trusts only the reviewed 1.0.2 CDN metadata exactly; it is not a generic downgrade.</summary>
    public static bool MatchesBaselineMetadata(string version, string sha256, long bytes) =>
        version == PreviousBaselineVersion && version == PreviousBaselineVersion && bytes == PreviousBaselineSizeBytes &&
        string.Equals(sha256, PreviousBaselineSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the full path up through each parent to the root, where GetDirectoryName returns
    /// null. Any existing element marked as a reparse point returns true, and elements that do not
    /// exist yet are skipped.
    /// </summary>
    private static bool HasReparseAncestor(string path)
    {
        for (string? p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }

    /// <summary>
    /// The cheapest checks run first, so a wrong size never gets hashed. Any exception, including a
    /// missing or unsigned file, yields false.
    /// </summary>
    public static bool VerifyBaselineSetup(string path)
    {
        try
        {
            if (HasReparseAncestor(path) || new FileInfo(path).Length != PreviousBaselineSizeBytes) return false;
            // This read-share handle stays open until the method returns, so the file cannot be
            // rewritten between the hash and the signature checks.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), PreviousBaselineSha256, StringComparison.OrdinalIgnoreCase)) return false;
            var signature = AppUpdateInstaller.VerifyAuthenticodePublisher(path);
            // The signature must pass the publisher check and also carry the exact baseline
            // thumbprint; either one alone is not enough.
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            using var cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
            return signature.Ok &&
                string.Equals(cert2.Thumbprint, BaselineSignerThumbprint, StringComparison.OrdinalIgnoreCase) &&
                FileVersionInfo.GetVersionInfo(path).FileVersion?.Trim() == "1.0.2.0";
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the path of a verified installer or throws; the caller passes that path to
    /// StartBaselineRollback.
    /// </summary>
    public static async Task<string> PrepareBaselineRollbackAsync(CancellationToken cancellationToken = default)
    {
        if (!CanRollbackTo("1.0.4.1", PreviousBaselineVersion)) throw new InvalidOperationException("rollback_baseline_denied");
        const string setup = "CyleTix-Setup-1.0.2-x64.exe";
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "Rollback", setup);
        if (VerifyBaselineSetup(installed)) return installed;

        var cacheDir = Path.Combine(AppPaths.DataDir, "Rollback");
        // The reparse check runs before CreateDirectory, so the cache folder is never created
        // through a link.
        if (HasReparseAncestor(cacheDir)) throw new IOException("rollback_reparse_path");
        Directory.CreateDirectory(cacheDir);
        var cached = Path.Combine(cacheDir, setup);
        if (VerifyBaselineSetup(cached)) return cached;

        // The GUID "N" format gives 32 hex digits, and CreateNew below fails rather than reuse an
        // existing file, so concurrent downloads never share a partial.
        var partial = Path.Combine(cacheDir, setup + "." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            using var response = await http.GetAsync(PreviousBaselineUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // This is the final request URI after any redirects, so a redirect away from the
            // expected HTTPS host is rejected. A missing Content-Length is allowed; the byte count
            // below still enforces the size.
            var final = response.RequestMessage?.RequestUri;
            if (final is null || final.Scheme != "https" || final.Host != "cyletix.example" ||
                (response.Content.Headers.ContentLength is { } cdnLength && cdnLength != PreviousBaselineSizeBytes))
                throw new InvalidDataException("rollback_transport_metadata");
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024]; long total = 0; int n;
                while ((n = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The total is checked before each write, so an oversized body stops at the
                    // first chunk past the limit.
                    total += n; if (total > PreviousBaselineSizeBytes) throw new InvalidDataException("rollback_download_size");
                    await output.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                }
                // Catches a body that ends early, which the size check inside the loop cannot
                // detect.
                if (total != PreviousBaselineSizeBytes) throw new InvalidDataException("rollback_download_truncated");
            }
            // The using block has closed the output stream, so the complete file is verified as
            // written.
            if (!VerifyBaselineSetup(partial)) throw new InvalidDataException("rollback_baseline_verification");
            // Overwrites a cached copy that failed verification above.
            File.Move(partial, cached, overwrite: true);
            return cached;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public static bool StartBaselineRollback(string path)
    {
        if (!CanRollbackTo("1.0.4.1", PreviousBaselineVersion)) return false;
        try
        {
            // Holding this read-share handle across verification and launch keeps the file from
            // being replaced in between.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!VerifyBaselineSetup(path)) return false;
            // The runas verb with shell execute requests elevation. A declined prompt throws and
            // ends up as false.
            var info = new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path))! };
            info.ArgumentList.Add("/VERYSILENT"); info.ArgumentList.Add("/SUPPRESSMSGBOXES"); info.ArgumentList.Add("/NORESTART");
            return Process.Start(info) is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Unlike the baseline check, this accepts any 64-hex-digit hash with a passing publisher
    /// check. I/O errors other than a missing file propagate to the caller.
    /// </summary>
    public static bool VerifyStagedSetup(string path, string expectedSha256)
    {
        if (expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit) || !File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256, StringComparison.OrdinalIgnoreCase) &&
            AppUpdateInstaller.VerifyAuthenticodePublisher(path).Ok;
    }

    /// <summary>Small bounded hash snapshot; copied content is never logged or returned by helpers.</summary>
    public static void SnapshotConfiguration(string root, string snapshot, params string[] names)
    {
        Directory.CreateDirectory(snapshot);
        var hashes = new Dictionary<string, string>();
        // Names are validated one by one. A missing source file is skipped and left out of the
        // manifest, and a repeated name makes hashes.Add throw.
        foreach (var name in names)
        {
            ValidateConfigurationName(name);
            var src = Path.Combine(root, name);
            if (!File.Exists(src)) continue;
            if ((File.GetAttributes(src) & FileAttributes.ReparsePoint) != 0) throw new IOException("Configuration reparse point");
            var bytes = File.ReadAllBytes(src);
            // The limit is 1,048,576 bytes, and it is checked after the full read.
            if (bytes.LongLength > 1024 * 1024) throw new IOException("Configuration too large");
            File.WriteAllBytes(Path.Combine(snapshot, name), bytes);
            // Convert.ToHexString produces uppercase hex, which the ordinal comparison in
            // RestoreConfiguration depends on.
            hashes.Add(name, Convert.ToHexString(SHA256.HashData(bytes)));
        }
        File.WriteAllText(Path.Combine(snapshot, "snapshot-manifest.json"), System.Text.Json.JsonSerializer.Serialize(hashes));
    }

    /// <summary>Restores only allow-listed configuration files with hash/reparse validation.</summary>
    public static void RestoreConfiguration(string snapshot, string root)
    {
        // The first loop validates every entry before anything is written, so one bad or missing
        // snapshot file aborts without touching root.
        var manifestPath = Path.Combine(snapshot, "snapshot-manifest.json");
        var hashes = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath))!;
        var planned = new Dictionary<string, byte[]>();
        foreach (var kv in hashes)
        {
            ValidateConfigurationName(kv.Key);
            var src = Path.Combine(snapshot, kv.Key); var dst = Path.Combine(root, kv.Key);
            if ((File.GetAttributes(src) & FileAttributes.ReparsePoint) != 0 || File.Exists(dst) && (File.GetAttributes(dst) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Configuration reparse point");
            if (new FileInfo(src).Length > 1024 * 1024) throw new IOException("Configuration too large");
            var bytes = File.ReadAllBytes(src);
            // Ordinal comparison against the uppercase hex stored by SnapshotConfiguration.
            if (Convert.ToHexString(SHA256.HashData(bytes)) != kv.Value) throw new InvalidDataException("Configuration snapshot hash mismatch");
            planned.Add(kv.Key, bytes);
        }
        Directory.CreateDirectory(root);
        foreach (var kv in planned)
        {
            var dst = Path.Combine(root, kv.Key); var temp = dst + ".restore-" + Guid.NewGuid().ToString("N");
            // Each file is written to a unique temp name and then moved over the destination, so a
            // failed write leaves the old file in place.
            try { File.WriteAllBytes(temp, kv.Value); File.Move(temp, dst, overwrite: true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    private static void ValidateConfigurationName(string name)
    {
        // The name must have no directory part and must be one of three exact, case-sensitive
        // names. For example, "..\\Settings.xml" fails because GetFileName returns "Settings.xml".
        if (name != Path.GetFileName(name) || name != "Settings.xml" && name != "gui-settings.json" && name != "app-update-coordinator.json")
            throw new InvalidDataException("Configuration name not allowed");
    }

    /// <summary>
    /// Detail holds a short status code rather than file contents.
    /// </summary>
    public sealed record HealthResult(bool Ok, string Detail);

    /// <summary>Checks only bounded local signals: installed GUI/service and readable license transport state.</summary>
    public static HealthResult CheckLocalHealth()
    {
        // Checks run in order and the first failure is returned. A license file that is absent
        // passes; only a present file under 32 bytes fails.
        try
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!File.Exists(Path.Combine(pf, @"CyleTix", @"RalleRio.exe")))
                return new(false, "gui_missing");

            using var svc = new ServiceController(@"BrinoZo");
            try
            {
                // Querying a service that is not installed throws, and that is reported as
                // serv_query_failed instead of the generic exception code.
                if (svc.Status != ServiceControllerStatus.Running) return new(false, "serv_not_running");
            }
            catch { return new(false, "serv_query_failed"); }

            var licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CyleTix", @"license.json");
            // Never parse or emit license contents; an unreadable/damaged transport is enough.
            if (File.Exists(licensePath) && new FileInfo(licensePath).Length < 32)
                return new(false, "license_unreadable");

            // The executable exists, the service is running, and the license file is absent or at
            // least 32 bytes.
            return new(true, "ok");
        }
        catch (Exception ex) { return new(false, "health_exception:" + ex.GetType().Name); }
    }

    /// <summary>Existing caller shape; delegates to the baseline rollback for the passed path.</summary>
    public static bool TryRollbackToStaged(string previousSetupPath) => StartBaselineRollback(previousSetupPath);
}
