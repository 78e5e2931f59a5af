using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Cloud hash reputation, as the vault's "Submit" and the real-time shield ask it (CloudHashClient),
/// against the reputation stand-in holding <see cref="VendorServices.ListedHash"/>; the user switch keeps it quiet.</summary>
[Collection("GUI data directory")]
public sealed class CloudJobTests : JobEnvironment
{
    static string? Lookup(string sha256) =>
        ((Task<string?>)Internal.Call("CyleTix.ModernUI.Engine.CloudHashClient", "LookupAsync", sha256, "", "scan", null, null, default(CancellationToken))!)
            .GetAwaiter().GetResult();

    [Fact]
    public void ListedHashIsMaliciousOthersUnknownAndTheSwitchStopsLookups()
    {
        Assert.Equal("malicious", Lookup(VendorServices.ListedHash));
        var other = new string('7', 64);
        Assert.Equal("unknown", Lookup(other));

        CloudReputation.Enabled = false;
        Assert.Null(Lookup(new string('8', 64)));
    }
}
