using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleTix.Vapt;

namespace CyleTix.Tests.Vapt;

public class WebsiteScanTests
{
    /// <summary>A plain HTTP/1.1 server on 127.0.0.1 that answers each request from a table of paths.</summary>
    sealed class LocalSite : IDisposable
    {
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        internal readonly ConcurrentQueue<string> Requests = new();
        internal string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        internal LocalSite(Func<string, (int Status, string Headers, string Body)> answer)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    using (client)
                    {
                        var stream = client.GetStream(); var reader = new StreamReader(stream, Encoding.ASCII);
                        var line = await reader.ReadLineAsync() ?? ""; while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        var path = line.Split(' ').ElementAtOrDefault(1) ?? ""; Requests.Enqueue(path);
                        var (status, headers, body) = answer(path); var bytes = Encoding.UTF8.GetBytes(body);
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\n{headers}Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
                        await stream.WriteAsync(head, 0, head.Length); await stream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
            });
        }
        public void Dispose() => listener.Stop();
    }

    static (int, string, string) Site(string path) => path switch
    {
        "/" => (200, "Server: Apache/2.4.1\r\nContent-Security-Policy: default-src 'self'; frame-ancestors 'none'\r\nX-Content-Type-Options: nosniff\r\nSet-Cookie: session=abc; Path=/\r\n", "<html>home</html>"),
        "/.git/HEAD" => (200, "", "ref: refs/heads/main\n"),
        WebsiteScanner.TokenPath => (200, "", "owner-token-42\n"),
        _ => (404, "", "not found"),
    };

    static Finding One(Assessment a, string id) => Assert.Single(a.Findings, f => f.Id == id);

    [Fact]
    public async Task ScanOfOwnedLocalSiteReportsItsHeadersAndExposures()
    {
        using var site = new LocalSite(Site);
        // At 4 requests per second the three requests take at least half a second.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var a = await WebsiteScanner.Scan(site.Url, new WebsiteOptions(true, RequestsPerSecond: 4, TimeoutSeconds: 5));
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(450), clock.Elapsed.ToString());
        Assert.Equal("Website", a.Module);
        Assert.Equal(site.Url, a.Target);
        Assert.Equal(new[] { "/", "/.git/HEAD", "/.env" }, site.Requests.ToArray());
        Assert.False(One(a, "https").Passed);
        Assert.Null(One(a, "hsts").Passed);
        Assert.True(One(a, "csp").Passed);
        Assert.True(One(a, "nosniff").Passed);
        Assert.True(One(a, "framing").Passed);
        Assert.False(One(a, "referrer").Passed);
        Assert.Equal("Server: Apache/2.4.1", One(a, "server-banner").Evidence);
        Assert.Equal("Missing attributes: session", One(a, "cookies").Evidence);
        Assert.Equal("Served: /.git/HEAD", One(a, "exposed-files").Evidence);
        Assert.StartsWith("Ownership: the target resolves only to loopback", a.Limitations[0]);
    }

    [Fact]
    public async Task WithoutConsentNothingIsRequested()
    {
        using var site = new LocalSite(Site);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => WebsiteScanner.Scan(site.Url, new WebsiteOptions(false)));
        Assert.Empty(site.Requests);
    }

    [Fact]
    public async Task TokenOwnershipNeedsTheMatchingToken()
    {
        using var site = new LocalSite(Site);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => WebsiteScanner.Scan(site.Url, new WebsiteOptions(true, OwnershipMode.HttpToken, "", 10, 5)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => WebsiteScanner.Scan(site.Url, new WebsiteOptions(true, OwnershipMode.DnsTxt, "", 10, 5)));
        Assert.Empty(site.Requests);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => WebsiteScanner.Scan(site.Url, new WebsiteOptions(true, OwnershipMode.HttpToken, "someone-else", 10, 5)));
        Assert.Equal(new[] { WebsiteScanner.TokenPath }, site.Requests.ToArray());
        var a = await WebsiteScanner.Scan(site.Url, new WebsiteOptions(true, OwnershipMode.HttpToken, "owner-token-42", 10, 5));
        Assert.Equal($"Ownership proven by the token served at {WebsiteScanner.TokenPath}.", a.Limitations[0]);
    }

    [Fact]
    public async Task SilentSiteTimesOut()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
        try { await Assert.ThrowsAsync<TimeoutException>(() => WebsiteScanner.Scan($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", new WebsiteOptions(true, TimeoutSeconds: 1))); }
        finally { silent.Stop(); }
    }
}
