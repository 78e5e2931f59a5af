/*
 * Reads local network and firewall state for policy decisions: remote addresses of active TCP
 * connections on given ports, host names from the DNS resolver cache, and the state of a fixed
 * list of firewall rules. The firewall methods reach the Windows Firewall policy COM object
 * through late-bound reflection, release each COM object they obtain in finally blocks, and turn
 * COM or type-load failures into unreadable or into a missing-rule answer. FirewallRuleDigest
 * hashes each listed rule's properties so callers can notice outside changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BrinoZo
{
    internal static class NetworkPolicyProbes
    {
        private static readonly string[] OwnedRules = {
            "CyleTix-Block-Malicious-IPs", "CyleTix-Block-Malicious-IPs-Inbound",
            "CyleTix-IPS-Block-Ports", "CyleTix-IPS-Block-Ports-UDP",
            "CyleTix-IPS-Block-Ports-Inbound", "CyleTix-IPS-Block-Ports-Inbound-UDP" };
        private static readonly string[] RuleProperties = {
            "Enabled", "Grouping", "Description", "Action", "Direction", "Protocol",
            "Profiles", "LocalPorts", "RemotePorts", "LocalAddresses", "RemoteAddresses",
            "ApplicationName", "ServiceName", "InterfaceTypes" };

        internal static IEnumerable<string> RemoteAddressesOnPorts(int[] ports)
        {
            // An empty port list returns at once with no system query. Addresses get an ip: prefix
            // and are deduplicated, so two connections to one address give one entry.
            if (ports.Length == 0) return new string[0];
            HashSet<int> wanted = new HashSet<int>(ports);
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections().Where(c => wanted.Contains(c.RemoteEndPoint.Port))
                .Select(c => "ip:" + c.RemoteEndPoint.Address).Distinct().ToArray();
        }

        internal static IEnumerable<string> DnsCacheHosts()
        {
            List<string> hosts = new List<string>();
            try
            {
                IntPtr head;
                // A zero return is treated as failure and gives an empty list. The loop copies
                // each node into a struct before freeing it, so reading Next after DnsFree uses
                // the copy, and each name is copied to a managed string before its native memory
                // is freed.
                if (DnsGetCacheDataTable(out head) == 0) return hosts;
                while (head != IntPtr.Zero)
                {
                    DnsCacheEntry entry = (DnsCacheEntry)Marshal.PtrToStructure(head, typeof(DnsCacheEntry));
                    if (entry.Name != IntPtr.Zero) { hosts.Add(Marshal.PtrToStringUni(entry.Name)); DnsFree(entry.Name, 0); }
                    DnsFree(head, 0);
                    head = entry.Next;
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return hosts;
        }

        internal static string FirewallRuleDigest()
        {
            object policy = null;
            object rules = null;
            StringBuilder snapshot = new StringBuilder();
            try
            {
                // Any COMException, TargetInvocationException or TypeLoadException outside the
                // per-rule lookup makes the whole digest unreadable.
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true);
                policy = Activator.CreateInstance(type);
                rules = Get(policy, "Rules");
                foreach (string owned in OwnedRules)
                {
                    object item = null;
                    // Each rule adds one line: its name, a colon, each listed property followed by
                    // |, then all or scoped by whether Interfaces is null; a rule that cannot be
                    // fetched writes missing instead, so adding or removing a rule changes the
                    // hash.
                    snapshot.Append(owned).Append(':');
                    try
                    {
                        item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod,
                            null, rules, new object[] { owned });
                        foreach (string property in RuleProperties)
                            snapshot.Append(Convert.ToString(Get(item, property))).Append('|');
                        snapshot.Append(Get(item, "Interfaces") == null ? "all" : "scoped");
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException is COMException
                            || ex.InnerException is System.IO.FileNotFoundException)
                    { snapshot.Append("missing"); }
                    finally { Release(item); }
                    snapshot.Append('\n');
                }
            }
            catch (COMException) { return "unreadable"; }
            catch (TargetInvocationException) { return "unreadable"; }
            catch (TypeLoadException) { return "unreadable"; }
            finally { Release(rules); Release(policy); }
            // The result is the uppercase hex SHA-256 of the UTF-8 snapshot without dashes.
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(snapshot.ToString())))
                    .Replace("-", "");
        }

        /// <summary>
        /// Returns true at the first rule that cannot be fetched, and also when the firewall object
        /// cannot be created or read, so an unreadable firewall is reported as missing rules.
        /// </summary>
        internal static bool AnyOwnedRuleMissing()
        {
            object policy = null;
            object rules = null;
            try
            {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                rules = Get(policy, "Rules");
                foreach (string owned in OwnedRules)
                {
                    object item = null;
                    try
                    {
                        item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { owned });
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException is COMException
                            || ex.InnerException is System.IO.FileNotFoundException)
                    { return true; }
                    finally { Release(item); }
                }
                return false;
            }
            catch (COMException) { return true; }
            catch (TargetInvocationException) { return true; }
            catch (TypeLoadException) { return true; }
            finally { Release(rules); Release(policy); }
        }

        private static object Get(object target, string property)
        {
            // Exceptions thrown by the property itself arrive wrapped in
            // TargetInvocationException, which is what the callers' filters inspect.
            return target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);
        }

        private static void Release(object value)
        {
            // FinalReleaseComObject drops every runtime wrapper reference at once, so the object
            // must not be touched after this call.
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
        [DllImport("dnsapi.dll", EntryPoint = "DnsGetCacheDataTable", ExactSpelling = true)]
        private static extern int DnsGetCacheDataTable(out IntPtr head);
        [DllImport("dnsapi.dll", EntryPoint = "DnsFree", ExactSpelling = true)]
        private static extern void DnsFree(IntPtr data, int freeType);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DnsCacheEntry { public IntPtr Next, Name; public ushort Type, DataLength; public uint Flags; }
    }
}
