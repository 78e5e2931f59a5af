// Loopback HTTP listener the stand-ins share: one request at a time per route, JSON in and out.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CyleTix.VendorServices;

/// <summary>A reply: status, content type and body.</summary>
public sealed record Reply(int Status, string ContentType, byte[] Body)
{
    public static Reply Json(JsonNode node, int status = 200) => new(status, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString()));
    public static Reply Text(string text, int status = 200) => new(status, "text/plain", Encoding.UTF8.GetBytes(text));
    public static readonly Reply NotFound = Json(new JsonObject { ["error"] = "not_found" }, 404);
}

/// <summary>A part of the stand-in: answers the requests under its path prefix, or returns null.</summary>
public interface IRoute
{
    Reply? Answer(string method, string path, string query, string body);
}

public sealed class Listener : IDisposable
{
    readonly HttpListener _listener = new();
    readonly IReadOnlyList<IRoute> _routes;

    public Listener(string prefix, params IRoute[] routes)
    {
        var host = new Uri(prefix).Host;
        if (!(host == "localhost" || IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
            throw new ArgumentException("the stand-ins listen on loopback only");
        Prefix = prefix.TrimEnd('/') + "/";
        _routes = routes;
        _listener.Prefixes.Add(Prefix);
        // Clients that name the host "localhost" (the Ollama default) send it in the Host header.
        if (host != "localhost") _listener.Prefixes.Add(Prefix.Replace(host, "localhost"));
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public string Prefix { get; }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        Reply reply;
        var request = context.Request;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            var path = request.Url!.AbsolutePath;
            reply = _routes.Select(r => r.Answer(request.HttpMethod, path, request.Url.Query, body)).FirstOrDefault(r => r != null) ?? Reply.NotFound;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or IOException)
        {
            reply = Reply.Json(new JsonObject { ["error"] = "bad_request" }, 400);
        }
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {request.HttpMethod} {request.Url!.AbsolutePath} -> {reply.Status}");
        try
        {
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    /// <summary>The request body as a JSON object; anything else is a bad request.</summary>
    public static JsonObject Object(string body) =>
        JsonNode.Parse(body) as JsonObject ?? throw new FormatException("a JSON object is expected");

    public static string Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
    }
}
