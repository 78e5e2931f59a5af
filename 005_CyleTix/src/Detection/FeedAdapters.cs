/*
 * Turns a six-column feed CSV into expiring SHA-256 indicators with "pending" status, deduplicated
 * by hash. A second importer always throws, so that source cannot be imported.
 */
namespace CyleTix.Detection;

using System.Collections.Frozen;
using Microsoft.VisualBasic.FileIO;

public static class FeedAdapters
{
    public static List<Indicator> TweetFeedCsv(string csvPath, DateTimeOffset now, TimeSpan lifetime)
    {
        // Accepts any positive lifetime up to and including 30 days.
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromDays(30)) throw new InvalidDataException("1-30 day retention required");
        _ = DefinitionJson.ReadFile(csvPath);
        using TextFieldParser parser = new(csvPath);
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(",");
        parser.HasFieldsEnclosedInQuotes = true;
        Dictionary<string, Indicator> values = new(StringComparer.OrdinalIgnoreCase);
        while (!parser.EndOfData)
        {
            string[] fields = parser.ReadFields()!;
            if (fields.Length != 6) throw new InvalidDataException("TweetFeed CSV schema mismatch");
            // The header row is recognised by its column names. It still has to have six fields,
            // because the length check runs first.
            if (fields[0] == "date" && fields[2] == "type") continue;
            if (fields[2] != "sha256") continue;
            // Dates without an offset are read as UTC.
            if (!DateTimeOffset.TryParse(fields[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset firstSeen)) throw new InvalidDataException("Invalid feed date");
            string sha = fields[3].ToLowerInvariant();
            Indicator indicator = new("TF_" + sha, sha, "https://tweetfeed.live/", "CC0-1.0", firstSeen, firstSeen + lifetime, "pending", "https://tweetfeed.live/tos/ section 7; reviewed 2026-10-21; excludes external corroboration");
            // Validation runs before the future-date filter, so an invalid row dated in the future
            // still fails the whole import.
            PackageVerifier.ValidateIndicator(indicator);
            if (firstSeen > now) continue;
            // Keys compare case-insensitively, and the earliest first-seen row wins. For example,
            // one hash dated on day 3 and again on day 1 keeps the day-1 indicator, which expires
            // at day 1 plus the lifetime.
            if (!values.TryGetValue(sha, out Indicator? previous) || firstSeen < previous.FirstSeen) values[sha] = indicator;
        }
        return values.Values.ToList();
    }

    public static List<Indicator> MalwareBazaarRecentCsv(string csvPath, string commercialRightsEvidence, DateTimeOffset now, TimeSpan lifetime) =>
        throw new InvalidDataException("MalwareBazaar import disabled by issue #79: commercial redistribution rights require owner review");
}
