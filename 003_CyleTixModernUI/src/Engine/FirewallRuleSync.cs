using System.Runtime.ExceptionServices;

namespace CyleTix.ModernUI.Engine;

/// <summary>One firewall rule's desired configuration. Record: value equality is what lets a
/// no-op sync prove itself without writing.</summary>
internal sealed record FirewallRuleDesired(
    string Name,
    int Direction,
    int Protocol,
    string RemoteAddresses,
    string Ports,
    bool Enabled);

/// <summary>
/// Derives from IOException so callers that handle I/O failures also catch ownership conflicts.
/// </summary>
internal sealed class FirewallRuleOwnershipException(string name)
    : IOException("Firewall rule name is used outside the CyleTix group: " + name);

/// <summary>
/// Declarative, convergent sync of the threat-feed firewall rules.
/// Here every refresh is a read-compare-set pass:
/// <list type="bullet">
/// <item>existing CyleTix-named rules pass an ownership guard first: a rule someone else holds by
/// name is refused, never deleted, never adopted</item>
/// <item>a grouping-owned rule whose protocol, direction, application, service or interface scope
/// cannot be converged in place is removed and added back</item>
/// <item>a rule the device was told to stop blocking is disabled in place, not removed</item>
/// </list>
/// Every failure is surfaced to the caller; nothing here retains one to itself.
/// </summary>
internal static class FirewallRuleSync
{
    internal const string OwnedGrouping = "CyleTix";
    internal const string OwnedDescription = "CyleTix threat feed and intrusion prevention";
    internal const int ProtocolAny = 256;
    internal const int ProtocolTcp = 6;
    internal const int ProtocolUdp = 17;
    internal const int DirectionInbound = 1;
    internal const int DirectionOutbound = 2;
    internal const int ActionBlock = 0;
    internal const int AllProfiles = 7;

    /// <summary>The six rules: blocked addresses plus except-trusted port blocks, both directions of each.</summary>
    internal static IReadOnlyList<FirewallRuleDesired> DesiredRules(
        string blockedAddresses, string portList, string exceptTrusted)
    {
        var rules = new List<FirewallRuleDesired>(6);
        foreach (var direction in new[] { DirectionInbound, DirectionOutbound })
        {
            // Outbound rules carry no suffix and inbound rules get "-Inbound", so outbound names
            // are the bare names.
            var suffix = direction == DirectionInbound ? "-Inbound" : string.Empty;
            rules.Add(new FirewallRuleDesired("CyleTix-Block-Malicious-IPs" + suffix,
                direction, ProtocolAny, blockedAddresses, string.Empty, blockedAddresses.Length > 0));
            foreach (var protocol in new[] { ProtocolTcp, ProtocolUdp })
            {
                rules.Add(new FirewallRuleDesired("CyleTix-IPS-Block-Ports" + suffix
                        + (protocol == ProtocolUdp ? "-UDP" : string.Empty),
                    direction, protocol, exceptTrusted, portList, portList.Length > 0));
            }
        }

        return rules;
    }

    internal static void ApplyAll(IFirewallRuleStore store, IEnumerable<FirewallRuleDesired> desired)
    {
        // Every rule is still attempted after a failure. Only the first exception is rethrown,
        // with its original stack trace; later ones are dropped.
        Exception? first = null;
        foreach (var want in desired)
        {
            try
            {
                Apply(store, want);
            }
            catch (Exception exception)
            {
                first ??= exception;
            }
        }

        if (first is not null) ExceptionDispatchInfo.Capture(first).Throw();
    }

    /// <summary>Converges one rule. Returns the observed transition; throws on any failure.</summary>
    internal static FirewallSyncOutcome Apply(IFirewallRuleStore store, FirewallRuleDesired want)
    {
        var existing = store.Find(want.Name);
        if (existing is null)
        {
            // A disabled rule that does not exist is not created just so it can be disabled.
            if (!want.Enabled) return FirewallSyncOutcome.Unchanged;
            return Create(store, want);
        }

        try
        {
            // Ownership is checked before anything is written. A rule with the same name but a
            // foreign grouping throws and is never modified.
            if (!string.Equals(existing.Grouping, OwnedGrouping, StringComparison.Ordinal))
                throw new FirewallRuleOwnershipException(want.Name);
            if (!want.Enabled)
            {
                if (!existing.Enabled) return FirewallSyncOutcome.Unchanged;
                existing.Enabled = false;
                return FirewallSyncOutcome.Disabled;
            }

            if (NeedsReplacement(existing, want))
            {
                // Removal happens only after the ownership guard, so only CyleTix-grouped rules
                // are ever deleted.
                store.Remove(want.Name);
                return Create(store, want, FirewallSyncOutcome.Replaced);
            }

            // Updated rules are read back after the change. An unchanged rule is not re-verified.
            return UpdateInPlace(existing, want)
                ? Verified(existing, FirewallSyncOutcome.Updated)
                : FirewallSyncOutcome.Unchanged;
        }
        finally
        {
            // The found rule is released on every path, including the ownership throw and the
            // replacement.
            store.Release(existing);
        }
    }

    private static bool NeedsReplacement(IFirewallRule rule, FirewallRuleDesired want) =>
        rule.Protocol != want.Protocol
        || rule.Direction != want.Direction
        || !string.IsNullOrEmpty(rule.ApplicationName)
        || !string.IsNullOrEmpty(rule.ServiceName)
        || !string.Equals(rule.InterfaceTypes ?? "All", "All", StringComparison.OrdinalIgnoreCase)
        || rule.Interfaces.Count > 0;

    /// <summary>Brings a compatible rule to the desired configuration. True when anything changed.</summary>
    private static bool UpdateInPlace(IFirewallRule rule, FirewallRuleDesired want)
    {
        var changed = false;
        if (!SameDescription(rule)) { rule.Description = OwnedDescription; changed = true; }
        if (!SameProfiles(rule)) { rule.Profiles = AllProfiles; changed = true; }
        if (rule.Action != ActionBlock) { rule.Action = ActionBlock; changed = true; }
        if (!SameLocalAddresses(rule)) { rule.LocalAddresses = "*"; changed = true; }
        if (want.Protocol != ProtocolAny)
        {
            // Only the exception side is constrained, in whichever direction the rule points.
            var localPorts = want.Direction == DirectionInbound ? want.Ports : "*";
            var remotePorts = want.Direction == DirectionInbound ? "*" : want.Ports;
            if (!FirewallScope.PortsEqual(rule.LocalPorts, localPorts)) { rule.LocalPorts = localPorts; changed = true; }
            if (!FirewallScope.PortsEqual(rule.RemotePorts, remotePorts)) { rule.RemotePorts = remotePorts; changed = true; }
        }

        if (!SameRemoteAddresses(rule, want)) { rule.RemoteAddresses = want.RemoteAddresses; changed = true; }
        if (!rule.Enabled) { rule.Enabled = true; changed = true; }
        return changed;
    }

    /// <summary>Builds a complete rule on a detached object and commits it in one step.</summary>
    private static FirewallSyncOutcome Create(IFirewallRuleStore store, FirewallRuleDesired want,
        FirewallSyncOutcome outcome = FirewallSyncOutcome.Created)
    {
        // The rule is fully populated before Add, so the store never holds a half-built rule.
        var rule = store.CreateDetached();
        try
        {
            rule.Name = want.Name;
            rule.Grouping = OwnedGrouping;
            rule.Description = OwnedDescription;
            rule.Protocol = want.Protocol;
            rule.Direction = want.Direction;
            rule.Profiles = AllProfiles;
            rule.Action = ActionBlock;
            if (want.Protocol != ProtocolAny)
            {
                if (want.Direction == DirectionInbound) rule.LocalPorts = want.Ports;
                else rule.RemotePorts = want.Ports;
            }

            rule.RemoteAddresses = want.RemoteAddresses;
            rule.Enabled = true;
            store.Add(rule);
            return Verified(rule, outcome);
        }
        finally
        {
            store.Release(rule);
        }
    }

    private static FirewallSyncOutcome Verified(IFirewallRule rule, FirewallSyncOutcome outcome)
    {
        // Read-back only confirms the rule is enabled and blocking; it does not recheck addresses
        // or ports.
        if (!rule.Enabled || rule.Action != ActionBlock)
            throw new IOException("Firewall rule read-back failed.");
        return outcome;
    }

    private static bool SameDescription(IFirewallRule rule) =>
        string.Equals(rule.Description, OwnedDescription, StringComparison.Ordinal);

    /// <summary>
    /// Extra profile bits beyond the three are tolerated, as long as all three are set.
    /// </summary>
    private static bool SameProfiles(IFirewallRule rule) => (rule.Profiles & AllProfiles) == AllProfiles;

    private static bool SameLocalAddresses(IFirewallRule rule) =>
        FirewallScope.AddressesEqual(rule.LocalAddresses, "*");

    private static bool SameRemoteAddresses(IFirewallRule rule, FirewallRuleDesired want) =>
        FirewallScope.AddressesEqual(rule.RemoteAddresses, want.RemoteAddresses);
}
