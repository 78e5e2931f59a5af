/*
 * Turns a version offer into a verified local setup file and launches the installed updater with
 * it. DownloadAndGateAsync validates the offer fields and confirms them against the update
 * manifest, either by a detached signature or, on the production endpoint, by an exact match of
 * its flags, URL and hash. It then streams the setup into a fixed file under ProgramData, capped
 * at the offered size, and requires matching size, SHA-256 and a RequiredPublisher Authenticode
 * signature, deleting the file on any of these failures. StartSilentInstall checks the signatures
 * and file version again before starting the updater. Failures come back as short reason codes
 * rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Downloads newer app setup.exe, verifies SHA-256 + publisher signature, then hands off
/// installation to an administratively launched copy of the local updater resolved from the
/// verified Program Files installation.
/// </summary>
public sealed class AppUpdateInstaller
{
    /// <summary>
    /// Taken from the manifest verifier so both checks use the same publisher name.
    /// </summary>
    public const string RequiredPublisher = AppUpdateManifestVerifier.RequiredPublisher;

    /// <summary>
    /// Reason is a short code; Publisher holds the certificate subject once the signature was read,
    /// and null before that point.
    /// </summary>
    public sealed record VerifyResult(bool Ok, string Reason, string? Publisher);

    /// <summary>
    /// Normalises the expected hash by trimming, removing dashes and lowercasing, so "AB-CD…" and
    /// "abcd…" compare equal. Returns false for a blank hash or a missing file; an unreadable file
    /// still throws from OpenRead.
    /// </summary>
    public static bool Sha256Matches(string filePath, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || !File.Exists(filePath)) return false;
        var expected = expectedHex.Trim().Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant() == expected;
    }

    public static VerifyResult VerifyAuthenticodePublisher(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return new(false, "file_missing", null);
            // The chain is validated before the publisher is looked at. The publisher must equal
            // the certificate's common name, ignoring case.
            if (!global::CyleTix.Updater.AuthenticodeTrust.IsValid(filePath))
                return new(false, "authenticode_invalid", null);
            // Reads the signer certificate embedded in the file; the subject is returned even when
            // the publisher name is wrong, for diagnostics.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var subject = cert.Subject ?? "";
            var publisherName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            if (!string.Equals(publisherName, RequiredPublisher, StringComparison.OrdinalIgnoreCase))
                return new(false, "wrong_publisher", subject);
            return new(true, "ok", subject);
        }
        catch
        {
            // Any exception, e.g. CreateFromSignedFile throwing on a file with no embedded
            // signature, maps to this single reason code.
            return new(false, "unsigned_or_unreadable", null);
        }
    }

    public static async Task<(bool Ok, string? DownloadedPath)> DownloadAndGateAsync(
        AppVersionInfo info,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // Reachability, URL and hash are all required before anything else is checked.
        if (!info.Reachable || string.IsNullOrWhiteSpace(info.SetupUrl)
            || string.IsNullOrWhiteSpace(info.SetupSha256))
            return (false, "manifest_incomplete");

        if (!info.SetupUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !info.SetupUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            && !IsLocalQaFixture(info.SetupUrl) && !IsLoopbackHttp(info.SetupUrl))
            return (false, "url_not_https");

        // The size must lie between 1 byte and 1 GiB (1,073,741,824 bytes), and it becomes the
        // exact length the download must reach.
        if (info.SetupSizeBytes <= 0 || info.SetupSizeBytes > 1024L * 1024L * 1024L)
            return (false, "setup_size_out_of_bounds");

        // Links the caller's token with a ten-minute deadline, so either one cancels the manifest
        // fetch and the download.
        using var downloadDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        downloadDeadline.CancelAfter(TimeSpan.FromMinutes(10));
        ct = downloadDeadline.Token;

        // Only a client created here is disposed; with redirects off, a 3xx answer fails
        // EnsureSuccessStatusCode instead of being followed.
        var own = http == null;
        http ??= new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromMinutes(10) };
        try
        {
            // The environment variable can point the check at another manifest; otherwise the
            // production endpoint is used.
            var manifestUrl = Environment.GetEnvironmentVariable("CYLETIX_APP_UPDATE_MANIFEST_URL");
            if (string.IsNullOrWhiteSpace(manifestUrl))
                manifestUrl = "https://updates.example/api/app-version.php";
            // The offer must be confirmed against the manifest before anything is downloaded.
            if (!string.IsNullOrWhiteSpace(manifestUrl))
            {
                var offer = await VerifyOfferAsync(http, manifestUrl!, info, ct).ConfigureAwait(false);
                if (!offer.Ok) return (false, offer.Reason);
            }

            // Staged under CommonApplicationData with a fixed file name, so each run overwrites
            // the previous pending setup.
            var stage = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "app-update");
            Directory.CreateDirectory(stage);
            var dest = Path.Combine(stage, "CyleTix-TotalSecurity-Setup-pending.exe");
            // Records the running version beside the setup; failing to write it does not stop the
            // update.
            try { await File.WriteAllTextAsync(Path.Combine(stage, "rollback-version.txt"), AppBuildInfo.VersionNumeric, ct).ConfigureAwait(false); } catch { }

            // Drive paths are copied from disk; every other URL goes through HttpClient.
            if (IsLocalQaFixture(info.SetupUrl))
            {
                File.Copy(info.SetupUrl, dest, overwrite: true);
            }
            else
            {
                using var resp = await http.GetAsync(info.SetupUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var dst = File.Create(dest);
                var expectedLength = resp.Content.Headers.ContentLength;
                // A Content-Length that disagrees with the offer fails before any byte is read,
                // e.g. 5,000,000 announced against 4,999,999 offered.
                if (expectedLength.HasValue && expectedLength.Value != info.SetupSizeBytes) throw new InvalidDataException("setup_content_length_mismatch");
                var buffer = new byte[131_072];
                var total = 0L;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // The running total is checked as each chunk arrives, so a server sending more
                    // than promised never gets more than the offered size written to dest.
                    if (total > info.SetupSizeBytes) throw new InvalidDataException("setup_download_size_limit");
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }

            // This catches short downloads and copies. The checks then go size, hash, signature,
            // and each failure deletes the rejected file.
            if (info.SetupSizeBytes > 0 && new FileInfo(dest).Length != info.SetupSizeBytes)
            {
                try { File.Delete(dest); } catch { }
                return (false, "size_mismatch_partial");
            }
            if (!Sha256Matches(dest, info.SetupSha256))
            {
                try { File.Delete(dest); } catch { }
                return (false, "sha256_mismatch");
            }
            var auth = VerifyAuthenticodePublisher(dest);
            if (!auth.Ok)
            {
                try { File.Delete(dest); } catch { }
                return (false, auth.Reason);
            }
            // On success the second item is the staged path; on failure it holds the reason code.
            return (true, dest);
        }
        catch (Exception ex)
        {
            // Exceptions, including the deadline, cancellation and HTTP errors, become
            // "download_failed:" plus the type name, e.g. "download_failed:HttpRequestException".
            return (false, "download_failed:" + ex.GetType().Name);
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    /// <summary>
    /// Paths on drive C: or D: are treated as local fixtures that are read from disk instead of
    /// fetched.
    /// </summary>
    private static bool IsLocalQaFixture(string url) =>
        url.StartsWith("D:\\", StringComparison.OrdinalIgnoreCase)
        || url.StartsWith("C:\\", StringComparison.OrdinalIgnoreCase);

    private static async Task<(bool Ok, string Reason)> VerifyOfferAsync(
        HttpClient http, string manifestUrl, AppVersionInfo info, CancellationToken ct)
    {
        // Only the exact production endpoint (https, port 443, fixed path, no user info) takes
        // this branch; any other manifest URL goes straight to signed-manifest verification.
        if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri)
            && manifestUri.Scheme == Uri.UriSchemeHttps && manifestUri.Host == "updates.example"
            && manifestUri.Port == 443 && manifestUri.AbsolutePath == "/api/app-version.php"
            && string.IsNullOrEmpty(manifestUri.UserInfo))
        {
            // The public endpoint may emit flags instead of a detached signature; then the offer
            // must match it exactly and the setup must pass the Authenticode check afterwards.
            if (!info.Signed || !Uri.TryCreate(info.SetupUrl, UriKind.Absolute, out var setup)
                || setup.Scheme != Uri.UriSchemeHttps || setup.Host != "updates.example"
                || setup.Port != 443 || !string.IsNullOrEmpty(setup.UserInfo))
                return (false, "production_offer_invalid");
            // The body is capped at 4 MiB (4,194,304 bytes).
            var manifestJson = await HttpBodyLimit.GetTextAsync(http, manifestUrl, 4_194_304, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(manifestJson);
            var root = doc.RootElement;
            // A non-empty manifest_signature sends the offer through the full signed check, which
            // downloads the manifest again.
            if (root.TryGetProperty("manifest_signature", out var signature)
                && signature.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(signature.GetString()))
                return await VerifySignedAppManifestAsync(http, manifestUrl, info, ct).ConfigureAwait(false);
            // signed must be JSON true, setup_url must match the offer by ordinal comparison and
            // setup_sha256 must match ignoring case.
            if (!root.TryGetProperty("signed", out var signed) || signed.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("setup_url", out var urlNode) || urlNode.GetString() != info.SetupUrl
                || !root.TryGetProperty("setup_sha256", out var shaNode)
                || !string.Equals(shaNode.GetString(), info.SetupSha256, StringComparison.OrdinalIgnoreCase))
                return (false, "production_offer_mismatch");
            // The caller checks only Ok; the Authenticode check on the downloaded setup still
            // follows.
            return (true, "https_offer_authenticode_required");
        }
        return await VerifySignedAppManifestAsync(http, manifestUrl, info, ct).ConfigureAwait(false);
    }

    private static bool IsLoopbackHttp(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return false;
        return uri.IsLoopback
               || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<(bool Ok, string Reason)> VerifySignedAppManifestAsync(
        HttpClient http, string manifestUrl, AppVersionInfo info, CancellationToken ct)
    {
        try
        {
            if (!manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !IsLocalQaFixture(manifestUrl)
                && !manifestUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return (false, "manifest_url_not_https");

            string json = IsLocalQaFixture(manifestUrl)
                ? await File.ReadAllTextAsync(manifestUrl, ct).ConfigureAwait(false)
                : await HttpBodyLimit.GetTextAsync(http, manifestUrl, 4_194_304, ct).ConfigureAwait(false);

            string? sigText = null;
            // The signature sits beside the manifest: ".../app.json" becomes ".../app.sig", and
            // any other URL gets ".sig" appended, e.g. ".../app-version.php.sig".
            var sigUrl = manifestUrl.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? manifestUrl[..^5] + ".sig"
                : manifestUrl + ".sig";
            // Fetching the signature is best effort; a missing file, failed request or non-success
            // status leaves sigText null, and Validate decides what that means.
            try
            {
                if (IsLocalQaFixture(sigUrl) && File.Exists(sigUrl))
                    sigText = (await File.ReadAllTextAsync(sigUrl, ct).ConfigureAwait(false)).Trim();
                else if (!IsLocalQaFixture(sigUrl))
                {
                    using var sresp = await http.GetAsync(sigUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    if (sresp.IsSuccessStatusCode)
                    {
                        // Capped at 16 KiB and read as trimmed UTF-8 text.
                        var signatureBytes = await HttpBodyLimit.ReadAsync(sresp.Content, 16 * 1024, ct).ConfigureAwait(false);
                        sigText = System.Text.Encoding.UTF8.GetString(signatureBytes).Trim();
                    }
                }
            }
            catch { }

            // A missing public key is passed on as null rather than failing here; Validate also
            // receives the running version.
            var pubPath = UpdateManifestClient.ResolvePublicKeyPath();
            var pubPem = pubPath is not null ? await File.ReadAllTextAsync(pubPath, ct).ConfigureAwait(false) : null;
            var (ok, reason, manifest) = AppUpdateManifestVerifier.Validate(json, sigText, pubPem, AppBuildInfo.VersionNumeric);
            if (!ok || manifest is null) return (false, reason);
            // The signed manifest must agree with the offer on URL (ordinal), hash (ignoring
            // case), size and the version the coordinator targets: the update version, else the
            // latest.
            var expectedVersion = string.IsNullOrWhiteSpace(info.UpdateVersion) ? info.LatestVersion : info.UpdateVersion;
            if (!string.Equals(manifest.Url, info.SetupUrl, StringComparison.Ordinal)
                || !string.Equals(manifest.Sha256, info.SetupSha256, StringComparison.OrdinalIgnoreCase)
                || manifest.Size != info.SetupSizeBytes
                || !string.Equals(manifest.Version, expectedVersion, StringComparison.Ordinal))
                return (false, "signed_manifest_offer_mismatch");
            return (true, "ok");
        }
        catch (Exception ex)
        {
            // Any exception, such as invalid JSON or a file error, becomes
            // "manifest_fetch_failed:" plus the type name.
            return (false, "manifest_fetch_failed:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Signatures of the setup, the updater and the updater's sibling .dll are checked again at
    /// launch time, not only after download.
    /// </summary>
    public static bool StartSilentInstall(string setupPath, string? logPath = null, string? targetVersion = null)
    {
        try
        {
            var updater = ResolveUpdaterPath();
            if (updater is null || !File.Exists(setupPath) || !VerifyAuthenticodePublisher(setupPath).Ok
                || !VerifyAuthenticodePublisher(updater).Ok
                || !VerifyAuthenticodePublisher(Path.ChangeExtension(updater, ".dll")).Ok)
                return false;
            var intended = targetVersion ?? FileVersionInfo.GetVersionInfo(setupPath).FileVersion?.Trim() ?? "";
            if (!string.Equals(intended, FileVersionInfo.GetVersionInfo(setupPath).FileVersion?.Trim(), StringComparison.Ordinal))
                return false;
            var manifestUrl = Environment.GetEnvironmentVariable("CYLETIX_APP_UPDATE_MANIFEST_URL")
                ?? "https://updates.example/api/app-version.php";
            // Passes the updater, setup path, running version, intended version and manifest URL
            // to the handoff; a null start info means the handoff was refused.
            var psi = AppUpdateHandoff.CreateForwardUpdateStartInfo(
                updater, setupPath, AppBuildInfo.VersionNumeric, intended, manifestUrl);
            if (psi is null) return false;
            // A null result from Process.Start counts as failure, as does any exception.
            return Process.Start(psi) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the Program Files updater only when the app itself runs from that install folder, so
    /// the updater beside the running app is the installed one; otherwise null, which makes
    /// StartSilentInstall return false.
    /// </summary>
    public static string? ResolveUpdaterPath()
    {
        try
        {
            var loaded = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "CyleTixUpdater.exe"));
            var installed = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "CyleTix", "CyleTixUpdater.exe"));
            if (File.Exists(installed)
                && string.Equals(loaded, installed, StringComparison.OrdinalIgnoreCase))
                return installed;
        }
        catch { }
        return null;
    }
}
