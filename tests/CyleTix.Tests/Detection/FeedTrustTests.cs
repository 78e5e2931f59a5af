using System.Security.Cryptography;
using System.Text;
using CyleTix.Detection;

namespace CyleTix.Tests.Detection;

public class FeedTrustTests
{
    [Fact]
    public void Feed_manifest_pin_names_the_embedded_key()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "stubs", "definitions-feed", "signing-private.pem"))) dir = dir.Parent;
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "definitions-feed", "signing-private.pem")));
        byte[] manifest = Encoding.UTF8.GetBytes("{\"autoUpdate\":true,\"sequence\":1,\"baseVersion\":\"t\",\"files\":[]}");
        byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        PavFeedClient.VerifyManifest(manifest, signature);
        manifest[2] ^= 1;
        Assert.Throws<InvalidDataException>(() => PavFeedClient.VerifyManifest(manifest, signature));
    }
}
