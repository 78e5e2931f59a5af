/*
 * Checks a version endpoint for a newer app build, decides whether to offer the update, and
 * downloads and hash-checks the setup executable. CheckAsync fetches JSON and maps it into an
 * AppVersionInfo record, using fallback keys for several fields. ShouldOfferUpdate and
 * IsStaleOrOlderThanCurrent then compare that record against the client's own version strings
 * using a numeric dotted comparison. DownloadAndVerifyAsync only accepts a narrowly scoped HTTPS
 * URL and a 64-character hex hash, and returns a file path only when the SHA-256 of the written
 * file matches.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Queries the app version endpoint for update detection; setup binaries are separately
/// verified with SHA-256 after download.
/// </summary>
public sealed class AppVersionClient
{
    public string CurrentVersion { get; }

    public string CurrentUpdateVersion { get; }

    /// <summary>
    /// Blank or whitespace arguments fall back to fixed defaults, so CurrentVersion is never empty
    /// and CurrentUpdateVersion is empty only if AppBuildInfo.VersionNumeric is.
    /// </summary>
    public AppVersionClient(string? currentVersion = null, string? currentUpdateVersion = null)
    {
        CurrentVersion = string.IsNullOrWhiteSpace(currentVersion) ? "1.0.4.1" : currentVersion;
        CurrentUpdateVersion = string.IsNullOrWhiteSpace(currentUpdateVersion) ? AppBuildInfo.VersionNumeric : currentUpdateVersion;
    }

    public async Task<AppVersionInfo> CheckAsync(HttpClient? http = null, CancellationToken ct = default)
    {
        // The client is disposed in the finally block only when this method created it; a
        // caller-supplied HttpClient stays open for reuse.
        var dispose = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            var versionUrl = ServiceEndpoints.AppVersionUrl();
            var current = string.IsNullOrWhiteSpace(CurrentUpdateVersion) ? CurrentVersion : CurrentUpdateVersion;
            // The version is appended as a query parameter, joined with '&' when the configured
            // URL already carries a query string and with '?' otherwise.
            var separator = versionUrl.Contains('?') ? '&' : '?';
            var url = versionUrl + separator + "current=" + Uri.EscapeDataString(current);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Prevent stale CDN/browser copies after server updates.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Missing or non-string JSON values become empty strings through Str. Empty values
            // then fall back: update_version to version, and display_version to latest_version.
            var latest = Str(r, "latest_version");
            var updateVersion = Str(r, "update_version");
            if (string.IsNullOrWhiteSpace(updateVersion))
                updateVersion = Str(r, "version");
            var displayVersion = Str(r, "display_version");
            if (string.IsNullOrWhiteSpace(displayVersion))
                displayVersion = latest;

            return new AppVersionInfo(
                Reachable: true,
                LatestVersion: latest,
                BuildNumber: IntOf(r, "build_number"),
                Channel: Str(r, "channel"),
                SetupUrl: Str(r, "setup_url"),
                SetupSha256: string.IsNullOrWhiteSpace(Str(r, "setup_sha256")) ? Str(r, "sha256") : Str(r, "setup_sha256"),
                SetupSizeBytes: LongOf(r, "setup_size_bytes"),
                ChangelogUrl: Str(r, "changelog_url"),
                ReleaseDate: Str(r, "release_date"),
                MinSupported: Str(r, "min_supported_version"),
                Mandatory: BoolOf(r, "mandatory_update"),
                UpdateAvailable: NullableBool(r, "update_available"),
                Signed: BoolOf(r, "signed"),
                Notes: Str(r, "notes"),
                ChangelogSummary: FirstHighlight(r),
                UpdateVersion: updateVersion,
                DisplayVersion: displayVersion
            );
        }
        catch
        {
            // Any failure, including network errors, non-success status codes or malformed JSON,
            // yields Reachable false with empty fields and a null UpdateAvailable, so callers
            // never see an exception from this method.
            return new AppVersionInfo(false, "", 0, "", "", "", 0, "", "", "", false, null, false, "", "", "", "");
        }
        finally { if (dispose) http.Dispose(); }
    }

    /// <summary>
    /// Do not trust a backend boolean by itself. A version endpoint could report
    /// update_available=false while latest_version advanced.
    /// The app performs an independent semantic comparison against its own
    /// build/update version.
    /// </summary>
    public bool ShouldOfferUpdate(AppVersionInfo info)
    {
        // An unreachable feed or a feed reporting a version older than the running build never
        // produces an offer.
        if (!info.Reachable) return false;
        if (IsStaleOrOlderThanCurrent(info)) return false;
        var latest = CanonicalVersion(info);
        var current = CanonicalCurrent();
        // In each branch the result equals IsNewer(latest, current), so the feed's
        // update_available flag cannot force an offer when the numbers do not show a newer
        // version.
        if (info.UpdateAvailable == true && IsNewer(latest, current)) return true;
        // Avoid nagging if feed disagrees with semantic comparison.
        if (info.UpdateAvailable == false && !IsNewer(latest, current)) return false;
        return IsNewer(latest, current);
    }

    public bool IsStaleOrOlderThanCurrent(AppVersionInfo info)
    {
        // With no version fields at all, there is nothing to compare, so the feed is not treated
        // as stale.
        if (!info.Reachable || (string.IsNullOrWhiteSpace(info.LatestVersion) && string.IsNullOrWhiteSpace(info.UpdateVersion)))
            return false;

        var latest = CanonicalVersion(info);
        var current = CanonicalCurrent();
        if (string.IsNullOrWhiteSpace(latest)) return true;
        // Stale means the running version is strictly newer. For example, current 1.2.0 against
        // feed 1.1.9 returns true, while equal versions return false.
        return IsNewer(current, latest);
    }

    private string CanonicalCurrent()
        => string.IsNullOrWhiteSpace(CurrentUpdateVersion) ? CurrentVersion : CurrentUpdateVersion;

    /// <summary>
    /// Preference order is UpdateVersion, then DisplayVersion, then LatestVersion, skipping blank
    /// values.
    /// </summary>
    private static string CanonicalVersion(AppVersionInfo info)
        => string.IsNullOrWhiteSpace(info.UpdateVersion)
            ? (string.IsNullOrWhiteSpace(info.DisplayVersion) ? info.LatestVersion : info.DisplayVersion)
            : info.UpdateVersion;

    /// <summary>
    /// Missing parts are treated as zero, so 1.2 and 1.2.0 compare equal and return false. Parts
    /// compare numerically, so 1.10 is newer than 1.9.
    /// </summary>
    public static bool IsNewer(string latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest)) return false;
        var l = NumParts(latest); var c = NumParts(current);
        for (int i = 0; i < Math.Max(l.Length, c.Length); i++)
        {
            var lv = i < l.Length ? l[i] : 0;
            var cv = i < c.Length ? c[i] : 0;
            if (lv != cv) return lv > cv;
        }
        return false;
    }

    /// <summary>
    /// Only the leading run of digits and dots is parsed. For 1.2.3-qa-rc4 the core 1.2.3 gives
    /// [1,2,3], and the rc number is appended to give [1,2,3,4]. The rc suffix is skipped when the
    /// core already has four parts. A value starting with a letter yields no core parts, and an
    /// empty segment such as 1..2 parses to 0.
    /// </summary>
    private static int[] NumParts(string v)
    {
        if (string.IsNullOrEmpty(v)) return Array.Empty<int>();
        int i = 0; while (i < v.Length && (char.IsDigit(v[i]) || v[i] == '.')) i++;
        var core = v[..i].Trim('.');
        var parts = new List<int>();
        if (core.Length > 0)
            foreach (var s in core.Split('.')) { int.TryParse(s, out var n); parts.Add(n); }

        var qa = System.Text.RegularExpressions.Regex.Match(
            v,
            @"-qa-rc(\d+)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (qa.Success && int.TryParse(qa.Groups[1].Value, out var rc) && parts.Count <= 3)
            parts.Add(rc);

        return parts.ToArray();
    }

    /// <summary>
    /// Download to a temp file and SHA-256 verify before any launch. Returns (ok, path, actualHash, message).
    /// </summary>
    public static async Task<(bool ok, string path, string actualSha, string message)> DownloadAndVerifyAsync(
        string setupUrl, string expectedSha256,
        string? destPath = null,
        HttpClient? http = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(setupUrl) || string.IsNullOrWhiteSpace(expectedSha256))
            return (false, "", "", "missing url or expected hash");

        // The URL must be absolute HTTPS on one fixed host and port 443, with no user info, and
        // its path must start with /download/.
        if (!Uri.TryCreate(setupUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != "cyletix.example"
            || uri.Port != 443
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal))
        {
            return (false, "", "", "download_scope_invalid");
        }

        if (expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
            return (false, "", "", "download_scope_invalid");

        // The linked source adds a ten-minute deadline on top of the caller's token, covering the
        // whole download. Hitting the deadline raises a cancellation exception, which the catch
        // turns into a failure tuple.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        ct = deadline.Token;

        var dispose = http is null;
        // Auto-redirect is off, so a 3xx response fails EnsureSuccessStatusCode instead of
        // following to an unchecked host.
        http ??= new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        var path = destPath ?? Path.Combine(Path.GetTempPath(), "CyleTix-Setup-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
        try
        {
            // ResponseHeadersRead allows the size header to be checked before any body bytes are
            // streamed.
            using var resp = await http.GetAsync(setupUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            if (resp.Content.Headers.ContentLength is > 1073741824)
                throw new InvalidDataException("download_size_limit");
            // The bytes are also counted while copying, because Content-Length can be absent. The
            // inner using blocks close the file before hashing, since File.Create holds the file
            // without sharing and OpenRead would otherwise fail.
            using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var dst = File.Create(path))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > 1_073_741_824)
                        throw new InvalidDataException("download_size_limit");
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }

            var actual = Sha256File(path);
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
                // On a mismatch the file is removed, and the computed hash is still returned for
                // display while the path is left empty.
                return (false, "", actual, "sha256 mismatch — download blocked");
            }
            return (true, path, actual, "");
        }
        catch (Exception ex)
        {
            // This cleans up a partial file on any error, including a caller-supplied destPath.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return (false, "", "", ex.Message);
        }
        finally
        {
            if (dispose) http.Dispose();
        }
    }

    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // The output is lowercase hex, and the comparison above ignores case either way.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    public static string ShortSha(string? sha)
        => string.IsNullOrEmpty(sha) ? "" : (sha.Length > 12 ? sha[..12] : sha);

    /// <summary>
    /// For example, 1572864 bytes gives "1.5 MB". Zero or negative sizes give an empty string so
    /// nothing is shown.
    /// </summary>
    public static string SizeMb(long bytes)
        => bytes <= 0 ? "" : (bytes / 1024.0 / 1024.0).ToString("0.#") + " MB";

    private static string Str(System.Text.Json.JsonElement r, string k)
        => r.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? "" : "";

    private static int IntOf(System.Text.Json.JsonElement r, string k)
        => r.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt32(out var i) ? i : 0;

    private static long LongOf(System.Text.Json.JsonElement r, string k)
        => r.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt64(out var i) ? i : 0;

    private static bool BoolOf(System.Text.Json.JsonElement r, string k)
        => r.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// The result is null when the key is missing or holds anything other than a JSON boolean,
    /// which lets ShouldOfferUpdate tell an absent flag from an explicit false.
    /// </summary>
    private static bool? NullableBool(System.Text.Json.JsonElement r, string k)
        => r.TryGetProperty(k, out var e) ? e.ValueKind == System.Text.Json.JsonValueKind.True ? true
           : e.ValueKind == System.Text.Json.JsonValueKind.False ? false : null : null;

    /// <summary>
    /// Reads changelog[0].highlights[0]. If the first entry is not an object or the highlight is
    /// not a string, the JSON accessors throw, and the catch turns that into an empty string.
    /// </summary>
    private static string FirstHighlight(System.Text.Json.JsonElement r)
    {
        try
        {
            if (r.TryGetProperty("changelog", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Array && c.GetArrayLength() > 0)
            {
                var first = c[0];
                if (first.TryGetProperty("highlights", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.Array && h.GetArrayLength() > 0)
                    return h[0].GetString() ?? "";
            }
        }
        catch { }
        return "";
    }
}
