using System.Text.Json;
using System.Text.Json.Nodes;
namespace CyleTix.EnterpriseSlice;

/// <summary>
/// CyleTix.EnterpriseSlice.exe. With no verb it runs one agent cycle (the scheduled task
/// "CyleTix Enterprise Agent" repeats it); the verbs start enrolment, the licence modes, an
/// offline command, the relays and the self-tests.
/// </summary>
internal static class AgentProgram
{
    private static async Task<int> Main(string[] args)
    {
        var verb = args.Length > 0 ? args[0] : "";
        if (verb.StartsWith("--selftest-") && args.Length < 2) { Console.Error.WriteLine("usage: " + verb + " <directory>"); return 2; }
        string Dir() => args[1];
        switch (verb)
        {
            case "--enroll": return await EnterpriseEnrollment.Run(args);
            case "--license-request": case "--license": return EnterpriseLicensing.Run(args);
            case "--command": return await OfflineCommand.Run(args);
            case "--relay": case "--definition-relay": return await Relay(args);
            // EnterpriseResponseTests starts a copy of this exe as the process it kills.
            case "--response-sleeper": await Task.Delay(Timeout.Infinite); return 0;
            case "--selftest-policy-cache": return EnterprisePolicyCache.SelfTest(Dir());
            case "--selftest-adapters": return await EnterpriseAdapterTests.Run(Dir());
            case "--selftest-entb": return await EntBTests.Run(Dir());
            case "--selftest-enta": return await EnterpriseEntATests.Run(Dir());
            case "--selftest-containment": return await EnterpriseContainmentTests.Run(Dir());
            case "--selftest-enforcement": return await EnterpriseEnforcementTests.Run(Dir());
            case "--selftest-closure-response": return await ClosureResponseTests.Run(Dir());
            case "--selftest-response": return await EnterpriseResponseTests.Run(Dir());
            default: return await AgentCycle.Run(args);
        }
    }

    /// <summary><c>--relay|--definition-relay &lt;host&gt; &lt;port&gt; &lt;directory&gt;</c>; serves until Ctrl+C.</summary>
    private static async Task<int> Relay(string[] args)
    {
        if (args.Length < 4) { Console.Error.WriteLine("usage: " + args[0] + " <host> <port> <directory>"); return 2; }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine("RELAY http://" + args[1] + ":" + args[2] + "/ serving " + Path.GetFullPath(args[3]));
        if (args[0] == "--relay") await EnterpriseRelay.Serve(args[1], int.Parse(args[2]), args[3], stop.Token);
        else await EnterpriseDefinitionRelay.Serve(args[1], int.Parse(args[2]), args[3], stop.Token);
        return 0;
    }
}

/// <summary>
/// One pass of the agent: the signed workspace policy, the console's signed commands with
/// receipts back, the patch audit (re-assessed when EnterpriseFleetAudit.Due says so), detection
/// telemetry, the endpoint policy tick, and the service's update status. A failing step is
/// reported and the next one still runs.
/// </summary>
internal static class AgentCycle
{
    internal static async Task<int> Run(string[] args)
    {
        try
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string Option(string key, string fallback) { var i = Array.IndexOf(args, key); return i < 0 || i + 1 >= args.Length ? fallback : args[i + 1]; }
            var configPath = Option("--config", Path.Combine(common, "CyleTix-Enterprise", "agent.json"));
            var state = Path.GetFullPath(Option("--state", Path.Combine(common, "CyleTix-Enterprise", "state")));
            EnterpriseRoamingGuard.Protect(state);
            EnterpriseRoamingGuard.AssertAdminProvisionedFile(configPath);
            var cfg = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };
            return await Once(state, cfg, request => EnterpriseAgent.Post(http, cfg, request));
        }
        catch (Exception ex) { Console.Error.WriteLine("AGENT FAILED: " + ex.GetType().Name); return 2; }
    }

    /// <summary>The cycle's steps over the console transport; 0 when every step completed.</summary>
    internal static async Task<int> Once(string state, AgentConfig cfg, Func<object, Task<JsonNode>> call)
    {
        int failed = 0;
        async Task Step(string name, Func<Task> step)
        {
            try { await step(); Console.WriteLine("CYCLE " + name + " done"); }
            catch (Exception ex) { failed++; Console.Error.WriteLine("CYCLE " + name + " failed: " + ex.GetType().Name); }
        }
        await Step("policy", () => Policy(state, cfg, call));
        await Step("commands", () => Commands(state, cfg, call));
        await Step("audit", () => EnterpriseFleetAudit.Cycle(state, (kind, report, provenance) => call(new { action = "audit.ingest", kind, provenance, report })));
        await Step("telemetry", () => EnterpriseFleetTelemetry.Cycle(state, call));
        await Step("entb", () => EntBOperations.Tick(state));
        await Step("status", async () => await call(new { action = "heartbeat", update_status = await ServiceBridge.QueryUpdateStatus() }));
        return failed == 0 ? 0 : 2;
    }

    /// <summary>
    /// Fetches the signed workspace policy; while the console cannot be reached the cached one is
    /// used through the roaming anchor. Every pillar is reported unsupported except what
    /// EnterpriseDlp applies, and the receipts go back to the console.
    /// </summary>
    internal static async Task Policy(string state, AgentConfig cfg, Func<object, Task<JsonNode>> call)
    {
        JsonNode policy;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try { policy = EnterpriseRoamingGuard.Accept(state, (await call(new { action = "policy.get" }))["envelope"]!, cfg, now); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { policy = EnterpriseRoamingGuard.Offline(state, cfg, now); }
        var receipts = EnterprisePolicyCache.Receipts(policy);
        foreach (var applied in EnterpriseDlp.Apply(policy, state)) receipts[applied.Key] = applied.Value;
        await call(new { action = "policy.receipt", revision = policy["revision"]!.GetValue<int>(), receipts });
    }

    /// <summary>
    /// Runs the console's pending commands in order. Each id is a 32-hex journal key; the journal
    /// is created before execution (marked failed until the real receipt replaces it), so a
    /// command is never run twice. Every outcome, refusals included, goes back as a receipt.
    /// </summary>
    internal static async Task Commands(string state, AgentConfig cfg, Func<object, Task<JsonNode>> call)
    {
        var pending = (await call(new { action = "commands.pending" }))["commands"]?.AsArray() ?? [];
        foreach (var reference in pending)
        {
            var id = reference!["id"]!.GetValue<string>();
            ExecutionReceipt receipt;
            try
            {
                if (id.Length != 32 || id.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Command id");
                var command = EnterpriseAgent.VerifyCommand(reference["envelope"], id, cfg, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var journal = Path.Combine(state, "command-" + id + ".json");
                using (new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                EnterpriseAgent.Atomic(journal, JsonSerializer.Serialize(new ExecutionReceipt("failed", "Execution started; interrupted outcome must be reconciled")));
                receipt = await EnterpriseAgent.Execute(command, new JsonObject(), state, cfg);
                EnterpriseAgent.Atomic(journal, JsonSerializer.Serialize(receipt));
            }
            catch (Exception ex) { receipt = new ExecutionReceipt("failed", "command rejected or failed: " + ex.GetType().Name); }
            await call(new { action = "commands.receipt", id, status = receipt.Status, detail = receipt.Detail });
        }
    }
}
