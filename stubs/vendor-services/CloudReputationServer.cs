// STAND-IN for the vendor's cloud hash reputation service (https://reputation.example/api/cloud-hash-check.php),
// pointed at by CYLETIX_CLOUD_LOOKUP_URL. It answers from a hash list it is given ("sha256 [verdict]" lines,
// verdict clean|suspicious|malicious, default malicious; '#' comments), in both request shapes the GUI sends:
//   CloudHashClient        {sha256, filename, source, entropy, valueless} -> {verdict, cache_ttl_seconds}
//   CloudReputationClient  {digest}                                      -> {verdict: clean|file-infected|heur-detect}
// A hash not on the list is "unknown".
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyleTix.VendorServices;

public sealed class CloudReputationServer : IRoute
{
    readonly string _path;
    readonly Dictionary<string, string> _verdicts = new(StringComparer.OrdinalIgnoreCase);

    public CloudReputationServer(string path, string? hashList)
    {
        _path = path;
        if (hashList == null) return;
        foreach (var raw in File.ReadAllLines(hashList))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (!Regex.IsMatch(parts[0], @"\A[0-9A-Fa-f]{64}\z")) continue;
            var verdict = parts.Length > 1 && parts[1] is "clean" or "suspicious" or "malicious" ? parts[1] : "malicious";
            _verdicts[parts[0]] = verdict;
        }
    }

    public string Path => _path;
    public int Count => _verdicts.Count;

    public Reply? Answer(string method, string path, string query, string body)
    {
        if (method != "POST" || path != _path) return null;
        var request = Listener.Object(body);
        var digest = Listener.Str(request, "digest");
        var sha256 = digest.Length > 0 ? digest : Listener.Str(request, "sha256");
        if (!Regex.IsMatch(sha256, @"\A[0-9A-Fa-f]{64}\z"))
            return Reply.Json(new JsonObject { ["error"] = "sha256_invalid" }, 400);
        var verdict = _verdicts.TryGetValue(sha256, out var v) ? v : "unknown";
        if (digest.Length > 0)
            return Reply.Json(new JsonObject { ["verdict"] = verdict switch { "malicious" => "file-infected", "suspicious" => "heur-detect", _ => verdict } });
        return Reply.Json(new JsonObject { ["verdict"] = verdict, ["cache_ttl_seconds"] = verdict == "unknown" ? 60 : 3600 });
    }
}
