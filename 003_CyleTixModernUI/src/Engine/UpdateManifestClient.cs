using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Outcome of a STABLE-channel update-manifest check. Read-only: never modifies state, never pushes anything.
/// Trust = the signature over manifest.json, fetched from the adjacent manifest.json.sig.
/// </summary>
/// <param name="Reachable">manifest.json was fetched.</param>
/// <param name="BaseVersion">The curated stable base the manifest points at (baseVersion), or empty when unreachable.</param>
/// <param name="EngineVersion">The engine build the stable base embeds (engineVersion), or empty.</param>
/// <param name="Channel">From the manifest ("stable").</param>
/// <param name="SignaturePresent">manifest.json.sig was fetchable and decodable.</param>
/// <param name="KeyAvailable">A verification key is available, so verification could run.</param>
/// <param name="SignatureVerified">The signature over the raw manifest bytes verified.</param>
/// <param name="Error">Reason when the fetch did not succeed; otherwise empty.</param>
public sealed record ManifestCheck(
    bool Reachable,
    string BaseVersion,
    string EngineVersion,
    string Channel,
    bool SignaturePresent,
    bool KeyAvailable,
    bool SignatureVerified,
    string Error);

/// <summary>
/// STABLE-channel update-manifest fetch + signature verification (read-only).
/// </summary>
public sealed class UpdateManifestClient
{
    /// <summary>Live stable-channel manifest URL.</summary>
    public const string DefaultManifestUrl = "https://updates.example/updates/definitions/manifest.json";

    private readonly string _manifestUrl;

    /// <param name="manifestUrl">Override (tests / alternate mirror); else env <c>CYLETIX_UPDATE_MANIFEST_URL</c>, else the live default.</param>
    public UpdateManifestClient(string? manifestUrl = null)
    {
        _manifestUrl = manifestUrl
            ?? Environment.GetEnvironmentVariable("CYLETIX_UPDATE_MANIFEST_URL")
            ?? DefaultManifestUrl;
    }

    /// <summary>Signature URL for a manifest URL: <c>manifest.json</c> → <c>manifest.sig</c>; other URLs get <c>.sig</c> appended.</summary>
    public static string SigFor(string url)
    {
        if (!url.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return url + ".sig";
        return url[..^".json".Length] + ".sig";
    }

    /// <summary>Resolve the embedded update public key XML from the documented locations; null when absent.</summary>
    public static string? ResolvePublicKeyPath()
    {
        var env = Environment.GetEnvironmentVariable("CYLETIX_UPDATE_PUBLIC_KEY");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
        var baseDir = AppContext.BaseDirectory;
        foreach (var rel in new[]
        {
            @"resources\update-public-key\cyletix-update-public.xml",
            @"..\resources\update-public-key\cyletix-update-public.xml",
            @"engine\update-public-key\cyletix-update-public.xml",
            "cyletix-update-public.xml",
        })
        {
            var p = Path.GetFullPath(Path.Combine(baseDir, rel));
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Fetch the stable manifest + signature and verify the signature. Returns a <see cref="ManifestCheck"/>.
    /// Machine egress flows through <see cref="UpdateProxyConfig.CreateHttpClient"/> when no client is passed.
    /// </summary>
    public async Task<ManifestCheck> CheckStableAsync(HttpClient? http = null, CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        ct = deadline.Token;

        var ownHttp = http is null;
        http ??= UpdateProxyConfig.CreateHttpClient(TimeSpan.FromSeconds(15));
        try
        {
            return await AttemptAsync(http, _manifestUrl, ct).ConfigureAwait(false);
        }
        finally { if (ownHttp) http.Dispose(); }
    }

    private static async Task<ManifestCheck> AttemptAsync(HttpClient http, string manifestUrl, CancellationToken ct)
    {
        byte[] manifestBytes;
        try
        {
            using var resp = await http.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new ManifestCheck(false, "", "", "", false, false, false, $"HTTP {(int)resp.StatusCode}");
            manifestBytes = await HttpBodyLimit.ReadAsync(resp.Content, 4 * 1024 * 1024, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new ManifestCheck(false, "", "", "", false, false, false, ex.Message);
        }

        // Parse the manifest (read-only). Any parse problem yields empty identity fields.
        string baseVer = "", engineVer = "", channel = "";
        try
        {
            using var doc = JsonDocument.Parse(manifestBytes);
            var root = doc.RootElement;
            if (root.TryGetProperty("baseVersion", out var bv) && bv.ValueKind == JsonValueKind.String) baseVer = bv.GetString() ?? "";
            if (root.TryGetProperty("engineVersion", out var ev) && ev.ValueKind == JsonValueKind.String) engineVer = ev.GetString() ?? "";
            if (root.TryGetProperty("channel", out var ch) && ch.ValueKind == JsonValueKind.String) channel = ch.GetString() ?? "";
        }
        catch
        {
            // manifest present but not a recognisable manifest -> identity fields stay empty
        }

        bool sigPresent = false, keyAvail = false, verified = false;
        try
        {
            using var resp = await http.GetAsync(SigFor(manifestUrl), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var sigText = System.Text.Encoding.UTF8.GetString(await HttpBodyLimit.ReadAsync(resp.Content, 16 * 1024, ct).ConfigureAwait(false)).Trim();
                var signature = TryDecodeSignature(sigText);
                sigPresent = signature is { Length: > 0 };
                var keyPath = ResolvePublicKeyPath();
                keyAvail = keyPath is not null;
                if (sigPresent && manifestUrl == DefaultManifestUrl)
                {
                    // Default feed: verified via PavFeedClient, then checked for a current validity window.
                    // Other manifest URLs use the RSA public key file.
                    keyAvail = true;
                    CyleTix.Detection.PavFeedClient.VerifyManifest(manifestBytes, signature!);
                    using var doc = JsonDocument.Parse(manifestBytes);
                    verified = doc.RootElement.GetProperty("expires").GetDateTimeOffset() > DateTimeOffset.UtcNow
                        && doc.RootElement.GetProperty("created").GetDateTimeOffset() <= DateTimeOffset.UtcNow.AddMinutes(5);
                }
                else
                {
                    if (sigPresent && keyAvail)
                    {
                        try
                        {
                            using var rsa = RSA.Create();
                            rsa.FromXmlString(File.ReadAllText(keyPath!));
                            verified = rsa.VerifyData(manifestBytes, signature!, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        }
                        catch
                        {
                            verified = false;
                        }
                    }
                }
            }
        }
        catch
        {
            // signature fetch/verification failure -> manifest still reported as reachable
        }

        return new ManifestCheck(true, baseVer, engineVer, channel, sigPresent, keyAvail, verified, "");
    }

    /// <summary>The manifest .sig is base64; hex is accepted too.</summary>
    private static byte[]? TryDecodeSignature(string text)
    {
        try { return Convert.FromBase64String(text); } catch { }
        try
        {
            text = text.Replace(" ", "").Replace("\n", "").Replace("\r", "");
            if (text.Length % 2 == 0 && System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9A-Fa-f]+$"))
                return Convert.FromHexString(text);
        }
        catch { }
        return null;
    }
}
