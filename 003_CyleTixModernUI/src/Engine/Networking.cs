/*
 * Provides a DNS-flush repair that then checks proxy, interface and Winsock state, a stub
 * transport that reports network enforcement as unavailable, and domain and IP block lists kept in
 * GuiLocalSettings. The block lists are re-read from settings on each property access, so adds and
 * checks work through that stored state rather than cached copies. Adds validate the entry,
 * lowercase domains and skip duplicates before writing the whole list back. CheckUrl then matches
 * hosts by domain suffix, and CheckIp matches addresses by exact text or by CIDR prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

public sealed record NetworkEvent(string Kind, string Title, string Detail, string Verdict, DateTime WhenUtc = default);

internal static class NetworkRepair
{
    internal static bool Run()
    {
        try
        {
            // Output and error streams are drained asynchronously before waiting, so a full pipe
            // cannot stall ipconfig. After 15 seconds the process tree is killed and the repair
            // reports failure.
            using var proc = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(15000)) { proc.Kill(entireProcessTree: true); return false; }
            Task.WaitAll(stdoutTask, stderrTask);

            using var proxy = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            // The proxy counts as clean when ProxyEnable is 0 or missing, or when a ProxyServer
            // string is set. A missing key yields 0 through the null fallbacks.
            var proxyClean = Convert.ToInt32(proxy?.GetValue("ProxyEnable", 0) ?? 0) == 0
                || !string.IsNullOrWhiteSpace(proxy?.GetValue("ProxyServer") as string);
            var linkUp = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().DnsAddresses.Count > 0);
            using var lsp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters\Protocol_Catalog9");
            // Success needs all four: exit code 0, the proxy check, at least one up interface with
            // DNS servers, and an existing Winsock protocol catalog key. Any exception returns
            // false.
            return proc.ExitCode == 0 && proxyClean && linkUp && lsp is not null;
        }
        catch { return false; }
    }
}

/// <summary>
/// Implements all three provider interfaces but always reports itself unavailable, with no events.
/// </summary>
public sealed class DisabledNetworkTransport : INetworkFilterTransport, IFirewallPolicyProvider, IIpsEventProvider
{
    public bool CanEnforce => false;
    public bool Available => false;
    public string Status => "unavailable — network enforcement requires a signed driver (not installed)";
    public IReadOnlyList<NetworkEvent> RecentEvents => Array.Empty<NetworkEvent>();
}

public sealed class LocalReputationLists : IWebReputationProvider, IIpReputationProvider
{
    public const string KeyBlockDomains = "net.blockDomains";
    public const string KeyBlockIps = "net.blockIps";
    public bool Available => true;
    public IReadOnlyList<string> BlockedDomains => GuiLocalSettings.GetList(KeyBlockDomains);
    public IReadOnlyList<string> BlockedIps => GuiLocalSettings.GetList(KeyBlockIps);
    public static bool IsValidDomain(string s) => !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s.Trim(), @"^(?=.{1,253}$)([a-z0-9](-?[a-z0-9])*\.)+[a-z]{2,}$", RegexOptions.IgnoreCase);
    public static bool IsValidIpOrCidr(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        var slash = s.IndexOf('/');
        if (!IPAddress.TryParse(slash >= 0 ? s[..slash] : s, out _)) return false;
        // The prefix is checked against 0..128 whatever the address family; InCidr later rejects
        // prefixes longer than the address.
        return slash < 0 || (int.TryParse(s[(slash + 1)..], out var prefix) && prefix is >= 0 and <= 128);
    }
    /// <summary>
    /// Returns true for a valid domain even when it is already listed. Domains are stored
    /// lowercased, so CheckUrl's ordinal comparison matches them.
    /// </summary>
    public bool AddBlockedDomain(string d) { if (!IsValidDomain(d)) return false; var l = BlockedDomains.ToList(); if (!l.Contains(d.Trim(), StringComparer.OrdinalIgnoreCase)) { l.Add(d.Trim().ToLowerInvariant()); GuiLocalSettings.SetList(KeyBlockDomains, l); } return true; }
    public bool AddBlockedIp(string ip) { if (!IsValidIpOrCidr(ip)) return false; var l = BlockedIps.ToList(); if (!l.Contains(ip.Trim(), StringComparer.OrdinalIgnoreCase)) { l.Add(ip.Trim()); GuiLocalSettings.SetList(KeyBlockIps, l); } return true; }
    public ReputationVerdict CheckUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return ReputationVerdict.Unknown;
        string host = url;
        // A value that is not an absolute URI is used whole as the host, e.g. "evil.com".
        try { if (Uri.TryCreate(url, UriKind.Absolute, out var u)) host = u.Host; } catch { }
        host = host.ToLowerInvariant();
        foreach (var d in BlockedDomains)
            if (host == d || host.EndsWith("." + d, StringComparison.Ordinal)) return ReputationVerdict.Malicious;
        return ReputationVerdict.Unknown;
    }
    public ReputationVerdict CheckIp(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return ReputationVerdict.Unknown;
        foreach (var b in BlockedIps)
            if (string.Equals(b, ip.Trim(), StringComparison.OrdinalIgnoreCase) || InCidr(b.Trim(), ip.Trim())) return ReputationVerdict.Malicious;
        return ReputationVerdict.Unknown;
    }
    private static bool InCidr(string cidr, string ip)
    {
        var slash = cidr.IndexOf('/');
        if (slash < 0 || !IPAddress.TryParse(cidr[..slash], out var net) || !int.TryParse(cidr[(slash + 1)..], out var prefix) || !IPAddress.TryParse(ip, out var addr)) return false;
        var a = net.GetAddressBytes();
        var b = addr.GetAddressBytes();
        if (a.Length != b.Length || prefix < 0 || prefix > a.Length * 8) return false;
        for (int i = 0; i < prefix; i++)
        {
            int m = 0x80 >> (i % 8);
            if ((a[i / 8] & m) != (b[i / 8] & m)) return false;
        }
        return true;
    }
}
