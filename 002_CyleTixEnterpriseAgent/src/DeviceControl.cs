/*
 * Decides USB storage admission by exact VID/PID/serial match against an allowlist, and separately
 * recognises USB network adapters. Evaluate checks the size caps and the format of every allowlist
 * entry before matching, so one malformed entry throws even when another entry would match.
 */
using System.Text.RegularExpressions;

namespace CyleTix.EnterpriseAgent;

public sealed record UsbIdentity(string Vid, string Pid, string Serial);
public sealed record DeviceDecision(bool Allowed, string Reason);

/// <summary>Pure serial-identity policy; default composite devices and network adapters are not allowlisted here.</summary>
public static class DevicePolicy
{
    /// <summary>
    /// Example: USB\VID_0781&amp;PID_5581\4C530001 gives 0781, 5581 and 4C530001. Instance IDs with
    /// extra segments, such as MI_ suffixes or '&amp;' in the serial, do not match.
    /// </summary>
    private static readonly Regex Instance = new(@"\AUSB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&REV_[0-9A-F]{4})?\\([A-Z0-9._-]{1,128})\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>Requires exact VID/PID/serial identity for one mass-storage instance.</summary>
    public static DeviceDecision Evaluate(string deviceInstanceId, IReadOnlyCollection<UsbIdentity> allowlist)
    {
        if (deviceInstanceId.Length > 512 || allowlist.Count > 128) throw new ArgumentException("USB policy size");
        foreach (var entry in allowlist) if (!Regex.IsMatch(entry.Vid, @"\A[0-9A-Fa-f]{4}\z") || !Regex.IsMatch(entry.Pid, @"\A[0-9A-Fa-f]{4}\z") || !Regex.IsMatch(entry.Serial, @"\A[A-Za-z0-9._-]{1,128}\z")) throw new ArgumentException("USB policy identity");
        var match = Instance.Match(deviceInstanceId);
        // An ID the pattern cannot parse is denied rather than compared.
        if (!match.Success) return new DeviceDecision(false, "Unrecognized or composite identity; exact physical serial required");
        // All three parts are compared case-insensitively, so allowlist entries may use either hex
        // case.
        bool allowed = allowlist.Any(entry => string.Equals(entry.Vid, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.Pid, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.Serial, match.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
        return new DeviceDecision(allowed, allowed ? "Exact VID/PID/serial match" : "No exact allowlist entry");
    }

    /// <summary>Identifies USB RNDIS/ECM adapters; callers must disable the instance, not merely disconnect it.</summary>
    public static bool IsUsbNetworkAdapter(string deviceInstanceId, string pnpClass, string service) => pnpClass.Equals("Net", StringComparison.OrdinalIgnoreCase) && (deviceInstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || service.Contains("rndis", StringComparison.OrdinalIgnoreCase));
}
