using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;
using EnterpriseConsoleStandIn;

namespace CyleTix.Tests.Enterprise;

/// <summary>
/// One console stand-in on a free loopback port for the enterprise tests; the agent is pointed at
/// it through CYLETIX_ENTERPRISE_URL before the enrolment code first reads its URL.
/// </summary>
public sealed class EnterpriseConsoleFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cyletix-enterprise-" + Guid.NewGuid().ToString("N"));
    public EnterpriseConsole Standin { get; }
    public HttpClient Http { get; } = new();

    public EnterpriseConsoleFixture()
    {
        Standin = new EnterpriseConsole("http://127.0.0.1:" + LoopbackPort.Free() + "/", Path.Combine(Root, "console"));
        Environment.SetEnvironmentVariable("CYLETIX_ENTERPRISE_URL", Standin.Url);
    }

    public string Dir(string name) { var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    public static string Token() => "PAVE-" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>POSTs JSON to the stand-in (no device token) and returns status and reply.</summary>
    public async Task<(HttpStatusCode Status, JsonNode Reply)> Post(JsonObject request)
    {
        using var response = await Http.PostAsync(Standin.Url, new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json"));
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
    }

    /// <summary>Redeems a fresh token the way EnterpriseEnrollment.Run does and validates the answer with ToConfig.</summary>
    internal async Task<AgentConfig> Enrol(string machineGuid)
    {
        using var receiptKey = RSA.Create(3072);
        var (_, reply) = await Post(new JsonObject
        {
            ["action"] = "enroll.redeem", ["token"] = Token(), ["device_fingerprint"] = EnterpriseEnrollment.Fingerprint(machineGuid, "{cfg}"),
            ["hostname"] = "test-host", ["command_public_key"] = receiptKey.ExportSubjectPublicKeyInfoPem()
        });
        return EnterpriseEnrollment.ToConfig(reply);
    }

    /// <summary>The operator side: a command the stand-in signs for the device.</summary>
    internal async Task<JsonNode> Command(AgentConfig cfg, string operation, bool offline, int ttl = 300)
    {
        var (_, reply) = await Post(new JsonObject { ["action"] = "admin.command", ["device"] = cfg.Device, ["operation"] = operation, ["ttl_seconds"] = ttl, ["offline"] = offline });
        return reply;
    }

    public void Dispose()
    {
        Standin.Dispose(); Http.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("enterprise")]
public sealed class EnterpriseCollection : ICollectionFixture<EnterpriseConsoleFixture> { }
