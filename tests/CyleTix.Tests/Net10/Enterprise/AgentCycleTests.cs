/*
 * Runs one enterprise agent cycle against the console from the shared enterprise fixture, then
 * reads what the console stored as one JSON-lines file per action under Root/console. Each record
 * carries the device and the request, so Kept filters by device to separate this enrolment's
 * records from others written in the same collection. A second call runs only the policy step,
 * with a request function that fails policy.get, to exercise the cached-policy path.
 */
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;
using Agent = CyleTix.EnterpriseSlice.EnterpriseAgent;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class AgentCycleTests(EnterpriseConsoleFixture console)
{
    /// <summary>
    /// A missing action file means the console never received that action, so an empty array is
    /// returned and the count assertions fail clearly.
    /// </summary>
    static JsonNode[] Kept(string data, string action, string device) =>
        File.Exists(Path.Combine(data, action + ".jsonl"))
            ? File.ReadAllLines(Path.Combine(data, action + ".jsonl")).Select(l => JsonNode.Parse(l)!).Where(n => n["device"]!.GetValue<string>() == device).ToArray()
            : [];

    [Fact]
    public async Task One_agent_cycle_takes_signed_policy_and_commands_and_reports_back()
    {
        var cfg = await console.Enrol("guid-cycle");
        var state = console.Dir("cycle-state");
        // The usb.policy command is queued before the cycle runs, so the cycle must fetch it and
        // send a receipt carrying this id.
        var queued = (await console.Command(cfg, "usb.policy", offline: false))["id"]!.GetValue<string>();
        using var http = new HttpClient();
        // Every request goes through Agent.Post with this HttpClient, and Once must return 0 for
        // this cycle.
        Assert.Equal(0, await AgentCycle.Once(state, cfg, request => Agent.Post(http, cfg, request)));

        var data = Path.Combine(console.Root, "console");
        var policy = Kept(data, "policy.receipt", cfg.Device).Single()["request"]!;
        Assert.Equal("audit", policy["receipts"]!["dlp:usb"]!.GetValue<string>());
        // The signed policy and the roaming anchor must both be written to the state folder, since
        // the offline run below works from that state.
        Assert.True(File.Exists(Path.Combine(state, "signed-workspace-policy.json")) && File.Exists(Path.Combine(state, "roaming-anchor.json")));
        var receipt = Kept(data, "commands.receipt", cfg.Device).Single()["request"]!;
        Assert.Equal(queued, receipt["id"]!.GetValue<string>());
        // The queued command is answered with a denied status.
        Assert.Equal("denied", receipt["status"]!.GetValue<string>());
        // No assessment helper here: the patch audit is reported as unavailable, not skipped.
        Assert.Equal("unavailable", Kept(data, "audit.ingest", cfg.Device).Single()["request"]!["report"]!["assessment_status"]!.GetValue<string>());
        Assert.Single(Kept(data, "heartbeat", cfg.Device));

        // With the console out of reach the cached policy is used under its anchor, and its
        // receipts are still produced.
        JsonNode? offlineReceipt = null;
        await AgentCycle.Policy(state, cfg, request =>
        {
            var node = System.Text.Json.JsonSerializer.SerializeToNode(request)!;
            if (node["action"]!.GetValue<string>() == "policy.get") throw new HttpRequestException("console down");
            offlineReceipt = node;
            return Task.FromResult<JsonNode>(new JsonObject());
        });
        // The receipt sent while policy.get fails is captured by the request function and must
        // carry revision 1.
        Assert.Equal(1, offlineReceipt!["revision"]!.GetValue<int>());
    }
}
