/*
 * Rejects a feed input unless a sidecar file binds a review to the input's exact bytes. Every
 * source that sidecar names must also be allowed by the licence policy embedded in the assembly.
 */
namespace CyleTix.Detection;

using System.Text.Json;

public static class FeedLicencePolicy
{
    public static void RequireInput(string input)
    {
        using JsonDocument evidence = JsonDocument.Parse(File.ReadAllBytes(input + ".licence.json"));
        JsonElement root = evidence.RootElement;
        // The sidecar hash must be lowercase hex, because the computed digest is lowercased before
        // the comparison. A missing property makes GetProperty throw rather than fail this check.
        if (root.GetProperty("schema").GetInt32() != 1
            || root.GetProperty("sha256").GetString() != Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input))).ToLowerInvariant()
            || string.IsNullOrWhiteSpace(root.GetProperty("reviewedBy").GetString())
            || string.IsNullOrWhiteSpace(root.GetProperty("reviewedAt").GetString()))
            throw new InvalidDataException("Input requires hash-bound licence provenance");
        using Stream stream = typeof(FeedLicencePolicy).Assembly.GetManifestResourceStream("CyleTix.Detection.feed-licences.json") ?? throw new InvalidDataException("Feed licence policy missing");
        using JsonDocument policy = JsonDocument.Parse(stream);
        JsonElement[] sources = root.GetProperty("sources").EnumerateArray().ToArray();
        if (sources.Length == 0) throw new InvalidDataException("No input sources reviewed");
        // A source passes only if some feed has a matching id, is enabled and has decision ALLOWED
        // or ALLOWED-WITH-ATTRIBUTION.
        foreach (JsonElement source in sources) if (!policy.RootElement.GetProperty("feeds").EnumerateArray().Any(feed => feed.GetProperty("id").GetString() == source.GetString() && feed.GetProperty("enabled").GetBoolean() && feed.GetProperty("decision").GetString() is "ALLOWED" or "ALLOWED-WITH-ATTRIBUTION"))
            throw new InvalidDataException("Source is disabled by the licence policy");
    }
}
