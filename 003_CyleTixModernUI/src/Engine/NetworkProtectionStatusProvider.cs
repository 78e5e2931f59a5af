/*
 * Watches the machine's network state and turns user switches, threat feeds and trusted lists into
 * Windows Firewall block rules, while also answering one-off URL and address checks. A 30-second
 * timer, or an explicit refresh, runs PollNetwork, which builds blocked address and port sets from
 * feed files, settings lists and a JSON rules file. It matches those sets against live TCP
 * connections and the DNS client cache, writes the firewall rules, and appends new matches to a
 * JSON-lines event file. The result lands in static status properties, which instances read
 * alongside per-user switches stored through GuiLocalSettings.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Backs the Network device. Reports what is genuinely observable and enforces
/// blocking through Windows Firewall rules.
/// </summary>
public sealed class NetworkProtectionStatusProvider
{
    // Durable consumer switches.
    public const string KeyWebProtection = "net.webProtection";
    public const string KeyHttpsScanning = "net.httpsScanning";
    public const string KeyDownloadIntel = "net.downloadIntelligence";
    public const string KeyNetworkAlerts = "net.networkAlerts";
    public const string KeyFirewall = "net.firewall";
    public const string KeyIps = "net.ips";
    public const string KeyEmailScanner = "prot.email";
    public const string KeyAiGuard = "prot.aiguard";
    public const string KeyTrustedSites = "net.trustedSites";
    public const string KeyTrustedIps = "ips.trustedIps";
    public const string KeyIpsSignatures = "ips.signatures";
    public const string KeyIpsRap = "ips.remoteAccessProtection";
    public const string KeyIpsBlockIp = "ips.maliciousIpBlocking";
    public const string KeyIpsAlerts = "ips.alerts";
    public const string KeyMaliciousIps = "net.maliciousIps";
    public const string KeyMaliciousPorts = "net.maliciousPorts";

    /// <summary>
    /// Upper bound for the PowerShell DNS-cache query in DnsCache; past this the process tree is
    /// killed and an IOException is raised.
    /// </summary>
    private const int DnsQueryTimeoutMilliseconds = 45000;

    /// <summary>
    /// Held in a static field so the timer stays referenced for the life of the process; created at
    /// most once under MonitorGate.
    /// </summary>
    private static System.Threading.Timer? _monitor;
    /// <summary>
    /// 1 while a poll is running, 0 otherwise; set with Interlocked.Exchange so a second concurrent
    /// PollNetwork returns at once instead of queuing.
    /// </summary>
    private static int _polling;
    /// <summary>
    /// Addresses found through a blocked port or a DNS phishing match, each with an expiry ten
    /// minutes after it was last seen, so they stay blocked after the connection or cache entry
    /// disappears.
    /// </summary>
    private static readonly Dictionary<System.Net.IPAddress, DateTime> PortMatchedIps = [];
    /// <summary>
    /// Exception type name of the last failed rule write; a repeat of the same type is not logged
    /// again, and a success resets it to empty.
    /// </summary>
    private static string _lastPolicyError = "";
    private static readonly string[] BaselineIps = ["192.0.2.254", "198.51.100.254", "203.0.113.254"];
    private static readonly string[] BaselineDomains = ["malware-test.cyletix.invalid", "phishing-test.cyletix.invalid", "c2-sinkhole.cyletix.invalid", "eicar-dropper.invalid"];
    /// <summary>
    /// Per-host DNS answers for trusted sites, keyed case-insensitively, with the time they were
    /// stored; read by TrustedSiteAddresses.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, IPAddress[] Addresses)> TrustedSiteCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object MonitorGate = new();
    /// <summary>
    /// Match details reported in the previous poll; a detail is only reported again after it has
    /// been absent for at least one poll.
    /// </summary>
    private static HashSet<string> _previousMatches = new(StringComparer.Ordinal);

    /// <summary>
    /// Status set by RefreshReadOnlyStatus, SynchronizeFirewall and PollNetwork; false whenever a
    /// check fails.
    /// </summary>
    public static bool PolicyEnforcementActive { get; private set; }
    public static string EnforcementStatus { get; private set; } = "Not checked";
    public static int VerifiedRuleCount { get; private set; }
    public static bool LastPolicyApplySucceeded { get; private set; }

    /// <summary>
    /// Reads firewall state without changing it: per-profile on/off text, whether all three
    /// profiles are on, and how many of the seven named rules exist in the expected form. COM
    /// objects are released in finally blocks, including the rule objects fetched per name.
    /// </summary>
    public static void RefreshReadOnlyStatus()
    {
        dynamic? policy = null;
        dynamic? rules = null;
        try
        {
            policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
            // Builds text such as "Domain: ON, Private: ON, Public: OFF" from the profile bit
            // values 1, 2 and 4.
            FirewallProfileStatus = string.Join(", ", new[] { (1, "Domain"), (2, "Private"), (4, "Public") }.Select(p => p.Item2 + ": " + ((bool)policy.FirewallEnabled[p.Item1] ? "ON" : "OFF")));
            bool profilesOn = new[] { 1, 2, 4 }.All(p => (bool)policy.FirewallEnabled[p]);
            rules = policy.Rules;
            int verified = 0;
            foreach (var name in new[] { "CyleTix Network Guard", "CyleTix-Block-Malicious-IPs", "CyleTix-Block-Malicious-IPs-Inbound", "CyleTix-IPS-Block-Ports", "CyleTix-IPS-Block-Ports-UDP", "CyleTix-IPS-Block-Ports-Inbound", "CyleTix-IPS-Block-Ports-Inbound-UDP" })
            {
                dynamic? rule = null;
                // A rule counts only if it is enabled, has Action 0, applies to all three profiles
                // (mask 7), and is in the CyleTix group. A missing rule throws and is skipped.
                try { rule = rules.Item(name); if ((bool)rule.Enabled && (int)rule.Action == FirewallRuleSync.ActionBlock && ((int)rule.Profiles & FirewallRuleSync.AllProfiles) == FirewallRuleSync.AllProfiles && (string)rule.Grouping == "CyleTix") verified++; }
                catch { }
                finally { Release(rule); }
            }
            // Ranges from 0 to 7, one per rule name in the list above.
            VerifiedRuleCount = verified;
            // A fresh instance only serves to read the stored switches; the instance holds no
            // state of its own.
            var settings = new NetworkProtectionStatusProvider();
            PolicyEnforcementActive = ProtectionHealthy(profilesOn, settings.WebProtectionEnabled, settings.FirewallEnabled);
            EnforcementStatus = PolicyEnforcementActive ? "Windows Firewall protection active" : "Network protection needs attention";
        }
        catch { PolicyEnforcementActive = false; VerifiedRuleCount = 0; EnforcementStatus = "Network protection status could not be checked"; }
        finally { Release(rules); Release(policy); }
    }

    /// <summary>
    /// All three inputs must hold; for example, with every profile on but web protection switched
    /// off, the result is false.
    /// </summary>
    internal static bool ProtectionHealthy(bool profilesOn, bool webEnabled, bool firewallEnabled)
        => profilesOn && webEnabled && firewallEnabled;

    /// <summary>
    /// Counts distinct indicators case-insensitively across the domain and IP feeds, without
    /// seeding files; with neither feed file present this is 4 baseline domains plus 3 baseline
    /// IPs, giving 7.
    /// </summary>
    public static int LoadedIndicatorCount => LoadFeed("threat-feed-urls.txt", BaselineDomains, false)
        .Concat(LoadFeed("threat-feed-ips.txt", BaselineIps, false)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Raised from the polling thread by ReportMatch with a "title - verdict" string; handlers run
    /// on that thread.
    /// </summary>
    internal static event Action<string>? NetworkAlert;

    /// <summary>
    /// Runs one poll synchronously and reports success only when the rule write succeeded, at least
    /// one named rule verified, and the overall protection check passed. If another poll is already
    /// running, PollNetwork returns at once and the flags show whatever that poll has set.
    /// </summary>
    public static bool ApplyFirewallPolicyNow()
    {
        // Cleared first so a poll that skips the write, such as one without administrator rights,
        // cannot leave a stale true from an earlier run.
        LastPolicyApplySucceeded = false;
        PollNetwork();
        return LastPolicyApplySucceeded && VerifiedRuleCount > 0 && PolicyEnforcementActive;
    }

    /// <summary>
    /// Starts the named executable elevated through the shell "runas" verb with the apply argument,
    /// waits up to 60 seconds, then re-polls in this process to refresh status. A declined
    /// elevation prompt or any start failure surfaces as an exception and returns false.
    /// </summary>
    public static bool RequestAdministratorPolicyApply()
    {
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "RalleRio.exe");
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "--apply-firewall-policy",
            };
            using var process = Process.Start(info);
            if (process is null) return false;
            // On timeout the child is left running and false is returned without re-polling.
            if (!process.WaitForExit(60000))
            {
                return false;
            }

            // The elevated process writes the rules; this poll only refreshes the status seen by
            // this process.
            PollNetwork();
            return process.ExitCode == 0 && PolicyEnforcementActive;
        }
        catch { return false; }
    }

    // Product-owned indicators and allow/block rules live beside the verified
    // platform data. Missing or invalid files fall back to reserved test data.
    internal static string DefinitionsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "Definitions");

    /// <summary>
    /// Returns up to 100000 trimmed, non-empty lines that do not start with '#', or the baseline
    /// when there are none. With seed set, a missing or empty file is rewritten with a comment
    /// header followed by the baseline, so later reads find the same entries.
    /// </summary>
    private static IReadOnlyList<string> LoadFeed(string filename, string[] baseline, bool seed)
    {
        var path = Path.Combine(DefinitionsDirectory, filename);
        try
        {
            // A missing file yields an empty array and follows the same fallback as an empty or
            // comment-only file.
            var values = File.Exists(path) ? File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).Take(100000).ToArray() : [];
            if (values.Length > 0) return values;
            if (seed)
            {
                Directory.CreateDirectory(DefinitionsDirectory);
                File.WriteAllLines(path, ["# CyleTix reserved test indicators; replace via approved definition updates.", .. baseline]);
            }
            return baseline;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A standard desktop session may be unable to create the file.
            if (seed) ActivityLogProvider.Log("Info", "Web & Firewall", "Test feed could not be saved; using reserved test baseline", error.GetType().Name);
            return baseline;
        }
    }

    // Normalize before matching so users compare the hostname, not a full URL.
    internal static string Domain(string value)
    {
        // A trailing root dot is removed so "example.com." and "example.com" normalise to the same
        // host.
        value = value.Trim().TrimEnd('.');
        var normalized = value.Contains("://") ? value : "https://" + value;
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return "";
        }
        // IdnHost gives the ASCII (punycode) form of an internationalised name, so comparisons
        // against feed entries are done in one encoding. Any scheme other than http or https
        // returns an empty string, which never matches anything.
        return uri.IdnHost.ToLowerInvariant().TrimEnd('.');
    }

    /// <summary>
    /// Returns true when a host label mixes Latin with Cyrillic or Greek, mixes Cyrillic with
    /// Greek, or becomes a listed brand string after lookalike letters are replaced. A name the IDN
    /// mapping rejects also counts as suspicious.
    /// </summary>
    internal static bool IsSuspiciousIdnHomographHost(string host)
    {
        try
        {
            // GetUnicode turns punycode labels back into their Unicode letters so the script
            // checks see the real characters.
            foreach (var label in new IdnMapping().GetUnicode(host.TrimEnd('.')).ToLowerInvariant().Split('.'))
            {
                bool latin = label.Any(c => c is >= 'a' and <= 'z');
                bool cyrillic = label.Any(c => c is >= '\u0400' and <= '\u052F');
                bool greek = label.Any(c => c is >= '\u0370' and <= '\u03FF');
                // A punycode label mixing scripts is either spoofing or unintelligible
                // evasion; a known brand skeleton is always spoofing.
                if (latin && (cyrillic || greek) || cyrillic && greek) return true;
                // Each character found in the first string is replaced by the character at the
                // same index in the second; other characters pass through unchanged.
                var skeleton = new string(label.Select(c =>
                {
                    var index = "аесорхуіјѕԁһкмтνροαεικτ".IndexOf(c);
                    return index < 0 ? c : "aecopxyijsdhkmtvpoaeikt"[index];
                }).ToArray());
                // The skeleton must differ from the label, so a plain ASCII label that contains a
                // brand string is not flagged here.
                if (skeleton != label && new[] { "sbi", "hdfcbank", "icicibank", "paypal", "paytm", "phonepe", "googlepay" }.Any(b => skeleton.Contains(b))) return true;
            }
            return false;
        }
        catch (ArgumentException) { return true; }
    }
    /// <summary>
    /// Matches the rule itself or any subdomain; "a.example.com" matches "example.com", but
    /// "badexample.com" does not, because the suffix must begin with a dot.
    /// </summary>
    internal static bool DomainMatches(string host, string rule) => host.Length > 0 && rule.Length > 0
        && (host.Equals(rule, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + rule, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Both sides pass through Domain, so feed and trusted entries may be written as full URLs. A
    /// trusted match wins over any feed match.
    /// </summary>
    internal static bool MatchesFeed(string value, IEnumerable<string> feed, IEnumerable<string> trusted)
    {
        var host = Domain(value);
        if (trusted.Any(t => DomainMatches(host, Domain(t)))) return false;
        return feed.Any(t => DomainMatches(host, Domain(t)));
    }

    /// <summary>
    /// Checks run in a fixed order, and the first decisive one ends the call: lookalike host,
    /// parental policy, trusted sites, then either the IP lists or the domain feed.
    /// </summary>
    public static bool IsUrlOrDomainBlocked(string value)
    {
        var settings = new NetworkProtectionStatusProvider();
        var host = Domain(value);
        // Runs before the trusted-site check, so a lookalike host is blocked even when it appears
        // in the trusted list.
        if (IsSuspiciousIdnHomographHost(host)) return true;
        // IT parental-control policy is authoritative: no trusted-site entry overrides it.
        try { if (ParentalControlPolicy.Load().Blocks(host)) return true; } catch { }
        // Only reached after parental policy did not block, so a trusted site overrides the feeds
        // but not that policy.
        if (settings.TrustedSites.Any(t => DomainMatches(host, Domain(t)))) return false;
        // A literal address is compared against the trusted IPs, then the IP feed plus the user's
        // malicious-IP list, after folding IPv4-mapped IPv6 to IPv4.
        if (IPAddress.TryParse(host, out var address))
        {
            if (settings.TrustedIps.Any(t => IPAddress.TryParse(t, out var a) && Normal(a).Equals(Normal(address)))) return false;
            return LoadFeed("threat-feed-ips.txt", BaselineIps, false).Concat(GuiLocalSettings.GetList(KeyMaliciousIps)).Any(t => IPAddress.TryParse(t, out var a) && Normal(a).Equals(Normal(address)));
        }
        // Host names are checked only against the domain feed and trusted sites; the IP lists are
        // not consulted here.
        return MatchesFeed(value, LoadFeed("threat-feed-urls.txt", BaselineDomains, false), settings.TrustedSites);
    }

    // This provider runs on background timer threads. Platform definitions may
    // use named lists; malformed rules simply do not contribute entries.
    private static IEnumerable<string> JsonRules(string name)
    {
        // The file is re-read and parsed on every call, and any read or parse error yields an
        // empty list.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(DefinitionsDirectory, "network-rules.json")));
            // A property matches the given name or the name with "Blocked" replaced by
            // "malicious", ignoring case, so "BlockedIps" also accepts "maliciousIps". The first
            // matching array is returned.
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || property.Name.Equals(name.Replace("Blocked", "malicious"), StringComparison.OrdinalIgnoreCase))
                    if (property.Value.ValueKind == JsonValueKind.Array) return property.Value.EnumerateArray().Select(v => v.ToString()).ToArray();
        }
        catch { }
        return Array.Empty<string>();
    }

    // Trust IPv4 and IPv6 forms of the same endpoint, including IPv4-mapped IPv6.
    private static IPAddress Normal(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// Merges literal trusted IPs with the resolved addresses of trusted sites, all folded to IPv4
    /// where mapped.
    /// </summary>
    private static HashSet<IPAddress> TrustedAddresses(NetworkProtectionStatusProvider settings)
    {
        HashSet<IPAddress> addresses = [];
        // The access list stores addresses and hostnames. Resolve hostnames at
        // each policy refresh so CDN/DNS records cannot go permanently stale.
        foreach (var value in settings.TrustedIps)
            if (IPAddress.TryParse(value, out var address)) addresses.Add(Normal(address));
        // At most the first 64 sites are resolved; since each uncached lookup can take up to 2
        // seconds, one poll can spend about 128 seconds here in the worst case.
        foreach (var site in settings.TrustedSites.Take(64))
        {
            var host = Domain(site);
            if (host.Length > 0) addresses.UnionWith(TrustedSiteAddresses(host));
        }
        return addresses;
    }

    // Firewall policy must not stall on a slow resolver. Answers are reused for
    // an hour, and a failed lookup keeps the previous answer.
    private static IPAddress[] TrustedSiteAddresses(string host)
    {
        // An answer younger than one hour is returned without any lookup.
        if (TrustedSiteCache.TryGetValue(host, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromHours(1)) return cached.Addresses;
        // When the host is not cached, the tuple's Addresses field is null, so the fallback starts
        // empty.
        var previous = cached.Addresses ?? [];
        try
        {
            // Waits at most 2 seconds; a timeout or resolver error is swallowed and the previous
            // answer is kept.
            var resolved = Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            if (resolved.Length > 0) previous = resolved.Select(Normal).ToArray();
        }
        catch { }
        // The timestamp is refreshed even when the lookup failed, so a failing host is retried
        // only after another hour.
        TrustedSiteCache[host] = (DateTime.UtcNow, previous);
        return previous;
    }

    /// <summary>
    /// One poll's core work: build blocked address and port sets, record DNS and port matches,
    /// write the firewall rules, then report each match that is new since the last poll. Trusted
    /// addresses are removed at every stage, so they are never blocked or reported.
    /// </summary>
    private static void EvaluateAndRecordEvents(NetworkProtectionStatusProvider settings)
    {
        // Hostname resolution is skipped entirely when all three protections are off.
        var trusted = settings.FirewallEnabled || settings.IpsEnabled || settings.WebProtectionEnabled ? TrustedAddresses(settings) : [];
        HashSet<IPAddress> addresses = [];
        // The IP feed (seeded if missing), the user's list and the JSON rules are merged; invalid
        // strings are dropped, and mapped addresses are folded so duplicates collapse.
        if (settings.FirewallEnabled || settings.WebProtectionEnabled || (settings.IpsEnabled && settings.MaliciousIpBlockingEnabled))
            foreach (var value in LoadFeed("threat-feed-ips.txt", BaselineIps, true).Concat(GuiLocalSettings.GetList(KeyMaliciousIps)).Concat(JsonRules("BlockedIps")))
                if (IPAddress.TryParse(value, out var address) && !trusted.Contains(Normal(address))) addresses.Add(Normal(address));
        HashSet<int> ports = [];
        // Two fixed ports are always added to the user and JSON lists; only integers from 1 to
        // 65535 are kept.
        if (settings.FirewallEnabled || (settings.IpsEnabled && settings.IntrusionSignaturesEnabled))
            foreach (var value in GuiLocalSettings.GetList(KeyMaliciousPorts).Concat(JsonRules("BlockedPorts")).Concat(["4444", "6667"]))
                if (int.TryParse(value, out var port) && port is > 0 and <= 65535) ports.Add(port);
        List<(string Source, IPAddress Address)> dnsMatches = [];
        if (settings.WebProtectionEnabled)
        {
            // Each cached A or AAAA answer whose name matches the domain feed marks its address
            // for ten minutes and is remembered for reporting.
            var urls = LoadFeed("threat-feed-urls.txt", BaselineDomains, true);
            foreach (var dns in DnsCacheOrEmpty())
                if (!trusted.Contains(Normal(dns.Address)) && MatchesFeed(dns.Entry, urls, settings.TrustedSites))
                { PortMatchedIps[Normal(dns.Address)] = DateTime.UtcNow.AddMinutes(10); dnsMatches.Add(dns); }
        }
        // Preserve an endpoint after its original DNS-cache entry expires.
        var connections = ActiveConnectionsOrEmpty();
        // With no blocked ports and web protection off, nothing can feed the remembered set, so it
        // is emptied.
        if (ports.Count == 0 && !settings.WebProtectionEnabled) PortMatchedIps.Clear();
        // A connection to any blocked port marks its remote address for ten minutes, and that
        // address is then blocked on every port.
        foreach (var connection in connections)
            if (ports.Contains(connection.RemoteEndPoint.Port) && !trusted.Contains(Normal(connection.RemoteEndPoint.Address))) PortMatchedIps[Normal(connection.RemoteEndPoint.Address)] = DateTime.UtcNow.AddMinutes(10);
        // Iterates over a copy so entries can be removed; live entries join the blocked set, while
        // expired or newly trusted ones are dropped.
        foreach (var expired in PortMatchedIps.ToArray())
        {
            if (expired.Value <= DateTime.UtcNow || trusted.Contains(expired.Key)) PortMatchedIps.Remove(expired.Key);
            else addresses.Add(expired.Key);
        }
        // Firewall state follows the effective feeds.
        var synchronized = SynchronizeFirewall(addresses, ports, trusted);
        // Ordinal set of match detail strings; it replaces _previousMatches at the end, so
        // deduplication spans exactly one poll.
        HashSet<string> current = new(StringComparer.Ordinal);
        foreach (var connection in connections)
        {
            var remote = connection.RemoteEndPoint;
            if (trusted.Contains(Normal(remote.Address))) continue;
            if (addresses.Contains(Normal(remote.Address)) || ports.Contains(remote.Port))
            {
                // Local and remote endpoints plus TCP state form the detail key, so a state change
                // on the same connection counts as a new match.
                var detail = $"{connection.LocalEndPoint} -> {remote} ({connection.State})";
                current.Add(detail);
                if (!_previousMatches.Contains(detail))
                    ReportMatch(settings, "Network threat rule matched", detail, synchronized);
            }
        }
        // DNS matches are keyed by cache entry name and address, separate from connection details.
        foreach (var dns in dnsMatches)
        {
            var detail = $"{dns.Source} -> {dns.Address}";
            current.Add(detail);
            if (!_previousMatches.Contains(detail))
                ReportMatch(settings, "DNS phishing indicator matched", detail, synchronized);
        }
        _previousMatches = current;
    }

    /// <summary>
    /// Writes the match to the event file and the activity log, then raises NetworkAlert only if
    /// network alerts are on and the notification policy allows non-critical protection messages.
    /// </summary>
    private static void ReportMatch(NetworkProtectionStatusProvider settings, string title, string detail, bool blocked)
    {
        var verdict = blocked ? "Blocked" : "Enforcement failed";
        RecordEvent("shield", title, detail, verdict);
        ActivityLogProvider.Log(blocked ? "Blocked" : "Info", "Web & Firewall", title + " - " + verdict, detail);
        if (settings.NetworkAlertsEnabled && NotificationPolicy.AllowNonCritical(NotifyCategory.Protection))
            NetworkAlert?.Invoke(title + " - " + verdict);
    }

    /// <summary>
    /// Turns the listed failure types into a warning event and an empty result, so one failed probe
    /// does not abort the poll; other exception types still propagate to PollNetwork.
    /// </summary>
    private static IEnumerable<(string Entry, IPAddress Address)> DnsCacheOrEmpty()
    {
        try { return DnsCache(); }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            RecordEvent("warning", "DNS cache check skipped", ProbeFailureDetail(error), "Error");
            return Array.Empty<(string, IPAddress)>();
        }
    }

    /// <summary>
    /// Same pattern for the TCP table: a failure records a warning and yields no connections rather
    /// than an implied all-clear.
    /// </summary>
    private static TcpConnectionInformation[] ActiveConnectionsOrEmpty()
    {
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(); }
        // The network stack may be temporarily unavailable. Never let
        // an unavailable probe provide a pass indication.
        catch (Exception error) when (error is NetworkInformationException or IOException or InvalidOperationException)
        {
            RecordEvent("warning", "Connection check skipped", ProbeFailureDetail(error), "Error");
            return Array.Empty<TcpConnectionInformation>();
        }
    }

    // Preserve the exception class for diagnostics with a short, single-line
    // message instead of multi-kilobyte native process output.
    internal static string ProbeFailureDetail(Exception error)
    {
        // Line breaks become spaces and the message is cut to 300 characters; for example, a
        // timeout gives "IOException: DNS cache query timed out".
        var detail = (error.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return error.GetType().Name + (detail.Length == 0 ? "" : ": " + detail[..Math.Min(detail.Length, 300)]);
    }

    // Resolver entries identify the hostname; the cached data is the answer IP.
    private static IEnumerable<(string Entry, IPAddress Address)> DnsCache()
    {
        // Runs Windows PowerShell from the system directory with no profile, keeping only record
        // types 1 and 28 (A and AAAA), and emits compact JSON with Entry and Data.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = "-NoProfile -NonInteractive -Command \"Get-DnsClientCache -ErrorAction Stop | Where-Object { $_.Type -eq 1 -or $_.Type -eq 28 } | Select-Object Entry,Data | ConvertTo-Json -Compress\"",
            },
        };
        process.Start();
        // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
        // stall the child while this thread waits for it to exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // A timed-out query kills the whole process tree and throws, which DnsCacheOrEmpty
        // converts into a warning.
        if (!process.WaitForExit(DnsQueryTimeoutMilliseconds))
        {
            process.Kill(entireProcessTree: true);
            throw new IOException("DNS cache query timed out");
        }
        if (process.ExitCode != 0)
            throw new IOException("DNS cache query failed: exit " + process.ExitCode + " " + stderrTask.GetAwaiter().GetResult());
        var json = stdoutTask.GetAwaiter().GetResult();
        // An empty cache produces no output at all, which is treated as no rows.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<(string, IPAddress)>();
        List<(string, IPAddress)> rows = [];
        using var document = JsonDocument.Parse(json);
        // ConvertTo-Json emits a bare object when there is a single row and an array otherwise, so
        // both shapes are accepted. Rows whose Data is not an IP address are skipped.
        foreach (var item in document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.EnumerateArray().ToArray() : new[] { document.RootElement })
            if (item.TryGetProperty("Entry", out var entry) && item.TryGetProperty("Data", out var data) && IPAddress.TryParse(data.GetString(), out var address)) rows.Add((entry.GetString() ?? "", address));
        return rows;
    }

    internal static IEnumerable<string> ExceptTrusted(IEnumerable<IPAddress> trusted)
    {
        // Cover the two complete address families independently. Repeatedly
        // subtracting single addresses from 0.0.0.0/0 or ::/0 would not finish.
        foreach (var bits in new[] { 32, 128 })
        {
            // Addresses are grouped by byte length (4 or 16) and converted to unsigned big-endian
            // integers for range tests.
            var excluded = trusted.Where(a => a.GetAddressBytes().Length * 8 == bits).Select(a => BigIntegerCompat.FromUnsignedBigEndian(a.GetAddressBytes())).ToHashSet();
            // Each item is a block start and prefix length; the whole space (prefix 0) is never
            // emitted itself, only its halves.
            Stack<(System.Numerics.BigInteger Start, int Prefix)> stack = [];
            stack.Push((System.Numerics.BigInteger.Zero, 0));
            while (stack.Count > 0)
            {
                var (start, prefix) = stack.Pop();
                // Additive operators bind tighter than shift, so this is 1 << (bits - prefix), the
                // block size; for example, prefix 1 in IPv4 gives 2^31.
                var size = System.Numerics.BigInteger.One << bits - prefix;
                // A block with no trusted address inside is emitted whole; a block that contains
                // one is split further, and a /32 or /128 block equal to a trusted address is
                // dropped.
                if (prefix > 0 && !excluded.Any(n => n >= start && n < start + size))
                {
                    // ToByteArray drops leading zero bytes, so the value is right-aligned into a
                    // full 4- or 16-byte buffer before building the address.
                    var raw = start.ToByteArray(isUnsigned: true, isBigEndian: true);
                    var bytes = new byte[bits / 8];
                    raw.CopyTo(bytes, bytes.Length - raw.Length);
                    yield return new IPAddress(bytes) + "/" + prefix;
                }
                else if (prefix < bits)
                {
                    // The upper half is pushed last, so it is popped and emitted first.
                    stack.Push((start, prefix + 1));
                    stack.Push((start + size / 2, prefix + 1));
                }
            }
        }
    }

    /// <summary>
    /// Replaces the product's firewall rules with ones built from the given sets and returns
    /// whether blocking is in effect. It returns false without writing when the process is not
    /// elevated, or when any COM or rule step fails.
    /// </summary>
    private static bool SynchronizeFirewall(HashSet<IPAddress> addresses, HashSet<int> ports, HashSet<IPAddress> trusted)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A non-elevated process only refreshes the read-only status.
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            // Support diagnostics may run this component without elevation. Do
            // not claim device enforcement unless the rule write succeeded.
            RefreshReadOnlyStatus();
            return false;
        }
        dynamic? policy = null;
        dynamic? rules = null;
        try
        {
            policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
            rules = policy.Rules;
            // Sorted, comma-joined strings give the same rule text for the same sets from poll to
            // poll.
            var blockedAddresses = string.Join(",", addresses.OrderBy(a => a.ToString()).Select(a => a.ToString()));
            var portList = string.Join(",", ports.Order());
            // The exception ranges can be long: one trusted IPv4 address alone contributes 32
            // ranges, in addition to the IPv6 ranges.
            var exceptTrusted = string.Join(",", ExceptTrusted(trusted));
            // The success flag is set only after ApplyAll returns, so any exception inside it
            // leaves LastPolicyApplySucceeded false.
            FirewallRuleSync.ApplyAll(new ComFirewallRuleStore(rules), FirewallRuleSync.DesiredRules(blockedAddresses, portList, exceptTrusted));
            LastPolicyApplySucceeded = true;
            // CurrentProfileTypes is a bit mask of the active profiles; only those bits are
            // checked, whereas RefreshReadOnlyStatus requires all three profiles.
            int profiles = (int)policy.CurrentProfileTypes;
            bool profilesOn = new[] { 1, 2, 4 }.Where(p => (profiles & p) != 0).All(p => (bool)policy.FirewallEnabled[p]);
            bool active = (blockedAddresses.Length > 0 || ports.Count > 0) && profilesOn;
            // Refreshes the verified rule count and overall status first; the status text is then
            // overwritten with the synchronisation result.
            RefreshReadOnlyStatus();
            EnforcementStatus = profilesOn ? "Windows Firewall rules synchronized" : "Windows Firewall profile is off";
            _lastPolicyError = "";
            return active;
        }
        catch (Exception error)
        {
            PolicyEnforcementActive = false;
            EnforcementStatus = "Network protection settings could not be updated";
            // Access-denied failures, as an UnauthorizedAccessException or the listed COM HResult,
            // still refresh the read-only status so the displayed state reflects the firewall as
            // it is.
            if (error is UnauthorizedAccessException or COMException { HResult: -2147024891 })
            {
                try { dynamic firewall = policy!; var p = (int)firewall.CurrentProfileTypes; bool profilesOn = p != 0 && new[] { 1, 2, 4 }.Where(x => (p & x) != 0).All(x => (bool)firewall.FirewallEnabled[x]); RefreshReadOnlyStatus(); }
                catch { PolicyEnforcementActive = false; }
            }
            var message = error.GetType().Name;
            // Only a change in exception type is recorded, so a failure repeating every 30 seconds
            // writes one event and one log line.
            if (_lastPolicyError != message)
            {
                RecordEvent("warning", EnforcementStatus, message, "Error");
                ActivityLogProvider.Log("Info", "Web & Firewall", EnforcementStatus, message);
                _lastPolicyError = message;
            }
            return false;
        }
        finally { Release(rules); Release(policy); }
    }
    private static void Release(object? value)
    {
        // Releases every runtime wrapper reference to the COM object at once; null and non-COM
        // values are ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
    /// <summary>
    /// Serialises appends to the event file among threads in this process.
    /// </summary>
    private static readonly object EventGate = new();

    /// <summary>
    /// Reads the whole event file; unparseable lines are skipped one by one, and a missing or
    /// unreadable file gives an empty list.
    /// </summary>
    private static IReadOnlyList<NetworkEvent> ReadEvents()
    {
        List<NetworkEvent> events = [];
        try { foreach (var line in File.ReadLines(EventsFilePath)) { try { if (JsonSerializer.Deserialize<NetworkEvent>(line) is { } record) events.Add(record); } catch { } } } catch { }
        return events;
    }

    /// <summary>
    /// Each switch is stored under its key constant and defaults to true when never set.
    /// </summary>
    public bool WebProtectionEnabled { get => GuiLocalSettings.GetBool(KeyWebProtection, true); set => GuiLocalSettings.SetBool(KeyWebProtection, value); }

    public bool HttpsScanningEnabled { get => GuiLocalSettings.GetBool(KeyHttpsScanning, true); set => GuiLocalSettings.SetBool(KeyHttpsScanning, value); }

    public bool DownloadIntelEnabled { get => GuiLocalSettings.GetBool(KeyDownloadIntel, true); set => GuiLocalSettings.SetBool(KeyDownloadIntel, value); }

    public bool NetworkAlertsEnabled { get => GuiLocalSettings.GetBool(KeyNetworkAlerts, true); set => GuiLocalSettings.SetBool(KeyNetworkAlerts, value); }

    public bool FirewallEnabled { get => GuiLocalSettings.GetBool(KeyFirewall, true); set => GuiLocalSettings.SetBool(KeyFirewall, value); }

    public bool IpsEnabled { get => GuiLocalSettings.GetBool(KeyIps, true); set => GuiLocalSettings.SetBool(KeyIps, value); }

    public bool EmailScannerEnabled { get => GuiLocalSettings.GetBool(KeyEmailScanner, true); set => GuiLocalSettings.SetBool(KeyEmailScanner, value); }

    public bool AiGuardEnabled { get => GuiLocalSettings.GetBool(KeyAiGuard, true); set => GuiLocalSettings.SetBool(KeyAiGuard, value); }

    public bool IntrusionSignaturesEnabled { get => GuiLocalSettings.GetBool(KeyIpsSignatures, true); set => GuiLocalSettings.SetBool(KeyIpsSignatures, value); }

    public bool RemoteAccessProtectionEnabled { get => GuiLocalSettings.GetBool(KeyIpsRap, true); set => GuiLocalSettings.SetBool(KeyIpsRap, value); }

    public bool MaliciousIpBlockingEnabled { get => GuiLocalSettings.GetBool(KeyIpsBlockIp, true); set => GuiLocalSettings.SetBool(KeyIpsBlockIp, value); }

    public bool IpsAlertsEnabled { get => GuiLocalSettings.GetBool(KeyIpsAlerts, true); set => GuiLocalSettings.SetBool(KeyIpsAlerts, value); }

    // Reflects the last checked firewall policy state.
    public bool EnforcementActive => PolicyEnforcementActive;

    public static string? FirewallProfileStatus { get; private set; } = "Not checked";

    // ------------------------------------------------------------------
    // Background monitor: periodically re-reads the threat feeds, checks the
    // Windows Firewall profile, and evaluates live connections/DNS against them.
    // Matches are recorded as Activity events and, when app alerts are on,
    // raised as notifications. Windows Firewall carries the actual blocking.
    // ------------------------------------------------------------------

    // Polls every 30 s. _polling stops overlapping runs; callers do not wait.
    public static void EnsureMonitorStarted()
    {
        // The timer's first tick is immediate (due time zero), and repeated calls reuse the
        // existing timer.
        lock (MonitorGate)
        {
            _monitor ??= new System.Threading.Timer(_ => PollNetwork(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }
    }

    // The refresh blocks on connection and DNS-cache queries. Run it off the
    // caller thread while preserving one poll at a time.
    public static void RefreshDefinitions() => Task.Run(PollNetwork);

    /// <summary>
    /// Every exception inside the poll is caught here; enforcement is then marked inactive and a
    /// warning event is written. The guard flag is cleared in finally so later polls can run.
    /// </summary>
    private static void PollNetwork()
    {
        // Returns without doing anything if another poll holds the flag.
        if (Interlocked.Exchange(ref _polling, 1) != 0) return;
        try
        {
            var settings = new NetworkProtectionStatusProvider();
            // An installed service applies the managed switches. The GUI supplies
            // its consumer preference only when no service policy is set.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYLETIX_SERVICE_NETWORK_POLICY")))
            {
                // The command is "SNFW" followed by four digits for web, firewall, IPS and email
                // scanner, each 1 or 0; with web and firewall on and the others off it is
                // "SNFW1100". It is sent only when the service-policy environment variable is
                // empty.
                Adapter.PavUpdateStatusClient.TrySendCommand(
                    "SNFW" + (settings.WebProtectionEnabled ? "1" : "0")
                    + (settings.FirewallEnabled ? "1" : "0") + (settings.IpsEnabled ? "1" : "0")
                    + (settings.EmailScannerEnabled ? "1" : "0"), "BrinoZoPipe", 600);
            }
            // Rule writes and match reporting happen before the profile status is re-read.
            EvaluateAndRecordEvents(settings);
            // Profile status is read independently of rule synchronisation and only writes an
            // event when its text changes.
            CheckFirewallProfiles();
        }
        catch (Exception error)
        {
            PolicyEnforcementActive = false;
            EnforcementStatus = "Network enforcement check failed: " + error.GetType().Name;
            RecordEvent("warning", "Network monitor check failed", ProbeFailureDetail(error), "Error");
        }
        finally { Volatile.Write(ref _polling, 0); }
    }

    // Queried read-only via late-bound COM rather than by spawning netsh.exe.
    // FirewallEnabled[profile]: 1 = Domain, 2 = Private, 4 = Public.
    private static void CheckFirewallProfiles()
    {
        dynamic? fw = null;
        try
        {
            // Creates the firewall policy object through its ProgID; any failure, including
            // profile reads, sets the "Unknown" text below.
            fw = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
            FirewallProfileStatus = string.Join(", ", new[] { (1, "Domain"), (2, "Private"), (4, "Public") }
                .Select(p => p.Item2 + ": " + ((bool)fw.FirewallEnabled[p.Item1] ? "ON" : "OFF")));
        }
        catch
        {
            FirewallProfileStatus = "Unknown (profile query failed)";
        }
        finally
        {
            if (fw is not null && Marshal.IsComObject(fw)) Marshal.FinalReleaseComObject(fw);
        }

        // Starts as null, so the first poll always records one event; after that, only changes are
        // recorded.
        if (_lastFirewallStatus == FirewallProfileStatus) return; // no change to record
        _lastFirewallStatus = FirewallProfileStatus;
        RecordEvent("fire", "Windows Firewall profile status", FirewallProfileStatus, "Monitored");
    }

    /// <summary>
    /// Last profile text written to the event file, compared against FirewallProfileStatus on each
    /// poll.
    /// </summary>
    private static string? _lastFirewallStatus;

    // Blocked events recorded during the current local month.
    public int BlockedThisMonth => ReadEvents().Count(e =>
        e.Verdict == "Blocked" && e.WhenUtc.ToLocalTime().Year == DateTime.Now.Year && e.WhenUtc.ToLocalTime().Month == DateTime.Now.Month);

    // Real checks that asked or challenged rather than denied outright.
    public int ChallengedToday => Events.Count(e => e.Verdict == "Asked" || e.Verdict == "Monitored");

    // Live TCP connection count. Returns 0 rather than throwing if the stack is
    // briefly unavailable.
    public static int ActiveTcpConnectionCount()
    {
        // Any failure yields 0.
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Length; }
        catch { return 0; }
    }

    /// <summary>
    /// One JSON object per line; RecordEvent appends and the readers parse line by line.
    /// </summary>
    private static string EventsFilePath => Path.Combine(AppPaths.DataDir, "network-events.jsonl");

    /// <summary>
    /// Newest first: the file's last 25 lines are read in reverse, blank lines are skipped, and a
    /// parse failure ends the read, returning the records gathered so far.
    /// </summary>
    public IReadOnlyList<NetworkEvent> Events
    {
        get
        {
            var list = new List<NetworkEvent>();
            try
            {
                if (File.Exists(EventsFilePath))
                {
                    foreach (var line in File.ReadLines(EventsFilePath).Reverse().Take(25))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        if (JsonSerializer.Deserialize<NetworkEvent>(line) is { } record) list.Add(record);
                    }
                }
            }
            catch { }
            return list;
        }
    }

    /// <summary>
    /// Each event gets the current UTC time; all I/O and serialisation errors are swallowed so a
    /// logging failure never breaks a poll.
    /// </summary>
    public static void RecordEvent(string kind, string title, string detail, string verdict)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            var record = new NetworkEvent(kind, title, detail, verdict, DateTime.UtcNow);
            var json = JsonSerializer.Serialize(record);
            lock (EventGate) File.AppendAllText(EventsFilePath, json + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Entries may be bare hosts or URLs; every consumer normalises them through Domain.
    /// </summary>
    public IReadOnlyList<string> TrustedSites => GuiLocalSettings.GetList(KeyTrustedSites);

    /// <summary>
    /// Stores the trimmed value and skips a duplicate differing only in case; empty or whitespace
    /// input is ignored.
    /// </summary>
    public void AddTrustedSite(string site)
    {
        if (string.IsNullOrWhiteSpace(site)) return;
        var list = TrustedSites.ToList();
        var trimmed = site.Trim();
        if (!list.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(trimmed);
            GuiLocalSettings.SetList(KeyTrustedSites, list);
        }
    }

    /// <summary>
    /// Removes every entry equal to the argument ignoring case; the argument is not trimmed, so it
    /// must match a stored entry as written.
    /// </summary>
    public void RemoveTrustedSite(string site)
    {
        var list = TrustedSites.Where(s => !string.Equals(s, site, StringComparison.OrdinalIgnoreCase)).ToList();
        GuiLocalSettings.SetList(KeyTrustedSites, list);
    }

    /// <summary>
    /// Entries may be IP literals or host names; only parseable addresses are used directly by
    /// TrustedAddresses and IsUrlOrDomainBlocked.
    /// </summary>
    public IReadOnlyList<string> TrustedIps => GuiLocalSettings.GetList(KeyTrustedIps);

    /// <summary>
    /// Same trimming and case-insensitive duplicate rule as AddTrustedSite.
    /// </summary>
    public void AddTrustedIp(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return;
        var list = TrustedIps.ToList();
        var trimmed = ip.Trim();
        if (!list.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(trimmed);
            GuiLocalSettings.SetList(KeyTrustedIps, list);
        }
    }

    /// <summary>
    /// Same matching rule as RemoveTrustedSite: case-insensitive and untrimmed.
    /// </summary>
    public void RemoveTrustedIp(string ip)
    {
        var list = TrustedIps.Where(s => !string.Equals(s, ip, StringComparison.OrdinalIgnoreCase)).ToList();
        GuiLocalSettings.SetList(KeyTrustedIps, list);
    }
}
