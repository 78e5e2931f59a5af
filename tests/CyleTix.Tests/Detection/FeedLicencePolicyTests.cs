using System.Security.Cryptography;
using CyleTix.Detection;

namespace CyleTix.Tests.Detection;

public class FeedLicencePolicyTests
{
    [Fact]
    public void Licence_policy_admits_only_enabled_allowed_feeds()
    {
        string input = Path.Combine(Path.GetTempPath(), "cyletix-feed-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(input, "date,user,type,value,tags,tweet\n");
        try
        {
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input))).ToLowerInvariant();
            void Review(string source) => File.WriteAllText(input + ".licence.json",
                "{\"schema\":1,\"sha256\":\"" + sha + "\",\"reviewedBy\":\"test\",\"reviewedAt\":\"2026-12-14\",\"sources\":[\"" + source + "\"]}");
            Review("tweetfeed");
            FeedLicencePolicy.RequireInput(input);
            Review("malwarebazaar");
            Assert.Throws<InvalidDataException>(() => FeedLicencePolicy.RequireInput(input));
            Review("unlisted-feed");
            Assert.Throws<InvalidDataException>(() => FeedLicencePolicy.RequireInput(input));
        }
        finally
        {
            File.Delete(input);
            File.Delete(input + ".licence.json");
        }
    }
}
