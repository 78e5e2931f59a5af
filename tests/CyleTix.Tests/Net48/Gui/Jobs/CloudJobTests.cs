using System.Net;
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

    [Fact]
    public void AReplyWithoutAVerdictIsAskedAgainNotKeptAsClean()
    {
        int port = LoopbackPort.Free();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(new byte[] { (byte)'{', (byte)'}' }, 0, 2);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL", $"http://127.0.0.1:{port}/");
        var hash = new string('9', 64);
        Assert.Null(Lookup(hash));
        Assert.Null(Lookup(hash));
    }
}
