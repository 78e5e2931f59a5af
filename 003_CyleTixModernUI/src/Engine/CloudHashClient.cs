using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Hash-only cloud reputation, sitting between the on-device definitions and
/// a full scan. Sends the SHA256 (+ filename, source and a few scoring
/// signals) upstream and gets back a verdict. Fail-open: a slow, missing or
/// wrong server degrades this subsystem to safe absence and the local engine decides.
/// </summary>
internal static class CloudHashClient
{
    /// <summary>
    /// Keys compare case-insensitively so upper and lower hex forms of one hash share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Cached> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Redirects are not followed, and the short timeout bounds how long a scan worker waits on the
    /// network.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(2.5) };

    /// <summary>
    /// Re-verify persistence that is already on the machine. Purely additive:
    /// it only reports unsigned startup executables for a cloud lookup.
    /// </summary>
    internal static async Task InspectStartupAsync()
    {
        try
        {
            await InspectStartupCoreAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Passive startup review must not emit an avoidable unobserved-task fault.
        }
    }

    private static async Task InspectStartupCoreAsync()
    {
        if (!CloudReputation.Enabled) return;
        var snapshot = StartupPersistenceMonitor.Snapshot();
        if (snapshot is null) return;
        // At most 64 entries are checked per pass.
        foreach (var entry in snapshot.Where(e => e is not null && e.Enabled && !string.IsNullOrWhiteSpace(e.Command)).Take(64))
        {
            try
            {
                var command = Environment.ExpandEnvironmentVariables(entry!.Command).Trim();
                // A quoted command takes the text inside the first quotes; otherwise everything up
                // to the first space, so unquoted paths containing spaces are cut short and then
                // skipped as missing.
                var path = command.StartsWith('"')
                    ? (command.Split('"').ElementAtOrDefault(1) ?? "") : command.Split(' ')[0];
                // Files over 32 MiB (32 << 20 bytes) are not hashed.
                if (!Path.IsPathRooted(path) || !File.Exists(path) || new FileInfo(path).Length > 32L << 20)
                    continue;
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension is not (".exe" or ".scr")) continue;
                // Validly signed executables are never sent; only unsigned ones get a lookup.
                if (CyleTix.Updater.AuthenticodeTrust.IsValid(path)) continue;

                using var stream = File.OpenRead(path);
                var sha = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
                var indicators = new List<string> { "unsigned" };
                if (entry.Classification == StartupPersistenceMonitor.Class.SuspiciousPath)
                    indicators.Add("volatile-path");
                if (FileThreatInspector.IsMasquerade(path))
                    indicators.Add("double-extension");
                // The verdict is discarded; the call only reports the file and fills the cache.
                await LookupAsync(sha, Path.GetFileName(path), "startup", null, indicators.ToArray()).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // An unreadable executable simply carries no server observation.
            }
        }
    }

    /// <summary>
    /// Returns "clean", "suspicious", "malware", or null when unknown/disabled/
    /// unreachable. Never throws. Safe to call per file from scan workers.
    /// </summary>
    internal static async Task<string?> LookupAsync(string sha256, string filename = "",
        string source = "scan", double? entropy = null,
        string[]? suspiciousIndicators = null,
        CancellationToken ct = default)
    {
        // Disabled means offline means unchanged: no connection, no DNS, no sample.
        if (!CloudReputation.Enabled) return null;

        if (Cache.TryGetValue(sha256, out var cached))
        {
            // Expired entries are removed and looked up again rather than served.
            if (cached.Expires > DateTimeOffset.UtcNow) return cached.Verdict;
            Cache.TryRemove(sha256, out _);
        }

        try
        {
            var body = JsonSerializer.Serialize(new
            {
                sha256,
                filename,
                source,
                entropy,
                valueless = suspiciousIndicators ?? []
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(CloudReputation.Url(), content, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = json.RootElement;
            // An "error" property means no verdict, and nothing is cached, so the next call asks
            // again.
            if (root.TryGetProperty("error", out _)) return null;
            var verdict = root.TryGetProperty("verdict", out var verdictElement)
                ? verdictElement.GetString() : null;
            // A server TTL is clamped to 30 seconds to 1 hour; without one, clean is kept 10
            // minutes and anything else 30 seconds.
            var ttl = root.TryGetProperty("cache_ttl_seconds", out var ttlE) && ttlE.ValueKind == JsonValueKind.Number
                ? TimeSpan.FromSeconds(Math.Clamp(ttlE.GetInt32(), 30, 3600))
                : verdict == "clean" ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(30);
            // A missing verdict is not cached, so the next call asks again.
            if (verdict is null) return null;
            Cache[sha256] = new Cached(DateTimeOffset.UtcNow.Add(ttl), verdict);
            // Past 65536 entries the whole cache is dropped instead of evicting single entries.
            if (Cache.Count > 65536) Cache.Clear();
            return verdict;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Unreachable or malformed response: local inspection is already authoritative.
            return null;
        }
    }

    private sealed record Cached(DateTimeOffset Expires, string Verdict);
}
