/*
 * Checks the pure planning helpers behind host isolation. These are the address and port
 * complements, and the rule set BuildPlan derives so that only the management port, DNS and DHCP
 * stay reachable.
 */
using System.Net;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;

namespace CyleTix.Tests.Enterprise;

/// <summary>network.isolate applies its plan through Windows Firewall (Windows only); the plan itself is pure.</summary>
public sealed class IsolationPlanTests
{
    [Fact]
    public void The_isolation_plan_leaves_only_the_management_port_DNS_and_DHCP_open()
    {
        // The complement of one IPv4 address is two ranges: everything below it ends one address
        // lower, and everything above it starts one address higher.
        Assert.Equal(["0.0.0.0-192.0.2.7", "192.0.2.9-255.255.255.255"], HostIsolationExecutor.Complement([IPAddress.Parse("192.0.2.8")], 4));
        // Port 53 is cut out of the full 0–65535 range, leaving 0–52 and 54–65535.
        Assert.Equal(["0-52", "54-65535"], HostIsolationExecutor.PortComplement([53]));
        var plan = HostIsolationExecutor.BuildPlan([IPAddress.Parse("192.0.2.8")], 443, [IPAddress.Parse("192.0.2.53")], [IPAddress.Broadcast], 180);
        // Local helper that finds the single rule for a protocol with no local ports and exactly
        // one remote address, and returns that rule's blocked remote port ranges.
        string[] Blocked(string protocol, string address) => plan["rules"]!.AsArray()
            .Single(r => r!["protocol"]!.GetValue<string>() == protocol && r["local_ports"] is null && r["remote_addresses"]!.AsArray().Select(a => a!.GetValue<string>()).SequenceEqual([address]))!
            ["remote_ports"]!.AsArray().Select(p => p!.GetValue<string>()).ToArray();
        // TCP to the management address blocks every port except the management port 443.
        Assert.Equal(["0-442", "444-65535"], Blocked("TCP", "192.0.2.8"));
        // No UDP port is left open to the management address.
        Assert.Equal(["0-65535"], Blocked("UDP", "192.0.2.8"));
        // UDP to the DNS server blocks everything except 53.
        Assert.Equal(["0-52", "54-65535"], Blocked("UDP", "192.0.2.53"));
        // UDP to the broadcast address blocks everything except 67, the DHCP server port.
        Assert.Equal(["0-66", "68-65535"], Blocked("UDP", "255.255.255.255"));
        // A management port of 0 is refused.
        Assert.Throws<InvalidDataException>(() => HostIsolationExecutor.BuildPlan([IPAddress.Parse("192.0.2.8")], 0, [], [], 180));
    }
}
