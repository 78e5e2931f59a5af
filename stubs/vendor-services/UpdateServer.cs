// STAND-IN for the vendor's update servers: the app-update manifest (https://updates.example/api/app-version.php
// and its detached .sig, read by AppUpdateInstaller through CYLETIX_APP_UPDATE_MANIFEST_URL), the setup it names,
// and the definitions-status manifest (.../updates/definitions/manifest.json + manifest.sig, read by
// UpdateManifestClient through CYLETIX_UPDATE_MANIFEST_URL). Manifests are signed RSA-SHA256 PKCS#1 with
// update-signing-private.pem, a key made for this project; its public half ships with the GUI as
// cyletix-update-public.xml (003_CyleTixModernUI/resources/update-public-key).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyleTix.VendorServices;

/// <summary>The one release the server offers.</summary>
public sealed record Release(string Version, string SetupPath, string SetupUrl, string Sha256, long Size, string Date, string Notes);

public sealed class UpdateServer : IRoute, IDisposable
{
    readonly string _pathBase;
    readonly RSA _key = RSA.Create();
    readonly string? _definitions;
    readonly string _engineVersion;
    readonly string? _appManifest;

    /// <param name="origin">http://127.0.0.1:port of the listener, for the setup URL.</param>
    /// <param name="setup">The setup file offered as <paramref name="version"/>; null offers no release.</param>
    /// <param name="definitions">A definitions folder (pav-manifest.json) the status manifest describes.</param>
    public UpdateServer(string origin, string pathBase, string privateKeyPem, string? setup, string? version,
        string? definitions, string engineVersion)
    {
        _pathBase = pathBase;
        _key.ImportFromPem(privateKeyPem);
        _definitions = definitions;
        _engineVersion = engineVersion;
        if (setup != null)
        {
            if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("a release needs its version");
            var bytes = File.ReadAllBytes(setup);
            Release = new Release(version, Path.GetFullPath(setup),
                origin.TrimEnd('/') + pathBase + "/download/" + Uri.EscapeDataString(Path.GetFileName(setup)),
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes.Length,
                File.GetLastWriteTimeUtc(setup).ToString("yyyy-MM-dd"), "CyleTix " + version);
            _appManifest = SignedAppManifest(Release);
        }
    }

    public Release? Release { get; }
    public string AppManifestPath => _pathBase + "/api/app-version.php";
    public string DefinitionsManifestPath => _pathBase + "/definitions/manifest.json";

    /// <summary>The public half in the XML form the GUI's verifiers read.</summary>
    public string PublicKeyXml => _key.ToXmlString(false);

    public Reply? Answer(string method, string path, string query, string body)
    {
        if (method != "GET" || !path.StartsWith(_pathBase + "/", StringComparison.Ordinal)) return null;
        if (path == AppManifestPath)
            return _appManifest == null ? Reply.NotFound : new Reply(200, "application/json", Encoding.UTF8.GetBytes(_appManifest));
        if (path == AppManifestPath + ".sig")
            return _appManifest == null ? Reply.NotFound : Reply.Text(Sign(CanonicalBytesForSign(_appManifest)));
        if (Release != null && path == _pathBase + "/download/" + Uri.EscapeDataString(Path.GetFileName(Release.SetupPath)))
            return new Reply(200, "application/octet-stream", File.ReadAllBytes(Release.SetupPath));
        if (path == DefinitionsManifestPath || path == _pathBase + "/definitions/manifest.sig")
        {
            var manifest = DefinitionsManifest();
            if (manifest == null) return Reply.NotFound;
            return path.EndsWith(".json", StringComparison.Ordinal) ? new Reply(200, "application/json", manifest) : Reply.Text(Sign(manifest));
        }
        return null;
    }

    string SignedAppManifest(Release release)
    {
        var manifest = new JsonObject
        {
            ["schema_version"] = 1, ["channel"] = "app", ["version"] = release.Version, ["url"] = release.SetupUrl,
            ["size"] = release.Size, ["sha256"] = release.Sha256, ["publisher"] = "CyleTix Private Limited",
            ["release_date"] = release.Date, ["mandatory"] = false, ["restart_required"] = true,
            ["release_notes"] = release.Notes, ["rollback_version"] = "",
        };
        manifest["manifest_signature"] = Sign(CanonicalBytesForSign(manifest.ToJsonString()));
        return manifest.ToJsonString();
    }

    /// <summary>The status of the definitions folder: base version and creation from its pav-manifest.json;
    /// valid for 30 days from its creation.</summary>
    byte[]? DefinitionsManifest()
    {
        var file = _definitions == null ? null : Path.Combine(_definitions, "pav-manifest.json");
        if (file == null || !File.Exists(file)) return null;
        var set = JsonNode.Parse(File.ReadAllText(file))!;
        var created = DateTimeOffset.Parse(set["created"]!.GetValue<string>());
        return JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["channel"] = "stable", ["baseVersion"] = set["baseVersion"]?.GetValue<string>() ?? "",
            ["engineVersion"] = _engineVersion, ["sequence"] = set["sequence"]?.GetValue<long>() ?? 0,
            ["created"] = created.ToString("O"), ["expires"] = created.AddDays(30).ToString("O"),
        });
    }

    string Sign(byte[] data) => Convert.ToBase64String(_key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>The signed form AppUpdateManifestVerifier checks: every top-level property in document order
    /// except the signature and the response echoes, rewritten by Utf8JsonWriter.</summary>
    public static byte[] CanonicalBytesForSign(string json)
    {
        using var doc = JsonDocument.Parse(json);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var p in doc.RootElement.EnumerateObject())
                if (!(p.NameEquals("manifest_signature") || p.NameEquals("status") || p.NameEquals("current_version")
                      || p.NameEquals("update_available") || p.NameEquals("server_time")))
                    p.WriteTo(w);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Part-by-part numeric version comparison, shorter side padded with zeros.</summary>
    public static bool IsNewer(string latest, string current)
    {
        static int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var l = Parts(latest); var c = Parts(current);
        for (int i = 0; i < Math.Max(l.Length, c.Length); i++)
        {
            int lv = i < l.Length ? l[i] : 0, cv = i < c.Length ? c[i] : 0;
            if (lv != cv) return lv > cv;
        }
        return false;
    }

    public void Dispose() => _key.Dispose();
}
