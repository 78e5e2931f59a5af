/*
 * Screens Windows security-log events and network conditions for access policy. ParseFailure turns
 * one event record into a RemoteLoginFailure, or returns null for anything other than a remote
 * failed logon. RemoteBlocks counts such failures per source address and turns them into block
 * entries. DuringOfficeHours and InLabSubnet are independent checks, and none of the methods share
 * state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace CyleTix.EnterpriseAgent;

public static class EndpointSecurityPolicy
{
    public static RemoteLoginFailure? ParseFailure(string xml)
    {
        if (xml.Length > 65_536) throw new InvalidDataException("Event limit");
        XDocument d = XDocument.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        var s = d.Root?.Element(ns + "System");
        // Only event 4625 from the security auditing provider gets past this check; every other
        // event returns null.
        if ((int?)s?.Element(ns + "EventID") is not 4625 || (string?)s?.Element(ns + "Provider")?.Attribute("Name") is not "Microsoft-Windows-Security-Auditing") return null;
        // Data elements are keyed by their Name attribute, so a repeated name makes ToDictionary
        // throw.
        var values = d.Root!.Element(ns + "EventData")!.Elements(ns + "Data").ToDictionary(x => (string)x.Attribute("Name")!, x => x.Value);
        // Only logon types 3 and 10 are kept, and an unparsable logon type or address returns
        // null.
        if (!int.TryParse(values.GetValueOrDefault("LogonType"), out int lt) || lt is not 3 and not 10 || !IPAddress.TryParse(values.GetValueOrDefault("IpAddress"), out IPAddress? address)) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.IsIPv6Multicast || address.Equals(IPAddress.Broadcast)) return null;
        return new((long)s.Element(ns + "EventRecordID")!, DateTimeOffset.Parse((string)s.Element(ns + "TimeCreated")!.Attribute("SystemTime")!, CultureInfo.InvariantCulture), address.ToString(), lt);
    }
    public static RemoteBlock[] RemoteBlocks(IEnumerable<RemoteLoginFailure> failures, DateTimeOffset now, int threshold, int windowSeconds, int blockSeconds, IReadOnlyCollection<string> trusted)
    {
        if (threshold < 3 || threshold > 100 || windowSeconds < 30 || windowSeconds > 3600 || blockSeconds < 60 || blockSeconds > 86_400 || trusted.Count > 128) throw new InvalidDataException("Remote access policy bounds");
        // Each trusted entry must parse or Parse throws, and it is normalized to the same text
        // form that the grouping step uses.
        HashSet<string> exceptions = trusted.Select(IPAddress.Parse).Select(x => x.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only failures inside the window (now - windowSeconds, now] count, so future-dated
        // records are ignored.
        return failures.Where(f => f.Utc > now.AddSeconds(-windowSeconds) && f.Utc <= now && f.LogonType is 3 or 10)
            .Where(f => IPAddress.TryParse(f.Address, out IPAddress? a) && !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any) && !exceptions.Contains(a.ToString()))
            .DistinctBy(f => f.RecordId).GroupBy(f => IPAddress.Parse(f.Address).ToString()).Where(g => g.Count() >= threshold)
            .Select(g => new RemoteBlock(g.Key, g.Count(), g.Max(f => f.Utc).AddSeconds(blockSeconds))).Where(b => b.Until > now)
            .OrderBy(b => b.Address, StringComparer.Ordinal).ToArray();
    }
    public static bool DuringOfficeHours(OfficeSchedule schedule, DateTimeOffset utc)
    {
        if (schedule.Days.Length is < 1 or > 7 || schedule.Days.Any(x => x is < 0 or > 6) || schedule.StartMinute is < 0 or > 1439 || schedule.EndMinute is < 0 or > 1439 || schedule.StartMinute == schedule.EndMinute) throw new InvalidDataException("Office schedule");
        DateTimeOffset local = TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZone));
        int minute = local.Hour * 60 + local.Minute; int day = (int)local.DayOfWeek;
        // When start exceeds end, the window wraps past midnight. For 22:00 to 06:00, Monday 02:00
        // matches only if Sunday is listed, because (1 + 6) % 7 is 0.
        return schedule.StartMinute < schedule.EndMinute ? schedule.Days.Contains(day) && minute >= schedule.StartMinute && minute < schedule.EndMinute : (minute >= schedule.StartMinute && schedule.Days.Contains(day)) || (minute < schedule.EndMinute && schedule.Days.Contains((day + 6) % 7));
    }
    public static bool InLabSubnet(string address, string localAddress, int prefix)
    {
        if (prefix is < 24 or > 30 || !IPAddress.TryParse(address, out IPAddress? peer) || !IPAddress.TryParse(localAddress, out IPAddress? local) || peer.AddressFamily != AddressFamily.InterNetwork || local.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] peerBytes = peer.GetAddressBytes(), agentBytes = local.GetAddressBytes();
        // The agent's own address must lie in 10/8, 172.16/12 or 192.168/16, otherwise the result
        // is false.
        if (agentBytes[0] != 10 && !(agentBytes[0] == 172 && agentBytes[1] is >= 16 and <= 31) && !(agentBytes[0] == 192 && agentBytes[1] == 168)) return false;
        // Subtraction binds before the shift, so prefix 24 gives the mask 0xFFFFFF00.
        uint p = BinaryPrimitives.ReadUInt32BigEndian(peerBytes), l = BinaryPrimitives.ReadUInt32BigEndian(agentBytes), m = 0xFFFFFFFFu << 32 - prefix;
        // The network bits must match, and the host bits may not be all zeros or all ones, so on a
        // /24 the .0 and .255 addresses return false.
        return (p & m) == (l & m) && (p & ~m) != 0 && (p & ~m) != ~m;
    }
}
