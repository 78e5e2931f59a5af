/*
 * Declares contracts for startup and cleanup listings, scam verdict levels, and firewall rule
 * handling. Firewall rules go through IFirewallRuleStore: Find looks a rule up by name,
 * CreateDetached makes a new rule object, Add inserts a rule, Remove deletes one by name, and
 * Release takes a rule object once the caller is done with it.
 */
namespace CyleTix.ModernUI.Engine;
public interface IPerformanceService { IReadOnlyList<StartupApp> GetStartupApps(); void SetStartupEnabled(string appName, bool enabled); IReadOnlyList<CleanupCategory> GetCleanupCategories(); }
public enum ScamLevel { Safe, Suspicious, Scam }
/// <summary>
/// Five possible results of synchronising one rule, from Unchanged to Disabled.
/// </summary>
internal enum FirewallSyncOutcome { Unchanged, Created, Updated, Replaced, Disabled }

public interface IFirewallPolicyProvider
{
    bool Available { get; }
    string Status { get; }
}

/// <summary>
/// Protocol, Direction, Profiles and Action are raw ints, so callers supply the firewall's numeric
/// codes; ApplicationName, ServiceName, InterfaceTypes and Interfaces can only be read through this
/// interface.
/// </summary>
internal interface IFirewallRule
{
    string Name { get; set; }
    string Grouping { get; set; }
    string Description { get; set; }
    int Protocol { get; set; }
    int Direction { get; set; }
    int Profiles { get; set; }
    int Action { get; set; }
    string LocalPorts { get; set; }
    string RemotePorts { get; set; }
    string LocalAddresses { get; set; }
    string RemoteAddresses { get; set; }
    bool Enabled { get; set; }
    string ApplicationName { get; }
    string ServiceName { get; }
    string InterfaceTypes { get; }
    IReadOnlyList<string> Interfaces { get; }
}

internal interface IFirewallRuleStore
{
    IFirewallRule Find(string name);
    IFirewallRule CreateDetached();
    void Add(IFirewallRule rule);
    void Remove(string name);
    void Release(IFirewallRule rule);
}
