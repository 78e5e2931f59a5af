// STAND-IN for the vendor's definitions feed server: serves the files of one folder over plain
// HTTP on loopback, GET only, one path segment per file, for PavFeedClient.UpdateAsync
// (CYLETIX_DEFINITIONS_MANIFEST_URL=http://127.0.0.1:<port>/manifest.json).
using System.Net;

namespace CyleTix.DefinitionsFeed;

public sealed class FeedServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _root;
    readonly Thread _thread;

    public FeedServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = "feed-server" };
        _thread.Start();
    }

    public int Port { get; }
    public string ManifestUrl => $"http://127.0.0.1:{Port}/manifest.json";

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var response = context.Response;
            try
            {
                // Only a plain file name directly in the feed folder is served.
                string name = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
                string path = Path.Combine(_root, name);
                if (context.Request.HttpMethod != "GET" || name.Length == 0 || name.IndexOfAny(['/', '\\']) >= 0 || name.StartsWith('.') || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    continue;
                }
                byte[] data = File.ReadAllBytes(path);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data);
            }
            catch (Exception e) when (e is IOException or HttpListenerException) { }
        }
    }

    public void Dispose()
    {
        // Close alone: after Stop, Close would bind the port again to drop a prefix that is already gone.
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
