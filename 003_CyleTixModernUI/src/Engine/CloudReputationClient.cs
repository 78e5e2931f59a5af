/*
 * Looks up a reputation verdict for a SHA-256 digest by posting only the normalized hex digest to
 * an HTTPS endpoint, and keeps accepted verdicts in memory for one day. LookupAsync checks its
 * input, answers from the cache while an entry is fresh, and otherwise calls the injected or
 * default transport under a linked timeout. Only three known verdict strings are accepted; these
 * are stored under a lock that also trims the cache to 256 entries. Invalid input, thrown errors,
 * timeouts and unknown replies all return null and are never cached.
 */
using System.Collections.Concurrent;using System.Buffers.Binary;using CyleTix.Canary;using System.Security.Cryptography;using System.IO.Compression;using System.Security.Principal;using System.Linq;
using System.Reflection.PortableExecutable;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Bounded, transient-only SHA-256 reputation lookup.  The request contains no
/// local paths; timeout/network failure is local-only; only exact receipts
/// promote a verdict.  File bytes are never transmitted.
/// </summary>
public sealed class CloudReputationClient
{
    public sealed record Verdict(string Value);
    /// <summary>Count of cached verdicts.  Exposed for tests/diagnostics; not for callers to depend on.</summary>
    public int CacheCount => cache.Count;

    /// <summary>
    /// Keyed by the lowercase digest; the timestamp comes from the injected clock and drives both
    /// one-day expiry and oldest-first eviction.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Verdict Verdict, DateTimeOffset At)> cache = new();
    private readonly object gate = new();
    private readonly Func<Uri, string, CancellationToken, Task<string?>> transport;
    private readonly Func<DateTimeOffset> now;
    private readonly TimeSpan timeout;
    /// <summary>
    /// Redirects are off, so a 3xx reply is not followed; it fails IsSuccessStatusCode in Send and
    /// becomes null.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public CloudReputationClient(Func<Uri, string, CancellationToken, Task<string?>>? transport = null,
        TimeSpan? timeout = null, Func<DateTimeOffset>? clock = null)
    {
        // Tests can inject a transport and clock; by default requests go through Send and
        // wall-clock UTC.
        this.transport = transport ?? Send;
        this.timeout = timeout ?? TimeSpan.FromSeconds(5d);
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public static bool IsValidSha256Hex(string? digest)
        => digest?.Length == 64 && digest.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    public async Task<string?> LookupAsync(string digest, string endpoint, CancellationToken ct = default)
    {
        // Normalizing before validation and caching makes upper- and lowercase forms of one digest
        // share a single entry.
        string value = digest.Trim().ToLowerInvariant();
        if (!IsValidSha256Hex(value) || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;
        // An entry exactly one day old counts as stale and triggers a new request.
        if (cache.TryGetValue(value, out var hit) && now() - hit.At < TimeSpan.FromDays(1))
            return hit.Verdict.Value;
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timed.CancelAfter(timeout);
        string? verdict;
        try { verdict = await transport(uri, value, timed.Token).ConfigureAwait(false); }
        catch { return null; }
        if (verdict is not ("clean" or "file-infected" or "heur-detect"))
            return null;
        lock (gate)
        {
            cache[value] = (new Verdict(verdict), now());
            // Each pass removes the entry with the earliest timestamp, so adding the 257th digest
            // evicts exactly one.
            while (cache.Count > 256)
                if (cache.OrderBy(x => x.Value.At).Select(x => x.Key).FirstOrDefault() is { } oldest)
                cache.TryRemove(oldest, out _);
        }
        return verdict;
    }

    private static async Task<string?> Send(Uri endpoint, string digest, CancellationToken ct)
    {
        using var body = new StringContent(JsonSerializer.Serialize(new { digest }), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(endpoint, body, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return doc.RootElement.TryGetProperty("verdict", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }
}
