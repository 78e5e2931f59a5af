/*
 * Wraps a COM firewall rules collection and its rule objects behind IFirewallRuleStore and
 * IFirewallRule, with all member access late-bound through dynamic. Find and CreateDetached return
 * private wrappers whose properties read and write the underlying COM object directly, so a setter
 * call changes that object immediately. A detached rule reaches the collection only through Add,
 * and Release frees a wrapper's COM object once the caller is done with it. Add and Release accept
 * only wrappers made by this class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Firewall rule store over the HNetCfg.FwPolicy2 COM rules collection.
/// </summary>
internal sealed class ComFirewallRuleStore : IFirewallRuleStore
{
    #pragma warning disable CA1416

    private readonly dynamic _rules;

    public ComFirewallRuleStore(object rules) => _rules = rules;

    public IFirewallRule? Find(string name)
    {
        object r;
        // Item throws when no rule has this name; both exception forms caught below are treated as
        // a missing rule, and any other failure propagates.
        try { r = _rules.Item(name); }
        catch (FileNotFoundException) { return null; }                      // rule missing
        catch (COMException e) when (e.HResult == unchecked((int)0x80070002)) { return null; }
        return new ComFirewallRule(r);
    }

    /// <summary>A detached HNetCfg.FWRule.</summary>
    public IFirewallRule CreateDetached()
        => new ComFirewallRule(Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: true))!);

    /// <summary>
    /// The cast throws InvalidCastException for any IFirewallRule not created by this store.
    /// </summary>
    public void Add(IFirewallRule rule) => _rules.Add(((ComFirewallRule)rule).Raw);

    public void Remove(string name) => _rules.Remove(name);

    public void Release(IFirewallRule rule)
    {
        object raw = ((ComFirewallRule)rule).Raw;
        // FinalReleaseComObject drops every runtime reference to the object, so the wrapper and
        // any other holder of Raw must not touch it afterwards.
        if (Marshal.IsComObject(raw))
            Marshal.FinalReleaseComObject(raw);
    }

    private sealed class ComFirewallRule : IFirewallRule
    {
        private readonly dynamic _r; // late-bound: COM IDispatch

        /// <summary>
        /// Raw and _r hold the same object: Raw is typed as object for handing back to COM calls
        /// and Marshal, and _r serves late-bound member access.
        /// </summary>
        internal object Raw { get; }

        public ComFirewallRule(object raw) { Raw = raw; _r = raw; }

        public string Name { get => (string)(_r.Name ?? ""); set => _r.Name = value; }
        public string Grouping { get => (string)(_r.Grouping ?? ""); set => _r.Grouping = value; }
        public string Description { get => (string)(_r.Description ?? ""); set => _r.Description = value; }
        public int Protocol { get => (int)_r.Protocol; set => _r.Protocol = value; }
        public int Direction { get => (int)_r.Direction; set => _r.Direction = value; }
        public int Profiles { get => (int)_r.Profiles; set => _r.Profiles = value; }
        public int Action { get => (int)_r.Action; set => _r.Action = value; }
        public string LocalPorts { get => (string)(_r.LocalPorts ?? ""); set => _r.LocalPorts = value; }
        public string RemotePorts { get => (string)(_r.RemotePorts ?? ""); set => _r.RemotePorts = value; }
        public string LocalAddresses { get => (string)(_r.LocalAddresses ?? ""); set => _r.LocalAddresses = value; }
        public string RemoteAddresses { get => (string)(_r.RemoteAddresses ?? ""); set => _r.RemoteAddresses = value; }
        public bool Enabled { get => (bool)_r.Enabled; set => _r.Enabled = value; }
        public string ApplicationName => (string)(_r.ApplicationName ?? "");
        public string ServiceName => (string)(_r.ServiceName ?? "");
        /// <summary>
        /// A null value reads as "All" rather than an empty string.
        /// </summary>
        public string InterfaceTypes => (string)(_r.InterfaceTypes ?? "All");

        /// <summary>
        /// Each element is converted with the invariant culture and a null conversion becomes ""; a
        /// non-enumerable value yields an empty list.
        /// </summary>
        public IReadOnlyList<string> Interfaces
            => _r.Interfaces is System.Collections.IEnumerable e
                ? e.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").ToArray()
                : Array.Empty<string>();
    }

    #pragma warning restore CA1416
}
