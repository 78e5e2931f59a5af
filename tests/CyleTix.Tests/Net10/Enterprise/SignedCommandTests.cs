/*
 * Tests signed console commands from envelope verification through execution and receipts.
 * VerifyCommand must accept an envelope the console signed for this device and refuse any change
 * to signature, time, id, device, tenant or key strength. Execute must deny or refuse actions
 * without local policy or without a private receipt key. ScanState builds a state directory with a
 * response policy and a receipt key. Full agent cycles are then checked against the console's
 * receipt log: a scan, a playbook that stops at its first failure, and a replayed command that the
 * journal refuses.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;
using Agent = CyleTix.EnterpriseSlice.EnterpriseAgent;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class SignedCommandTests(EnterpriseConsoleFixture console)
{
    /// <summary>
    /// Read on every use, so each call sees the current clock.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public async Task A_command_envelope_the_console_signed_verifies_for_this_device()
    {
        var cfg = await console.Enrol("guid-command");
        var reference = await console.Command(cfg, "scan.quick", offline: true);
        var id = reference["id"]!.GetValue<string>();
        // Offline commands come back with their envelope in the admin reply, so the test can
        // verify them without a poll cycle.
        var command = Agent.VerifyCommand(reference["envelope"], id, cfg, Now);
        Assert.Equal("scan.quick", command["operation"]!.GetValue<string>());
        Assert.Equal(id, command["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task VerifyCommand_refuses_forged_expired_foreign_and_mismatched_envelopes()
    {
        var cfg = await console.Enrol("guid-refusals");
        // A ttl of 60 seconds sets the expiry window that the Now + 61 case below falls outside.
        var reference = await console.Command(cfg, "scan.quick", offline: true, ttl: 60);
        var id = reference["id"]!.GetValue<string>();
        var envelope = reference["envelope"]!;

        var forged = envelope.DeepClone();
        // Flipping one bit in the signature keeps its length and base64 form but breaks
        // verification.
        var signature = Convert.FromBase64String(forged["signature"]!.GetValue<string>()); signature[10] ^= 1;
        forged["signature"] = Convert.ToBase64String(signature);
        Assert.Throws<CryptographicException>(() => Agent.VerifyCommand(forged, id, cfg, Now));
        // Expiry ends the window: the same envelope a minute later is refused.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(envelope, id, cfg, Now + 61));
        // Issued more than 30 seconds ahead of this clock.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(envelope, id, cfg, Now - 60));
        // An envelope signed for one id is refused when checked against a different id.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(envelope, new string('0', 32), cfg, Now));
        // A valid envelope is refused for a different device.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(envelope, id, cfg with { Device = new string('d', 64) }, Now));
        // A valid envelope is refused for a different tenant.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(envelope, id, cfg with { Tenant = "other" }, Now));
        // A null envelope is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Agent.VerifyCommand(null, id, cfg, Now));

        // A console key under 3072 bits is refused even when its signature is good.
        using var weak = RSA.Create(2048);
        // Builds a payload with the same fields the console signs, so that key size is the only
        // thing wrong with it.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { id, tenant = cfg.Tenant, device = cfg.Device, issued = Now, expires = Now + 60, operation = "scan.quick", parameters = new { } });
        var weakEnvelope = new JsonObject { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(weak.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        // CryptographicException rather than InvalidDataException, since the refusal is about the
        // key, not the payload.
        Assert.Throws<CryptographicException>(() => Agent.VerifyCommand(weakEnvelope, id, cfg with { CommandPublicKey = weak.ExportSubjectPublicKeyInfoPem() }, Now));
    }

    [Fact]
    public async Task Execute_denies_response_actions_without_local_policy_and_a_public_only_receipt_key()
    {
        var state = console.Dir("execute");
        // The state directory has no response policy, so this response action is denied.
        var receipt = await Agent.Execute(new JsonObject { ["operation"] = "recover.ransomware", ["parameters"] = new JsonObject() }, new JsonObject(), state);
        Assert.Equal("denied", receipt.Status);
        // An operation the agent does not know gives the status unsupported.
        Assert.Equal("unsupported", (await Agent.Execute(new JsonObject { ["operation"] = "format.disk" }, new JsonObject(), state)).Status);
        // usb.policy is also denied without local policy.
        Assert.Equal("denied", (await Agent.Execute(new JsonObject { ["operation"] = "usb.policy", ["parameters"] = new JsonObject() }, new JsonObject(), state)).Status);
        // process.kill needs the private receipt key before the target is even looked up.
        using var key = RSA.Create(3072);
        // Only the public half of the key is written, so signing the receipt is impossible.
        File.WriteAllText(Path.Combine(state, "execution-receipt-key.pem"), key.ExportSubjectPublicKeyInfoPem());
        // Targets this test process itself, with a placeholder hash and creation time; the call
        // must fail on the key before any lookup.
        var kill = new JsonObject { ["operation"] = "process.kill", ["parameters"] = new JsonObject { ["pid"] = Environment.ProcessId, ["process_name"] = "x", ["sha256"] = new string('0', 64), ["creation_time_utc_ticks"] = 0L } };
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Agent.Execute(kill, new JsonObject(), state));
        // A helper script without a valid Authenticode signature is refused before PowerShell runs it.
        var script = Path.Combine(state, "unsigned.ps1"); File.WriteAllText(script, "exit 0");
        // Execution is refused with UnauthorizedAccessException because the script has no
        // Authenticode signature.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Agent.PowerShellFile(script));
    }

    /// <summary>A state directory with a response policy over one document and a receipt key.</summary>
    static (string State, RSA ReceiptKey) ScanState(string state)
    {
        // The quick scan root holds exactly one file, which the scan receipt later reports as
        // files_scanned = 1.
        var documents = Path.Combine(state, "documents"); Directory.CreateDirectory(documents);
        File.WriteAllText(Path.Combine(documents, "memo.txt"), "a harmless memo");
        var definitions = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(definitions.FullName, "004_CyleTixEngineHost", "definitions"))) definitions = definitions.Parent!;
        // The response policy points the agent at its root, the definitions folder, and the single
        // quick scan root.
        File.WriteAllText(Path.Combine(state, "response-policy.json"), new JsonObject
        {
            ["root"] = state, ["definitions"] = Path.Combine(definitions.FullName, "004_CyleTixEngineHost", "definitions"), ["quick_roots"] = new JsonArray(documents)
        }.ToJsonString());
        // The key is returned undisposed; callers dispose it with using after verifying the
        // receipt signature.
        var receiptKey = RSA.Create(3072);
        File.WriteAllText(Path.Combine(state, "execution-receipt-key.pem"), receiptKey.ExportPkcs8PrivateKeyPem());
        return (state, receiptKey);
    }

    /// <summary>
    /// Reads the console's receipt log, one JSON object per line, and returns the request of the
    /// single entry with the given id.
    /// </summary>
    static JsonNode Receipt(EnterpriseConsoleFixture console, string id) =>
        File.ReadAllLines(Path.Combine(console.Root, "console", "commands.receipt.jsonl")).Select(l => JsonNode.Parse(l)!["request"]!).Single(r => r["id"]!.GetValue<string>() == id);

    [Fact]
    public async Task A_console_scan_runs_under_local_policy_and_its_receipt_is_signed_with_the_device_key()
    {
        var cfg = await console.Enrol("guid-scan");
        var (state, receiptKey) = ScanState(console.Dir("scan-state"));
        using var _ = receiptKey;
        // offline: false leaves the command pending on the console, so the agent receives it only
        // through its command cycle.
        var id = (await console.Command(cfg, "scan.quick", offline: false))["id"]!.GetValue<string>();
        using var http = new HttpClient();
        // One cycle polls the console through Agent.Post, runs the command, and posts its receipt.
        await AgentCycle.Commands(state, cfg, request => Agent.Post(http, cfg, request));

        var kept = Receipt(console, id);
        Assert.Equal("succeeded", kept["status"]!.GetValue<string>());
        var detail = JsonNode.Parse(kept["detail"]!.GetValue<string>())!;
        var payload = Convert.FromBase64String(detail["payload"]!.GetValue<string>());
        // The receipt payload must verify under the device's receipt key, which proves the agent
        // signed it.
        Assert.True(receiptKey.VerifyData(payload, Convert.FromBase64String(detail["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var result = JsonNode.Parse(payload)!;
        // Checks three things at once: the command id, exactly one file scanned, and a non-zero
        // count of definition records.
        Assert.Equal((id, 1, true), (result["command_id"]!.GetValue<string>(), result["files_scanned"]!.GetValue<int>(), result["definition_records"]!.GetValue<int>() > 0));
    }

    [Fact]
    public async Task A_signed_playbook_runs_its_signed_steps_in_order_and_stops_at_the_first_failure()
    {
        var cfg = await console.Enrol("guid-playbook");
        var (state, receiptKey) = ScanState(console.Dir("playbook-state"));
        using var _ = receiptKey;
        // Each step is a separately signed console command: scan, diagnostics collection, then
        // scan again.
        var steps = new JsonArray(await console.Command(cfg, "scan.quick", offline: true), await console.Command(cfg, "collect.diagnostics", offline: true), await console.Command(cfg, "scan.quick", offline: true));
        var (_, reply) = await console.Post(new JsonObject { ["action"] = "admin.command", ["device"] = cfg.Device, ["operation"] = "playbook", ["parameters"] = new JsonObject { ["steps"] = steps } });
        using var http = new HttpClient();
        await AgentCycle.Commands(state, cfg, request => Agent.Post(http, cfg, request));

        var kept = Receipt(console, reply["id"]!.GetValue<string>());
        Assert.Equal("failed", kept["status"]!.GetValue<string>());
        var report = JsonNode.Parse(kept["detail"]!.GetValue<string>())!["steps"]!.AsArray();
        // Only two steps are reported: collect.diagnostics comes back unsupported, so the third
        // step never runs and the playbook fails.
        Assert.Equal(["succeeded", "unsupported"], report.Select(r => r!["status"]!.GetValue<string>()));
    }

    [Fact]
    public async Task A_pending_command_runs_once_and_a_replay_is_refused_by_its_journal()
    {
        var cfg = await console.Enrol("guid-replay");
        var state = console.Dir("replay");
        // This state directory has no response policy, so the real outcome of usb.policy is
        // denied.
        var reference = await console.Command(cfg, "usb.policy", offline: true);
        var id = reference["id"]!.GetValue<string>();
        var receipts = new List<JsonNode>();
        // Local transport: it records every receipt the agent posts and answers every request with
        // the same pending command.
        Task<JsonNode> Call(object request)
        {
            var node = JsonSerializer.SerializeToNode(request)!;
            if (node["action"]!.GetValue<string>() == "commands.receipt") receipts.Add(node);
            return Task.FromResult<JsonNode>(new JsonObject { ["commands"] = new JsonArray(reference.DeepClone()) });
        }
        await AgentCycle.Commands(state, cfg, Call);
        await AgentCycle.Commands(state, cfg, Call);
        // The first cycle records the real denial. The second cycle receives the same command,
        // finds it in the journal, and reports failed.
        Assert.Equal(["denied", "failed"], receipts.Select(r => r["status"]!.GetValue<string>()));
        Assert.All(receipts, r => Assert.Equal(id, r["id"]!.GetValue<string>()));
        // The journal keeps the one real outcome.
        Assert.Equal("denied", JsonNode.Parse(File.ReadAllText(Path.Combine(state, "command-" + id + ".json")))!["Status"]!.GetValue<string>());
    }
}
