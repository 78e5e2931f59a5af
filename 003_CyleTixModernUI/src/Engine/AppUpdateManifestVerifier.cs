/*
 * Parses a JSON update manifest, checks its channel, download URL, hash format, publisher and
 * version against the running version, and then verifies an RSA SHA-256 PKCS#1 signature over a
 * re-serialized form of the same JSON. Validate drives the flow: TryParse builds the record
 * through the Str, IntOf, LongOf and BoolOf helpers, and the signature check runs last. The
 * signature may arrive detached or embedded in the manifest, in hex or Base64. Failures come back
 * as a short reason code rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// A separately carried, detached-signed update manifest with
/// cross-field and downgrade checks, applied before executing any installer.
/// </summary>
public sealed record AppUpdateManifest(
    int SchemaVersion,
    string Channel,
    string Version,
    string Url,
    long Size,
    string Sha256,
    string Publisher,
    string ReleaseDate,
    bool Mandatory,
    bool RestartRequired,
    string ReleaseNotes,
    string RollbackVersion,
    string ManifestSignatureBase64);

public static class AppUpdateManifestVerifier
{
    public const string RequiredChannel = "app";
    public const string RequiredPublisher = "CyleTix Private Limited";

    /// <summary>
    /// Returns null for invalid JSON or a non-object root, since TryGetProperty throws on those and
    /// the catch absorbs it. Missing or mistyped fields do not fail; they fall back to an empty
    /// string, 0 or false, and schema_version falls back to 1.
    /// </summary>
    public static AppUpdateManifest? TryParse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Each field tries its main key first and then its alias, such as latest_version or
            // setup_url. The alias is read only when the main key is absent or holds the wrong
            // JSON kind.
            return new AppUpdateManifest(
                SchemaVersion: IntOf(root, "schema_version", 1),
                Channel: Str(root, "channel"),
                Version: Str(root, "version", "latest_version"),
                Url: Str(root, "url", "setup_url"),
                Size: LongOf(root, "size", "setup_size_bytes"),
                Sha256: Str(root, "sha256", "setup_sha256"),
                Publisher: Str(root, "publisher"),
                ReleaseDate: Str(root, "release_date"),
                Mandatory: BoolOf(root, "mandatory", "mandatory_update"),
                RestartRequired: BoolOf(root, "restart_required"),
                ReleaseNotes: Str(root, "release_notes", "notes"),
                RollbackVersion: Str(root, "rollback_version"),
                ManifestSignatureBase64: Str(root, "manifest_signature"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Canonical form: a UTF-8 JSON serialization of every manifest field EXCEPT the
    /// signature and the response echoes, in the order the fields appear in the document.</summary>
    public static byte[] CanonicalBytesForSign(string json)
    {
        // The raw text is parsed again instead of reusing the record, so the signed bytes follow
        // the document's own property order. The signer must therefore serialize in that same
        // order.
        using var doc = JsonDocument.Parse(json);
        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.NameEquals("manifest_signature") || p.NameEquals("status")
                    || p.NameEquals("current_version") || p.NameEquals("update_available")
                    || p.NameEquals("server_time"))
                {
                    continue; // signature + response echoes are not part of the signed form
                }
                // The remaining properties are copied as parsed and written compactly. For
                // example, {"b":1,"status":"x","a":2} becomes {"b":1,"a":2}.
                p.WriteTo(w);
            }
            w.WriteEndObject();
        }
        // ToArray runs only after the using block has disposed the writer, because disposing it
        // flushes its buffered output into the stream.
        return ms.ToArray();
    }

    public static bool VerifyDetachedSignature(byte[] canonicalUtf8, byte[] signature, string publicKeyXml)
    {
        // Any failure, such as malformed key XML, becomes false, so a caller cannot tell a bad key
        // from a bad signature.
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            return rsa.VerifyData(canonicalUtf8, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Validate a fetched manifest against its detached, RSA-signed payload: channel,
    /// publisher, HTTPS URL, SHA-256 presence, downgrade, and signature over the canonical form.</summary>
    public static (bool ok, string reason, AppUpdateManifest? manifest) Validate(
        string json, string? detachedSigBase64OrHex, string publicKeyXml, string currentVersion)
    {
        var m = TryParse(json);
        if (m == null) return (false, "manifest_parse", null);
        if (!string.Equals(m.Channel, RequiredChannel, StringComparison.OrdinalIgnoreCase))
            return (false, "wrong_channel", m);
        if (string.IsNullOrWhiteSpace(m.Url) || !m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return (false, "url_not_https", m);
        if (string.IsNullOrWhiteSpace(m.Sha256) || m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
            return (false, "sha256_missing", m);
        // The publisher only needs to contain the required text somewhere, ignoring case.
        if (m.Publisher.IndexOf(RequiredPublisher, StringComparison.OrdinalIgnoreCase) < 0)
            return (false, "wrong_publisher", m);
        // The check is skipped when currentVersion is blank. Otherwise, a version that
        // AppVersionClient.IsNewer does not rank above the current one is rejected unless the
        // environment variable is exactly "1".
        if (!string.IsNullOrWhiteSpace(currentVersion)
            && !AppVersionClient.IsNewer(m.Version, currentVersion)
            && !string.Equals(Environment.GetEnvironmentVariable("CYLETIX_ALLOW_APP_DOWNGRADE"), "1", StringComparison.Ordinal))
            return (false, "downgrade_blocked", m);

        // A detached signature wins over the embedded manifest_signature. The embedded one is left
        // out of the canonical bytes, so it never covers itself.
        var sigText = !string.IsNullOrWhiteSpace(detachedSigBase64OrHex) ? detachedSigBase64OrHex : m.ManifestSignatureBase64;
        if (string.IsNullOrWhiteSpace(sigText)) return (false, "manifest_signature_missing", m);
        if (string.IsNullOrWhiteSpace(publicKeyXml)) return (false, "public_key_missing", m);

        var sigBytes = TryDecode(sigText);
        if (sigBytes == null || sigBytes.Length == 0) return (false, "manifest_signature_bad_encoding", m);
        // The canonical bytes come from the raw JSON, so properties that TryParse never reads are
        // still covered by the signature.
        if (!VerifyDetachedSignature(CanonicalBytesForSign(json), sigBytes, publicKeyXml))
            return (false, "manifest_signature_invalid", m);
        return (true, "ok", m);
    }

    private static byte[]? TryDecode(string text)
    {
        text = text.Trim();
        try
        {
            // Hex is tried first after removing spaces and line breaks. An even-length, all-hex
            // string such as "abcd" decodes as two hex bytes, even though it is also valid Base64.
            var s = text.Replace(" ", "").Replace("\n", "").Replace("\r", "");
            if (s.Length % 2 == 0 && s.All(Uri.IsHexDigit)) return Convert.FromHexString(s);
        }
        catch { }
        try { return Convert.FromBase64String(text); }
        catch { }
        return null;
    }

    private static string Str(JsonElement r, string key, string? aliasKey = null)
    {
        // A key whose value is a number or null is treated like a missing key rather than
        // converted.
        if (r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        if (aliasKey != null && r.TryGetProperty(aliasKey, out var v2) && v2.ValueKind == JsonValueKind.String) return v2.GetString() ?? "";
        return "";
    }
    /// <summary>
    /// A non-integer or out-of-range number also yields the default.
    /// </summary>
    private static int IntOf(JsonElement r, string k, int d = 0)
        => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : d;
    private static long LongOf(JsonElement r, string key, string? aliasKey = null)
    {
        if (r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (aliasKey != null && r.TryGetProperty(aliasKey, out var v2) && v2.ValueKind == JsonValueKind.Number && v2.TryGetInt64(out var n2)) return n2;
        return 0;
    }
    private static bool BoolOf(JsonElement r, string key, string? aliasKey = null)
    {
        if (r.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)) return v.ValueKind == JsonValueKind.True;
        // The alias counts only when it is literally true, so a false or absent alias gives false.
        return aliasKey != null && r.TryGetProperty(aliasKey, out var v2) && v2.ValueKind == JsonValueKind.True;
    }
}
