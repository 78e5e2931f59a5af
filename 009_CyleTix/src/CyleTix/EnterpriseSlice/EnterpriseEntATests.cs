/*
 * Runs an end-to-end acceptance self-test of the endpoint agent on Windows, inside one state
 * directory. In order, it checks audit scheduling, the x86 tool path mapping, refusal of an
 * unsigned script and of bad relay URIs, offline and HTTP-relay definition installs, and
 * quarantine guards. It then trades files with an external console, runs the signed commands the
 * console sends, and checks group policy, audit uploads and telemetry deduplication. The first
 * failed check throws and ends the run. Later steps reuse earlier results: the offline import's
 * definitions feed the quarantine policy, and its version is compared with the relay's.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CyleTix.Detection;
using CyleTix.Canary;
using CyleTix.ModernUI.Engine;

namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseEntATests
{
    /// <summary>
    /// Returns 0 only when every check passes; a failure leaves by exception, so no result file is
    /// written then.
    /// </summary>
    internal static async Task<int> Run(string output)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string state = Path.GetFullPath(output);
        Directory.CreateDirectory(state);
        EnterpriseRoamingGuard.Protect(state);
        int checks = 0;
        // Throws InvalidDataException named after the failing check, so the first failure aborts
        // the whole run; each pass increments the check count and prints one line.
        void A(bool ok, string name)
        {
            if (!ok) throw new InvalidDataException(name);
            checks++; Console.WriteLine("PASS " + name);
        }
        // Passes only when the call throws one of the four listed exception types. If the call
        // succeeds, A fails. Any other exception type is not caught and propagates.
        async Task N(Func<Task> call, string name)
        {
            bool denied = false;
            try { await call(); }
            catch (Exception x) when (x is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
            { denied = true; }
            A(denied, name);
        }
        // One shared instant, so the four scheduling checks all compare against the same "now".
        var now = DateTimeOffset.UtcNow;
        A(EnterpriseFleetAudit.Due(null, now), "first audit due");
        A(!EnterpriseFleetAudit.Due(new JsonObject { ["observed_utc"] = now.ToString("O") }, now), "fresh audit not repeated");
        A(EnterpriseFleetAudit.Due(new JsonObject { ["observed_utc"] = now.AddHours(-6).ToString("O") }, now), "six-hour audit due");
        // A timestamp one hour ahead still counts as due, so a skewed or forged future time cannot
        // postpone the audit.
        A(EnterpriseFleetAudit.Due(new JsonObject { ["observed_utc"] = now.AddHours(1).ToString("O") }, now), "future timestamp cannot suppress audit");
        // Worked case: with a 64-bit parent and Windows directory C:\Windows,
        // C:\WINDOWS\system32\config\systemprofile\x.yar becomes
        // C:\Windows\Sysnative\config\systemprofile\x.yar, even though the input and the Windows
        // directory differ in letter case.
        A(YaraProvider.NativeToolPath(@"C:\WINDOWS\system32\config\systemprofile\x.yar", true, @"C:\Windows") == @"C:\Windows\Sysnative\config\systemprofile\x.yar", "x64 parent maps SYSTEM scratch for x86 tool");
        A(YaraProvider.NativeToolPath(@"C:\WINDOWS\system32\x.yar", false, @"C:\Windows") == @"C:\WINDOWS\system32\x.yar", "x86 parent keeps its own view");
        A(YaraProvider.NativeToolPath(@"C:\ProgramData\x.yar", true, @"C:\Windows") == @"C:\ProgramData\x.yar", "non-System32 paths unchanged");
        string unsignedScript = Path.Combine(state, "unsigned-script.ps1");
        string sentinel = Path.Combine(state, "unsigned-script-executed.txt");
        // Single quotes in the sentinel path are doubled for a PowerShell literal string; the
        // script's only effect is to create the sentinel file.
        File.WriteAllText(unsignedScript, "Set-Content -LiteralPath '" + sentinel.Replace("'", "''") + "' -Value 'must not run'");
        await N(async () => await EnterpriseAgent.PowerShellFile(unsignedScript, []), "unsigned endpoint helper rejected before execution");
        // The sentinel's absence proves the script body never ran, not just that the call threw.
        A(!File.Exists(sentinel), "unsigned helper body never executed");
        // Both relay cases target the same scratch destination and must be refused before any
        // request is made.
        await N(() => PavFeedClient.UpdateFromRelayAsync(Path.Combine(state, "bad-relay"), new Uri("http://8.8.8.8/")), "public relay denied before request");
        await N(() => PavFeedClient.UpdateFromRelayAsync(Path.Combine(state, "bad-relay"), new Uri("http://127.0.0.1/path/")), "relay path override denied");
        string source = Environment.GetEnvironmentVariable("CYLETIX_ENTA_DEFINITIONS") ?? @"C:\ProgramData\CyleTix\Definitions";
        string installed = Path.Combine(state, "installed-definitions");
        string version = await PavFeedClient.ImportAsync(installed, source);
        A(PavFeedClient.Required.All(n => File.Exists(Path.Combine(installed, n))), "offline import installs complete signed generation");
        // The installed manifest's hash is taken before the corrupt import so the later comparison
        // can prove that a rejected import left it untouched.
        string originalManifest = EnterpriseAgent.Hash(File.ReadAllText(Path.Combine(installed, "manifest.json")));
        string corrupt = Path.Combine(state, "corrupt-source");
        Directory.CreateDirectory(corrupt);
        File.Copy(Path.Combine(source, "manifest.json"), Path.Combine(corrupt, "manifest.json"));
        // The manifest is a genuine copy, but the signature is 64 zero bytes and no other required
        // files are present, so this import must fail.
        File.WriteAllText(Path.Combine(corrupt, "manifest.sig"), Convert.ToBase64String(new byte[64]));
        await N(() => PavFeedClient.ImportAsync(installed, corrupt), "untrusted offline manifest rejected");
        // Uppercase hex SHA-256 of a file's bytes; used only to compare source files with
        // relay-installed copies.
        string FileSha256(string directory, string name) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(directory, name))));
        A(EnterpriseAgent.Hash(File.ReadAllText(Path.Combine(installed, "manifest.json"))) == originalManifest, "rejected import preserves active manifest");
        await N(() => PavFeedClient.ImportAsync(installed, installed), "same-source import rejected");
        // Binding port 0 picks a free loopback port; the listener is stopped right away so the
        // relay can bind that port itself.
        var relayListener = new TcpListener(IPAddress.Loopback, 0);
        relayListener.Start();
        int relayPort = ((IPEndPoint)relayListener.LocalEndpoint).Port;
        relayListener.Stop();
        // The relay cancels itself after twelve minutes even if the finally block never runs.
        using var relayStop = new CancellationTokenSource(TimeSpan.FromMinutes(12));
        // Serve is started without awaiting, so it runs in the background while requests below hit
        // it.
        Task relay = EnterpriseDefinitionRelay.Serve("127.0.0.1", relayPort, source, relayStop.Token);
        try
        {
            using var http = new HttpClient();
            // A traversal path must give 404 rather than a file outside the definitions source.
            A((await http.GetAsync($"http://127.0.0.1:{relayPort}/../not-allowed")).StatusCode == HttpStatusCode.NotFound, "relay rejects arbitrary paths");
            // A query string gives 404 even on a known file name.
            A((await http.GetAsync($"http://127.0.0.1:{relayPort}/manifest.json?x=1")).StatusCode == HttpStatusCode.NotFound, "relay rejects query routes");
            string relayDestination = Path.Combine(state, "relay-installed-definitions");
            var relayTimer = Stopwatch.StartNew();
            string relayVersion = await PavFeedClient.UpdateFromRelayAsync(relayDestination, new Uri($"http://127.0.0.1:{relayPort}/"));
            // Both installs read the same source, so the relay's version must equal the offline
            // import's version.
            A(relayVersion == version, "real HTTP relay installs signed generation");
            A(PavFeedClient.Required.All(n => FileSha256(source, n) == FileSha256(relayDestination, n)), "relay installed payload hashes match source");
            Console.WriteLine($"relay apply seconds {(int)relayTimer.Elapsed.TotalSeconds}");
        }
        finally
        {
            // Cancel and then await, so the relay has stopped before the next section and any
            // exception it raised surfaces here.
            relayStop.Cancel();
            await relay;
        }

        // A relay stopped in the middle of a transfer must exit cleanly.
        var shutdownListener = new TcpListener(IPAddress.Loopback, 0);
        shutdownListener.Start();
        int shutdownPort = ((IPEndPoint)shutdownListener.LocalEndpoint).Port;
        shutdownListener.Stop();
        using var shutdownStop = new CancellationTokenSource();
        Task shutdownRelay = EnterpriseDefinitionRelay.Serve("127.0.0.1", shutdownPort, source, shutdownStop.Token);
        using var inFlightHttp = new HttpClient();
        // ResponseHeadersRead returns once headers arrive and leaves the body unread, so the
        // transfer is still open when the relay is cancelled.
        using var inFlight = await inFlightHttp.GetAsync(
            $"http://127.0.0.1:{shutdownPort}/malware.pav", HttpCompletionOption.ResponseHeadersRead);
        A(inFlight.IsSuccessStatusCode, "relay transfer in flight before shutdown");
        shutdownStop.Cancel();
        await shutdownRelay;
        A(shutdownRelay.IsCompletedSuccessfully, "relay shutdown during a transfer exits cleanly");

        string docs = Path.Combine(state, "test-documents");
        Directory.CreateDirectory(docs);
        string candidate = Path.Combine(docs, "candidate.txt");
        // UTF-8 without a BOM keeps the bytes identical to the text compared after restore, so the
        // hash here matches the stored copy.
        File.WriteAllText(candidate, "CyleTix ENT-A harmless quarantine acceptance\n", new UTF8Encoding(false));
        string expected = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(candidate)));
        // Every root and vault lies inside the state directory; the installed offline definitions
        // are reused as this policy's definitions.
        var local = new JsonObject
        {
            ["root"] = state,
            ["vault"] = Path.Combine(state, "recovery"),
            ["quarantine_vault"] = Path.Combine(state, "response-vault"),
            ["definitions"] = installed,
            ["quick_roots"] = new JsonArray(docs),
            ["full_roots"] = new JsonArray(docs),
            ["definitions_transport"] = "offline",
            ["definitions_source"] = source
        };
        // A 64-character digest of zeros, which does not match the candidate, so the handler must
        // refuse and leave the source in place.
        var parameters = new JsonObject { ["path"] = candidate, ["sha256"] = new string('0', 64) };
        // Quarantine is synchronous; Task.Run wraps it so N can await it and catch its exception.
        await N(() => Task.Run(() => EnterpriseFleetResponseHandlers.Quarantine(parameters, local, "fixture")),
            "quarantine hash mismatch preserves source");
        A(File.Exists(candidate), "mismatch left source intact");
        // Now the digest is correct and only the location is wrong: the parent of the state
        // directory is outside the approved root.
        parameters["path"] = Path.Combine(Path.GetDirectoryName(state)!, "outside.txt");
        parameters["sha256"] = expected;
        await N(() => Task.Run(() => EnterpriseFleetResponseHandlers.Quarantine(parameters, local, "fixture")),
            "quarantine cannot escape approved root");
        // The ":stream" suffix is NTFS alternate data stream syntax.
        parameters["path"] = candidate + ":stream";
        await N(() => Task.Run(() => EnterpriseFleetResponseHandlers.Quarantine(parameters, local, "fixture")),
            "quarantine refuses alternate streams");
        // A deep clone, so widening the root does not change the policy used later by the console
        // commands.
        var broad = local.DeepClone();
        // Even with the root set to the system drive itself, a file in the system directory must
        // still be refused.
        broad["root"] = Path.GetPathRoot(Environment.SystemDirectory)!;
        parameters["path"] = Path.Combine(Environment.SystemDirectory, "kernel32.dll");
        await N(() => Task.Run(() => EnterpriseFleetResponseHandlers.Quarantine(parameters, broad, "fixture")),
            "overbroad local root cannot authorize system file quarantine");

        // The private key is written as PKCS#8 PEM for the agent to sign receipts with. Receipts
        // are verified with SHA-256 and PKCS#1 padding. The finally block deletes the key file.
        using var receiptSigner = RSA.Create(3072);
        string key = Path.Combine(state, "execution-receipt-key.pem");
        File.WriteAllText(key, receiptSigner.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(state, "response-policy.json"), local.ToJsonString());
        try
        {
            // Handshake with the external console: write this marker, then poll every 500 ms for
            // the console's input file. After two minutes the delay throws a cancellation
            // exception, which is not caught and aborts the run.
            File.WriteAllText(Path.Combine(state, "ready-for-console.txt"), DateTimeOffset.UtcNow.ToString("O"));
            using var waitStop = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            while (!File.Exists(Path.Combine(state, "console-input.json")))
                await Task.Delay(500, waitStop.Token);
            JsonNode input = JsonNode.Parse(File.ReadAllText(Path.Combine(state, "console-input.json")))!;
            var cfg = JsonSerializer.Deserialize<AgentConfig>(
                input["config"]!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            A(cfg.Tenant == "enta-acceptance", "isolated console tenant fixture");
            var results = new JsonArray();
            foreach (JsonNode? reference in input["commands"]!.AsArray())
            {
                string id = reference!["id"]!.GetValue<string>();
                // Each envelope is checked against its reference id, the tenant config and the
                // current Unix time before any operation is read from it.
                JsonNode command = EnterpriseAgent.VerifyCommand(reference["envelope"]!, id,
                    cfg, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                string op=command["operation"]!.GetValue<string>();
                // Only these four operations are accepted from the console.
                A(op=="scan.quick"|| op=="scan.full" || op=="file.quarantine" || op=="definitions.update","bounded console-issued acceptance action");
                var receipt = await EnterpriseAgent.Execute(command, new JsonObject(), state, cfg);
                A(receipt.Status == "succeeded", "console-issued " + command["operation"]!.GetValue<string>() + " executed");
                // The receipt detail is JSON holding a base64 payload and its base64 signature.
                JsonNode outcome = JsonNode.Parse(receipt.Detail)!;
                byte[] payload = Convert.FromBase64String(outcome["payload"]!.GetValue<string>());
                A(receiptSigner.VerifyData(payload, Convert.FromBase64String(outcome["signature"]!.GetValue<string>()),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), "device execution signature verified");
                results.Add(new JsonObject { ["id"] = id, ["status"] = receipt.Status, ["detail"] = receipt.Detail });
            }
            // This depends on the console having sent a quarantine command for the candidate file.
            A(!File.Exists(candidate), "quarantine removed exact approved file");
            var vaultProvider = new QuarantineVaultProvider(local["quarantine_vault"]!.GetValue<string>());
            // Single throws unless the vault holds exactly one record, so the refused quarantines
            // above must have left nothing behind.
            VaultRecord record = vaultProvider.List().Single();
            A(vaultProvider.ComputeStoredSha256(record.Id) == expected, "encrypted quarantine retains exact source hash");
            // Restore must return true and bring back the exact original text.
            A(vaultProvider.Restore(record.Id) && File.ReadAllText(candidate) ==
                "CyleTix ENT-A harmless quarantine acceptance\n", "local authorized restore recovers exact plaintext");
            // The public key is written next to the receipts so the console side can check the
            // signatures.
            File.WriteAllText(Path.Combine(state, "console-receipts.json"), new JsonObject
            {
                ["public_key"] = receiptSigner.ExportSubjectPublicKeyInfoPem(),
                ["receipts"] = results
            }.ToJsonString());
        }
        finally { File.Delete(key); }

        // Inherited group policy must not report enforcement it cannot apply.
        var groupPolicy = new JsonObject
        {
            ["group_policy"] = new JsonObject
            {
                ["policy"] = new JsonObject { ["usb"] = "audit", ["apps"] = new JsonArray("explicitly-unsupported.exe"), ["browsers"] = new JsonArray() }
            }
        };
        // Expected outcome: usb stays "audit", an unsupported app name is reported as
        // "unsupported", and an empty browser list is reported as "audit".
        var applied = EnterpriseGroupPolicy.Apply(groupPolicy, state);
        A(applied["usb"] == "audit" && applied["apps"] == "unsupported" && applied["browsers"] == "audit",
            "inherited group receipts do not overclaim unsupported enforcement");
        // Repeated audit uploads must keep the original observation time.
        var uploadedAudits = new List<JsonNode>();
        // Stands in for the upload callback and ignores kind and provenance. The deep clone keeps
        // each uploaded report as it was when sent.
        Task RecordAudit(string kind, JsonNode report, string provenance)
        {
            _ = kind; _ = provenance;
            uploadedAudits.Add(report.DeepClone());
            return Task.CompletedTask;
        }
        // Two cycles back to back must both upload and carry the same observed_utc.
        await EnterpriseFleetAudit.Cycle(state, RecordAudit);
        await EnterpriseFleetAudit.Cycle(state, RecordAudit);
        A(uploadedAudits.Count == 2 && uploadedAudits[0]["observed_utc"]!.GetValue<string>() ==
                uploadedAudits[1]["observed_utc"]!.GetValue<string>(),
            "continuous patch upload preserves real observation time");

        // With telemetry enabled, a detection is uploaded once and an
        // unchanged detection is not sent again.
        local["enabled"] = true;
        // The telemetry policy is the response policy plus enabled = true.
        File.WriteAllText(Path.Combine(state, "telemetry-policy.json"), local.ToJsonString());
        string sample = Path.Combine(docs, "telemetry-test.txt");
        // The next check expects a detection event from this sample, matched by the installed
        // signed definitions.
        File.WriteAllText(sample, TestPattern.Text(), new UTF8Encoding(false));
        var batches = new JsonArray();
        // Always reports one accepted event, whatever the request holds.
        static Task<JsonNode> AcceptBatch(object request)
        {
            return Task.FromResult<JsonNode>(new JsonObject { ["accepted"] = 1 });
        }

        await EnterpriseFleetTelemetry.Cycle(state, async request =>
        {
            batches.Add(JsonSerializer.SerializeToNode(request));
            return await AcceptBatch(request);
        });
        A(batches.Count == 1 && batches[0]!["events"]!.AsArray().Any(
            e => e!["kind"]!.GetValue<string>() == "detection"),
            "actual signed-definition detection enters continuous telemetry batch");
        // The second cycle sees the same unchanged sample.
        await EnterpriseFleetTelemetry.Cycle(state, async request =>
        {
            batches.Add(JsonSerializer.SerializeToNode(request));
            return await AcceptBatch(request);
        });
        // The count staying at 1 means the second cycle made no upload call at all.
        A(batches.Count == 1, "unchanged detection does not flood fleet event storage");
        File.WriteAllText(Path.Combine(state, "endpoint-telemetry.json"), batches.ToJsonString());
        // The sample is removed only after the captured batches are saved.
        File.Delete(sample);
        // Written only when every check above has passed; the scope field states what this run
        // covered.
        File.WriteAllText(Path.Combine(state, "enta-result.json"), JsonSerializer.Serialize(new
        {
            verdict = "PASS",
            checks,
            signed_definition_version = version,
            machine = Environment.MachineName,
            observed_utc = DateTimeOffset.UtcNow,
            result_scope = "isolated console commands, real signed files/relay/scan/quarantine/engine reload/read-only inventory; no production tenant or 100 physical devices"
        }));
        Console.WriteLine("ENT-A SELFTEST PASS " + checks);
        return 0;
    }
}
