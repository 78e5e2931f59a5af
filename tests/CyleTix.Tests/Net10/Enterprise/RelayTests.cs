/*
 * Tests the two relays and the private-address check used for plain HTTP origins. The content
 * relay serves files named by their SHA-256 hex and answers 404 for unknown names or query
 * strings. It answers 409 once a cached file no longer matches its name, and Fetch then throws.
 * The definition relay serves the required definition files to the feed client and refuses other
 * paths. Both relays are awaited after cancellation so their tasks complete within the test.
 */
using System.Net;
using System.Security.Cryptography;
using CyleTix.EnterpriseSlice;
using Agent = CyleTix.EnterpriseSlice.EnterpriseAgent;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class RelayTests(EnterpriseConsoleFixture console)
{
    [Fact]
    public async Task A_relay_serves_its_cache_to_Fetch_and_refuses_a_corrupt_copy()
    {
        var served = console.Dir("relay-cache");
        // 70000 random bytes, so the content is unique to this run.
        var content = RandomNumberGenerator.GetBytes(70000);
        var hash = Convert.ToHexStringLower(SHA256.HashData(content));
        // CachePath places the file under the lower-case hex SHA-256 of its contents, which is
        // also the URL path.
        File.WriteAllBytes(EnterpriseRelay.CachePath(served, hash), content);
        int port = LoopbackPort.Free();
        // The 30-second timeout stops the relay even if the test fails before its own Cancel call.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var relay = EnterpriseRelay.Serve("127.0.0.1", port, served, stop.Token);
        using var http = new HttpClient();
        // Fetch downloads into a separate agent cache and is given the expected hash.
        var fetched = await EnterpriseRelay.Fetch(http, new Uri($"http://127.0.0.1:{port}/{hash}"), console.Dir("agent-cache"), hash, CancellationToken.None);
        Assert.Equal(content, File.ReadAllBytes(fetched));
        // An unknown 64-character name returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/{new string('1', 64)}")).StatusCode);
        // A query string on a valid name is refused too.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/{hash}?x=1")).StatusCode);
        File.WriteAllText(EnterpriseRelay.CachePath(served, hash), "corrupted");
        // After the cached bytes are replaced, the relay returns 409 instead of serving them.
        Assert.Equal(HttpStatusCode.Conflict, (await http.GetAsync($"http://127.0.0.1:{port}/{hash}")).StatusCode);
        // Fetch reports that 409 response as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => EnterpriseRelay.Fetch(http, new Uri($"http://127.0.0.1:{port}/{hash}"), console.Dir("agent-cache"), hash, CancellationToken.None));
        stop.Cancel();
        await relay;
        // Cancellation ends the serve loop normally, not with a faulted or cancelled task.
        Assert.True(relay.IsCompletedSuccessfully);
    }

    [Fact]
    public async Task An_agent_installs_the_signed_definition_set_from_a_definition_relay()
    {
        var source = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(source.FullName, "004_CyleTixEngineHost", "definitions"))) source = source.Parent!;
        var set = Path.Combine(source.FullName, "004_CyleTixEngineHost", "definitions");
        int port = LoopbackPort.Free();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var relay = EnterpriseDefinitionRelay.Serve("127.0.0.1", port, set, stop.Token);
        var installed = console.Dir("relay-installed");
        // Installs through the definition relay into a fresh directory.
        await CyleTix.Detection.PavFeedClient.UpdateFromRelayAsync(installed, new Uri($"http://127.0.0.1:{port}/"));
        // Every file the feed client requires must be byte-identical to its source.
        Assert.All(CyleTix.Detection.PavFeedClient.Required, name => Assert.Equal(File.ReadAllBytes(Path.Combine(set, name)), File.ReadAllBytes(Path.Combine(installed, name))));
        using var http = new HttpClient();
        // Program.cs, a query string, and a subdirectory path all get 404.
        foreach (var refused in new[] { "Program.cs", "manifest.json?x=1", "sub/manifest.json" })
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/{refused}")).StatusCode);
        stop.Cancel();
        await relay;
    }

    [Fact]
    public void Plain_HTTP_origins_count_as_LAN_only_on_private_addresses()
    {
        // Loopback, the RFC 1918 ranges, link-local, IPv6 unique-local and link-local, and an
        // IPv4-mapped private address all count as private.
        foreach (var lan in new[] { "127.0.0.1", "10.1.2.3", "172.16.0.1", "172.31.255.255", "192.168.1.1", "169.254.1.1", "::1", "fd00::1", "fe80::1", "::ffff:10.0.0.1" })
            Assert.True(Agent.PrivateAddress(IPAddress.Parse(lan)), lan);
        // Just outside 172.16/12, a neighbour of 192.168/16, public IPv4, IPv6 documentation
        // space, and an IPv4-mapped public address are all treated as not private.
        foreach (var wan in new[] { "8.8.8.8", "172.15.0.1", "172.32.0.1", "192.169.0.1", "2001:db8::1", "::ffff:8.8.8.8" })
            Assert.False(Agent.PrivateAddress(IPAddress.Parse(wan)), wan);
    }
}
