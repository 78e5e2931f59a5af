// STAND-IN for the CyleTix enterprise console, the PHP server at .../api/enterprise.php that enrols
// endpoint agents and sends them signed commands and policy. That server commands other machines and
// is not part of this repository. This plain program answers only the actions CyleTix.EnterpriseSlice
// calls, on this machine's loopback interface, so enrolment, signed commands, signed policy, receipts
// and telemetry can be exercised:
//   enroll.redeem      token of the right shape, used once -> agent config with the command key held here
//   policy.get         the workspace policy (policy.json in the data directory, else audit-only), signed
//   commands.pending   signed commands queued for the calling device
//   commands.receipt, policy.receipt, audit.ingest, telemetry.ingest, heartbeat -> kept as <action>.jsonl
//   admin.command      (operator) sign a command for a device; queued unless "offline" is true
// Start: EnterpriseConsoleStandIn http://127.0.0.1:<port>/ <data directory>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EnterpriseConsoleStandIn;

public sealed class EnterpriseConsole : IDisposable
{
    const string Tenant = "standin-tenant";
    readonly HttpListener _listener = new();
    readonly string _data;
    readonly RSA _key = RSA.Create();
    readonly object _gate = new();
    readonly ConcurrentDictionary<string, List<JsonNode>> _pending = new();
    readonly Task _loop;

    /// <summary>The endpoint URL agents are pointed at (CYLETIX_ENTERPRISE_URL).</summary>
    public string Url { get; }

    public EnterpriseConsole(string prefix, string dataDirectory)
    {
        var host = new Uri(prefix).Host;
        if (!(host == "localhost" || IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
            throw new ArgumentException("the stand-in listens on loopback only");
        _data = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(_data);
        // The command key persists in the data directory so envelopes stay verifiable across restarts.
        var keyPath = Path.Combine(_data, "command-key.pem");
        if (File.Exists(keyPath)) _key.ImportFromPem(File.ReadAllText(keyPath));
        else { _key.KeySize = 3072; File.WriteAllText(keyPath, _key.ExportPkcs8PrivateKeyPem()); }
        Url = prefix.TrimEnd('/') + "/api/enterprise.php";
        _listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
        _listener.Start();
        _loop = Task.Run(Loop);
    }

    public string CommandPublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        int status = 200; JsonNode reply;
        try
        {
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/api/enterprise.php", StringComparison.Ordinal))
                throw new Refusal(404, "not found");
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = JsonNode.Parse(reader.ReadToEnd()) ?? throw new Refusal(400, "json");
            var action = request["action"]?.GetValue<string>() ?? "";
            reply = action switch
            {
                "enroll.redeem" => Enroll(request, context.Request.Url.GetLeftPart(UriPartial.Path)),
                "admin.command" => Command(request),
                _ => Device(action, request, Bearer(context.Request))
            };
        }
        catch (Refusal r) { status = r.Status; reply = new JsonObject { ["error"] = r.Message }; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or NullReferenceException) { status = 400; reply = new JsonObject { ["error"] = ex.GetType().Name }; }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status; context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes); context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    JsonNode Enroll(JsonNode request, string url)
    {
        var token = request["token"]?.GetValue<string>() ?? "";
        var fingerprint = request["device_fingerprint"]?.GetValue<string>() ?? "";
        if (!Regex.IsMatch(token, "^PAVE-[A-Za-z0-9_-]{43}$")) throw new Refusal(403, "token invalid");
        if (!Regex.IsMatch(fingerprint, "^[0-9a-f]{64}$")) throw new Refusal(400, "device fingerprint");
        var deviceToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (_gate)
        {
            var devices = Load("devices.json");
            if (devices["used_tokens"]!.AsArray().Any(t => t!.GetValue<string>() == token)) throw new Refusal(409, "token already used");
            devices["used_tokens"]!.AsArray().Add(token);
            devices["devices"]![deviceToken] = new JsonObject
            {
                ["device"] = fingerprint, ["hostname"] = request["hostname"]?.GetValue<string>(),
                ["receipt_public_key"] = request["command_public_key"]?.GetValue<string>(), ["enrolled_utc"] = DateTimeOffset.UtcNow.ToString("O")
            };
            File.WriteAllText(Path.Combine(_data, "devices.json"), devices.ToJsonString());
        }
        return new JsonObject { ["url"] = url, ["token"] = deviceToken, ["tenant"] = Tenant, ["device"] = fingerprint, ["command_public_key"] = CommandPublicKeyPem };
    }

    JsonNode Load(string name)
    {
        var path = Path.Combine(_data, name);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))! : new JsonObject { ["used_tokens"] = new JsonArray(), ["devices"] = new JsonObject() };
    }

    string Bearer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        lock (_gate)
            return Load("devices.json")["devices"]![token]?["device"]?.GetValue<string>() ?? throw new Refusal(401, "device token");
    }

    JsonNode Device(string action, JsonNode request, string device)
    {
        switch (action)
        {
            case "policy.get":
                var path = Path.Combine(_data, "policy.json");
                var policy = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject { ["revision"] = 1, ["pillars"] = new JsonObject(), ["dlp"] = new JsonObject { ["usb"] = "audit" } };
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                policy["tenant"] = Tenant; policy["device"] = device; policy["issued"] = now; policy["expires"] = now + 24 * 3600;
                var envelope = Sign(Encoding.UTF8.GetBytes(policy.ToJsonString())); envelope["algorithm"] = "RSA-SHA256";
                return new JsonObject { ["envelope"] = envelope };
            case "commands.pending":
                lock (_gate) return new JsonObject { ["commands"] = new JsonArray(_pending.GetValueOrDefault(device, []).Select(c => c.DeepClone()).ToArray()) };
            case "commands.receipt":
                var id = request["id"]!.GetValue<string>();
                lock (_gate) if (_pending.TryGetValue(device, out var list)) list.RemoveAll(c => c["id"]!.GetValue<string>() == id);
                return Keep(action, request, device);
            case "policy.receipt": case "audit.ingest": case "telemetry.ingest": case "heartbeat":
                return Keep(action, request, device);
            default: throw new Refusal(400, "unknown action");
        }
    }

    JsonNode Keep(string action, JsonNode request, string device)
    {
        var entry = new JsonObject { ["received_utc"] = DateTimeOffset.UtcNow.ToString("O"), ["device"] = device, ["request"] = request.DeepClone() };
        lock (_gate) File.AppendAllText(Path.Combine(_data, action + ".jsonl"), entry.ToJsonString() + "\n");
        return new JsonObject { ["accepted"] = request["events"]?.AsArray().Count ?? 1 };
    }

    /// <summary>Signs {id, tenant, device, issued, expires, operation, parameters} for one device.</summary>
    JsonNode Command(JsonNode request)
    {
        var device = request["device"]!.GetValue<string>();
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        long issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["id"] = id, ["tenant"] = Tenant, ["device"] = device, ["issued"] = issued,
            ["expires"] = issued + (request["ttl_seconds"]?.GetValue<int>() ?? 300),
            ["operation"] = request["operation"]!.GetValue<string>(), ["parameters"] = request["parameters"]?.DeepClone() ?? new JsonObject()
        };
        var reference = new JsonObject { ["id"] = id, ["envelope"] = Sign(Encoding.UTF8.GetBytes(payload.ToJsonString())) };
        if (request["offline"]?.GetValue<bool>() != true)
            lock (_gate) _pending.GetOrAdd(device, _ => []).Add(reference.DeepClone());
        return reference;
    }

    JsonObject Sign(byte[] payload) => new()
    {
        ["payload"] = Convert.ToBase64String(payload),
        ["signature"] = Convert.ToBase64String(_key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
    };

    public void Dispose()
    {
        try { _listener.Close(); } catch (ObjectDisposedException) { }
        _loop.Wait(TimeSpan.FromSeconds(5));
        _key.Dispose();
    }

    sealed class Refusal(int status, string message) : Exception(message) { public int Status { get; } = status; }

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: EnterpriseConsoleStandIn http://127.0.0.1:<port>/ <data directory>"); return 2; }
        using var console = new EnterpriseConsole(args[0], args[1]);
        Console.WriteLine("enterprise console stand-in at " + console.Url + " (data " + Path.GetFullPath(args[1]) + ")");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
