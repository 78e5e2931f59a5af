/*
 * Asks VirusTotal's v3 file endpoint whether a SHA-256 hash is malicious, keeping one cached
 * verdict per hash on disk under local application data. A process-wide gate and a shared
 * next-request time keep calls at least 1.1 seconds apart, and a 429 reply triggers a 15-second
 * wait and another attempt. Anything that does not prove the file malicious returns false: a
 * malformed hash, an empty key, a network error, a not-found reply or any other non-success
 * status.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

internal static class VirusTotalClient
{
    /// <summary>
    /// Holds the request slot so that reading and updating _nextRequest cannot race between
    /// concurrent callers.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    private static DateTimeOffset _nextRequest;
    private sealed record CachedVerdict(DateTimeOffset Expires, bool Malicious);
    private static string CacheDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "CyleTix", "VtHashCache");
    internal static async Task<bool> IsMaliciousAsync(string sha256, CancellationToken cancellationToken = default)
    {
        // The hash must be exactly 64 hex digits, otherwise the method returns false without
        // touching the cache or the network.
        if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character))) return false;
        // Lowercasing means hashes that differ only in letter case share one cache file.
        var cacheName = sha256.ToLowerInvariant() + ".json";
        var cachePath = Path.Combine(CacheDirectory, cacheName);
        if (File.Exists(cachePath))
        {
            try
            {
                var cached = JsonSerializer.Deserialize<CachedVerdict>(await File.ReadAllTextAsync(cachePath, cancellationToken).ConfigureAwait(false));
                // An expired or null entry falls through to a fresh lookup.
                if (cached != null && cached.Expires > DateTimeOffset.UtcNow) return cached.Malicious;
            }
            catch (IOException) { /* Another scan is writing; retry later. */ }
            catch (JsonException) { /* Corrupt cache entry is disposable. */ }
        }

        // Cache hits are still served when no key is available, because the cache is read first.
        var key = VtApiKeys.Next;
        if (key.Length == 0) return false;
        var url = "https://www.virustotal.com/api/v3/files/"
            + WebUtility.UrlEncode(sha256.ToLowerInvariant());
        HttpResponseMessage response;
        do
        {
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Failures other than cancellation return false, but once cancellation is requested
            // the exception reaches the caller.
            try
            {
                var now = DateTimeOffset.UtcNow;
                // For example, if _nextRequest is T+1.1s and this call arrives at T+0.4s, it waits
                // 0.7 seconds.
                if (_nextRequest > now) await Task.Delay(_nextRequest - now, cancellationToken).ConfigureAwait(false);
                _nextRequest = DateTimeOffset.UtcNow.AddMilliseconds(1100);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("x-apikey", key);
                response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The gate stays held during the 15-second wait, so other callers also pause, and
                // the loop keeps retrying until a non-429 reply or cancellation.
                if ((int)response.StatusCode == 429)
                {
                    response.Dispose();
                    await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                    continue;
                }
                break;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // One missing grant or transient network error must not cause key/proxy enumeration.
                return false;
            }
            finally
            {
                Gate.Release();
            }
        } while (true);
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound) return false; // A miss is not clean proof.
            if (!response.IsSuccessStatusCode) return false; // Missing/limited/private responses prove nothing.
            var body = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var stats = body.GetProperty("data").GetProperty("attributes")
                .GetProperty("last_analysis_stats");
            // For example, 1 malicious and 4 suspicious engine results give false, and 2 malicious
            // results give true.
            var malicious = stats.GetProperty("malicious").GetInt32() >= 2
                || stats.GetProperty("suspicious").GetInt32() >= 5;
            // A failed cache write is ignored, and the verdict is still returned.
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                // The temp name includes the process and thread ids so that concurrent writers
                // never share a file, and the overwriting move then replaces the entry in one
                // step.
                var tempPath = cachePath + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
                await File.WriteAllTextAsync(tempPath,
                    JsonSerializer.Serialize(new CachedVerdict(DateTimeOffset.UtcNow.AddDays(malicious ? 30 : 7), malicious)),
                    cancellationToken).ConfigureAwait(false);
                File.Move(tempPath, cachePath, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return malicious;
        }
    }
}
