/*
 * Runs one definitions update from end to end. It enrols a device with the console fixture and
 * writes a response policy into a state directory that points at an offline definitions source. It
 * also writes a private receipt key there and starts the engine host process on the pipe the agent
 * reloads through. The console then signs a definitions.update command, which the agent verifies
 * and executes. The receipt payload must report a verified set and an engine reload whose record
 * count equals the installed count. The finally block kills the host even when an assertion
 * throws, so no host process outlives the test.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;
using CyleTix.Tests.EngineHost;
using Agent = CyleTix.EnterpriseSlice.EnterpriseAgent;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class DefinitionsUpdateTests(EnterpriseConsoleFixture console)
{
    [Fact]
    public async Task A_console_definitions_update_installs_the_signed_set_and_the_engine_host_confirms_the_reload()
    {
        var cfg = await console.Enrol("guid-definitions");
        var state = console.Dir("definitions-state");
        // Walks up from the test output directory to the first ancestor that contains the engine
        // host's definitions folder.
        var source = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(source.FullName, "004_CyleTixEngineHost", "definitions"))) source = source.Parent!;
        var installed = Path.Combine(state, "installed-definitions");
        File.WriteAllText(Path.Combine(state, "response-policy.json"), new JsonObject
        {
            ["root"] = state, ["definitions"] = installed, ["definitions_transport"] = "offline",
            ["definitions_source"] = Path.Combine(source.FullName, "004_CyleTixEngineHost", "definitions")
        }.ToJsonString());
        using var receiptKey = RSA.Create(3072);
        // Saved as a PKCS#8 private key because Execute signs the receipt with it; with only a
        // public key present, SignedCommandTests expects a CryptographicException.
        File.WriteAllText(Path.Combine(state, "execution-receipt-key.pem"), receiptKey.ExportPkcs8PrivateKeyPem());
        // The engine host on the pipe name the agent reloads through, as the service starts it.
        using var host = Process.Start(HostProcess.StartInfo(Path.Combine(state, "cache"), null, "--pipe", "CyleTix.EngineHost"))!;
        try
        {
            var reference = await console.Command(cfg, "definitions.update", offline: true);
            // Verification uses the current Unix time, so the default 300-second ttl from Command
            // keeps the envelope inside its window for this call.
            var command = Agent.VerifyCommand(reference["envelope"], reference["id"]!.GetValue<string>(), cfg, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var receipt = await Agent.Execute(command, new JsonObject(), state, cfg);
            Assert.Equal("succeeded", receipt.Status);
            // Detail is JSON whose payload field holds base64 of the result JSON, so it is parsed,
            // decoded and parsed again before fields are read.
            var result = JsonNode.Parse(Convert.FromBase64String(JsonNode.Parse(receipt.Detail)!["payload"]!.GetValue<string>()))!;
            Assert.True(result["verified"]!.GetValue<bool>());
            Assert.True(result["engine_reload"]!["reloaded"]!.GetValue<bool>());
            // The record count the agent installed must match the count the host reports after
            // reloading.
            Assert.Equal(result["records"]!.GetValue<int>(), result["engine_reload"]!["records"]!.GetValue<int>());
        }
        finally { if (!host.HasExited) { host.Kill(true); host.WaitForExit(); } }
    }
}
