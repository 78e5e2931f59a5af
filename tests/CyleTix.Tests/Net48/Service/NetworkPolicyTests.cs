/*
 * Tests the network policy gate and its inputs. The gate takes elapsed time, an input hash and a
 * dynamic-state string, and returns a reason to apply or null; RecordSuccess and RecordFailure
 * shape its later decisions. The inputs read blocked ports, feed domains and a combined hash from
 * a Definitions folder and a GUI settings file, both under a temp folder removed on Dispose.
 * Policies are four-character strings of 0 and 1 whose positions turn sources on.
 */
extern alias service;
using System;
using System.IO;
using System.Linq;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class NetworkPolicyTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "netpolicy-" + Guid.NewGuid().ToString("N"));
    private string Defs => Path.Combine(dir, "Definitions");
    private string Settings => Path.Combine(dir, "gui-settings.json");

    public NetworkPolicyTests() { Directory.CreateDirectory(Defs); }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    private static TimeSpan Min(double m) => TimeSpan.FromMinutes(m);

    [Fact]
    public void GateAppliesAtStartThenOnlyOnChangeOrSafetyInterval()
    {
        var gate = new NetworkPolicyGate();
        // Before any success, the gate does not ask for dynamic state.
        Assert.False(gate.NeedsDynamicState);
        // The first decision applies with reason service-start, since nothing has been recorded
        // yet.
        Assert.Equal("service-start", gate.Decide(Min(0), "in", "dyn"));
        gate.RecordSuccess(Min(0), "in", "dyn");
        Assert.True(gate.NeedsDynamicState);
        // One minute later, identical inputs need nothing, while a different input hash applies at
        // once.
        Assert.Null(gate.Decide(Min(1), "in", "dyn"));
        Assert.Equal("input-changed", gate.Decide(Min(1), "in2", "dyn"));
        // A dynamic change waits for the 5 minute gap since the last attempt.
        Assert.Null(gate.Decide(Min(4), "in", "dyn2"));
        Assert.Equal("dynamic-change", gate.Decide(Min(5), "in", "dyn2"));
        // Six hours after the last success, unchanged inputs are applied again as the safety
        // interval.
        Assert.Equal("safety-interval", gate.Decide(TimeSpan.FromHours(6), "in", "dyn"));
    }

    [Fact]
    public void FailedApplyBacksOffDoublingUpToItsCap()
    {
        var gate = new NetworkPolicyGate();
        TimeSpan now = Min(0);
        // Waits after successive failures: 5 minutes, doubling each time, capped at 360, so the
        // step after 320 is 360 rather than 640.
        double[] waits = { 5, 10, 20, 40, 80, 160, 320, 360, 360 };
        foreach (double w in waits)
        {
            gate.RecordFailure(now, "in");
            // One second short of the wait is still held back; at the wait itself the gate
            // retries.
            Assert.Null(gate.Decide(now + Min(w) - TimeSpan.FromSeconds(1), "in", null));
            Assert.Equal("retry", gate.Decide(now + Min(w), "in", null));
            now += Min(w);
        }
        // Changed inputs retry at once; success resets the backoff.
        Assert.Equal("input-changed", gate.Decide(now, "other", null));
        // After a success, a new failure starts over at the 5-minute wait.
        gate.RecordSuccess(now, "in", null);
        gate.RecordFailure(now, "in");
        Assert.Equal("retry", gate.Decide(now + Min(5), "in", null));

        var missing = new NetworkPolicyGate();
        now = Min(0);
        foreach (double w in new double[] { 1, 2, 4, 5, 5 })
        {
            // Failures recorded with the extra flag and a dynamic state back off from 1 minute,
            // doubling to a 5-minute cap: 1, 2, 4, 5, 5.
            missing.RecordFailure(now, "in", true, "d");
            Assert.Null(missing.Decide(now + Min(w) - TimeSpan.FromSeconds(1), "in", "d"));
            Assert.Equal("retry", missing.Decide(now + Min(w), "in", "d"));
            now += Min(w);
        }
    }

    [Fact]
    public void PolicyAndHelperExitRules()
    {
        // Valid only with exactly four characters, each 0 or 1; null is invalid.
        Assert.True(NetworkPolicyGate.IsValidPolicy("1010"));
        Assert.False(NetworkPolicyGate.IsValidPolicy("101"));
        Assert.False(NetworkPolicyGate.IsValidPolicy("1012"));
        Assert.False(NetworkPolicyGate.IsValidPolicy(null));
        // Exit codes 0 and 3 count as applied, 1 does not.
        Assert.True(NetworkPolicyGate.IsApplied(0));
        Assert.True(NetworkPolicyGate.IsApplied(3));
        Assert.False(NetworkPolicyGate.IsApplied(1));
    }

    [Fact]
    public void BlockedPortsComeFromSettingsAndRulesWhenPolicyEnablesThem()
    {
        // Settings ports are newline-separated text; 99999 is out of range and abc is not a
        // number, so both are dropped.
        File.WriteAllText(Settings, "{\"net.maliciousPorts\":\"31337\\n99999\\nabc\\n8080\",\"ips.signatures\":false}");
        File.WriteAllText(Path.Combine(Defs, "network-rules.json"), "{\"BlockedPorts\":[1337,\"2222\"],\"other\":[5]}");
        var inputs = new NetworkPolicyInputs(Defs, Settings);
        // Policy 0100 gives the rule file's ports, one of them written as a string, plus 4444 and
        // 6667 from neither file and the valid settings ports, sorted ascending; the rule file's
        // other key is not read.
        Assert.Equal(new[] { 1337, 2222, 4444, 6667, 8080, 31337 }, inputs.BlockedPorts("0100"));
        // Index 2 alone needs ips.signatures, which is off here.
        Assert.Empty(inputs.BlockedPorts("0010"));
        // Positions 0 and 3 alone add no ports.
        Assert.Empty(inputs.BlockedPorts("1001"));
        File.WriteAllText(Settings, "{\"ips.signatures\":true}");
        // Once ips.signatures is true, position 2 alone gives the rule file's ports plus 4444 and
        // 6667.
        Assert.Equal(new[] { 1337, 2222, 4444, 6667 }, inputs.BlockedPorts("0010"));
    }

    [Fact]
    public void FeedDomainsMatchHostsAndSuffixesAndInputHashFollowsFeeds()
    {
        string feed = Path.Combine(Defs, "threat-feed-urls.txt");
        // Feed lines: a comment, a bare domain, an https URL whose host is taken, and an ftp URL
        // that is ignored.
        File.WriteAllText(feed, "# feed\nevil.example\nhttps://bad.test/path\nftp://ignored.test\n");
        var inputs = new NetworkPolicyInputs(Defs, Settings);
        // Matching ignores case and a trailing dot and accepts subdomains of a feed domain; a bare
        // parent such as example, or a sibling domain, does not match, and hits come back
        // lower-case without the dot.
        var hits = inputs.FeedMatches(new[] { "a.b.evil.example.", "BAD.test", "ignored.test", "example", "good.example" }).ToList();
        Assert.Equal(new[] { "a.b.evil.example", "bad.test" }, hits);

        // The hash is stable for the same policy and files, and changes with the policy or with
        // the feed contents.
        string h1 = inputs.InputHash("1111");
        Assert.Equal(h1, inputs.InputHash("1111"));
        Assert.NotEqual(h1, inputs.InputHash("1011"));
        File.AppendAllText(feed, "more.example\n");
        Assert.NotEqual(h1, inputs.InputHash("1111"));
        string h2 = inputs.InputHash("1111");
        // Only the network keys of the GUI settings count.
        File.WriteAllText(Settings, "{\"ui.theme\":\"dark\"}");
        string h3 = inputs.InputHash("1111");
        File.WriteAllText(Settings, "{\"ui.theme\":\"light\"}");
        Assert.Equal(h3, inputs.InputHash("1111"));
        File.WriteAllText(Settings, "{\"net.trustedSites\":\"x.example\"}");
        Assert.NotEqual(h3, inputs.InputHash("1111"));
        Assert.NotEqual(h2, h3);
    }
}
