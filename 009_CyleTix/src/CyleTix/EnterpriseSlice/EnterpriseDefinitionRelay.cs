using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseDefinitionRelay
{
    /// <summary>
    /// Upper bound on relay requests handled at once.
    /// </summary>
    private const int MaximumConcurrentRequests = 8;

    /// <summary>
    /// Closing a response or listener that already failed or closed is ignored so one broken client
    /// cannot end the relay.
    /// </summary>
    private static void Abandon(Action finish)
    {
        try { finish(); }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// Serves the signed definition set by name (manifest.json, manifest.sig and the files
    /// PavFeedClient requires) from the source directory to LAN agents updating from this relay.
    /// Any other path, any query and any method but GET is 404. Cancellation stops the relay,
    /// cutting transfers in flight, and the task then completes normally.
    /// </summary>
    internal static Task Serve(string host, int port, string sourceDirectory, CancellationToken cancellation)
    {
        var root = Path.GetFullPath(sourceDirectory);
        var served = new HashSet<string>(CyleTix.Detection.PavFeedClient.Required.Append("manifest.json").Append("manifest.sig"), StringComparer.Ordinal);
        return Listen(host, port, async context =>
        {
            var name = context.Request.Url!.AbsolutePath.TrimStart('/');
            var path = Path.Combine(root, name);
            if (context.Request.HttpMethod != "GET" || context.Request.Url.Query.Length != 0 || !served.Contains(name) || !File.Exists(path)) { context.Response.StatusCode = 404; return; }
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            context.Response.ContentLength64 = file.Length;
            await file.CopyToAsync(context.Response.OutputStream, cancellation);
        }, cancellation);
    }

    /// <summary>
    /// The HTTP loop both relays share: at most MaximumConcurrentRequests answers run at once; each
    /// response is closed after its answer, or aborted when the answer fails.
    /// </summary>
    internal static async Task Listen(string host, int port, Func<HttpListenerContext, Task> answer, CancellationToken cancellation)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://" + host + ":" + port + "/");
        listener.Start();
        using var gate = new SemaphoreSlim(MaximumConcurrentRequests);
        var running = new List<Task>();
        using (cancellation.Register(() => Abandon(listener.Stop)))
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { await gate.WaitAsync(cancellation); context = await listener.GetContextAsync(); }
                    catch (Exception ex) when (cancellation.IsCancellationRequested && ex is OperationCanceledException or HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
                    running.RemoveAll(task => task.IsCompleted);
                    running.Add(Task.Run(async () =>
                    {
                        try { await answer(context); Abandon(context.Response.Close); }
                        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { Abandon(context.Response.Abort); }
                        finally { gate.Release(); }
                    }));
                }
            }
            finally
            {
                Abandon(listener.Close);
                await Task.WhenAll(running);
            }
        }
    }
}
