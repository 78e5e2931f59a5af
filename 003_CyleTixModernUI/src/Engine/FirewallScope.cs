/*
 * Turns comma-separated address and port lists into canonical strings, so that two lists are equal
 * when they admit the same values. Tokens trims and lower-cases each entry. Each entry then
 * becomes a numeric range or a keyword. IPv4 and IPv6 ranges are kept in separate lists. Ranges
 * sorts and merges each list into "start-end" text, and keywords are sorted, so entry order and
 * duplicates do not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CyleTix.ModernUI.Engine;

// Compares the address and port sets a rule admits rather than their spelling.
// Unparseable tokens compare as keywords by their trimmed, lower-cased text.
internal static class FirewallScope
{
    /// <summary>
    /// Largest 32-bit and 128-bit values, which close the whole-space ranges added for "*", "any"
    /// or an empty list.
    /// </summary>
    private static readonly System.Numerics.BigInteger MaxV4 = (System.Numerics.BigInteger.One << 32) - 1;
    private static readonly System.Numerics.BigInteger MaxV6 = (System.Numerics.BigInteger.One << 128) - 1;
    internal static bool AddressesEqual(string? left, string? right) => CanonicalAddresses(left) == CanonicalAddresses(right);
    internal static bool PortsEqual(string? left, string? right) => CanonicalPorts(left) == CanonicalPorts(right);

    internal static string CanonicalAddresses(string? value)
    {
        var v4 = new List<(System.Numerics.BigInteger Start, System.Numerics.BigInteger End)>();
        var v6 = new List<(System.Numerics.BigInteger Start, System.Numerics.BigInteger End)>();
        var keywords = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string token in Tokens(value))
        {
            if (token is "*" or "any") { v4.Add((0, MaxV4)); v6.Add((0, MaxV6)); continue; }
            if (TryParseRange(token, out bool isV6, out var s, out var e)) { (isV6 ? v6 : v4).Add((s, e)); continue; }
            keywords.Add(token);
        }

        // A null, empty or comma-only list admits every address and so matches "*".
        if (v4.Count == 0 && v6.Count == 0 && keywords.Count == 0) { v4.Add((0, MaxV4)); v6.Add((0, MaxV6)); }
        return "v4:" + Ranges(v4) + ";v6:" + Ranges(v6) + ";kw:" + string.Join(",", keywords);
    }

    internal static string CanonicalPorts(string? value)
    {
        var ranges = new List<(System.Numerics.BigInteger Start, System.Numerics.BigInteger End)>();
        var keywords = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string token in Tokens(value))
        {
            // A "*" anywhere makes the port list "*", even with other entries present; "any" stays
            // a keyword here.
            if (token == "*") return "*";
            // "80" gives one part, so both ends read 80 and the range is 80-80. "1-3-5", "-80",
            // "+80" and reversed "90-80" all fail and become keywords, since NumberStyles.None
            // allows no signs.
            string[] ends = token.Split('-');
            if (ends.Length <= 2 &&
                int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out int start) &&
                int.TryParse(ends[^1], NumberStyles.None, CultureInfo.InvariantCulture, out int end) &&
                start <= end) ranges.Add((start, end));
            else keywords.Add(token);
        }
        if (ranges.Count == 0 && keywords.Count == 0) return "*";
        return Ranges(ranges) + ";kw:" + string.Join(",", keywords);
    }

    private static IEnumerable<string> Tokens(string? value)
    {
        return (value ?? "").Split(',').Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0);
    }

    /// <summary>
    /// Sorts by start and joins ranges that overlap or touch (next start at most end + 1). For
    /// example, 1-3, 4-6 and 10-12 give "1-6,10-12". An empty list gives "".
    /// </summary>
    private static string Ranges(List<(System.Numerics.BigInteger Start, System.Numerics.BigInteger End)> ranges)
    {
        var output = new List<string>();
        System.Numerics.BigInteger? start = null, end = null;
        foreach (var range in ranges.OrderBy(r => r.Start))
        {
            if (end != null && range.Start <= end + 1)
            {
                if (range.End > end) end = range.End;
            }
            else
            {
                if (start != null) output.Add(start + "-" + end);
                start = range.Start;
                end = range.End;
            }
        }
        if (start != null) output.Add(start + "-" + end);
        return string.Join(",", output);
    }

    private static bool TryParseRange(string token, out bool isV6, out System.Numerics.BigInteger start, out System.Numerics.BigInteger end)
    {
        isV6 = false;
        start = end = System.Numerics.BigInteger.Zero;
        int dash = token.IndexOf('-');
        // A dash at index 0 is not read as a range. Both ends must parse, share a family and keep
        // start ≤ end.
        if (dash > 0)
        {
            if (!TryAddress(token[..dash], out bool leftV6, out start) ||
                !TryAddress(token[(dash + 1)..], out bool rightV6, out end) ||
                leftV6 != rightV6 || start > end) return false;
            isV6 = leftV6;
            return true;
        }

        string[] parts = token.Split('/');
        if (parts.Length > 2 || !TryAddress(parts[0], out isV6, out var network)) return false;
        int bits = isV6 ? 128 : 32;
        int prefix = bits;
        if (parts.Length == 2)
        {
            if (int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int numeric))
            {
                prefix = !isV6 && parts[0].Contains(':') ? numeric - 96 : numeric;
                if (prefix is < 0 || prefix > bits) return false;
            }
            else if (!TryAddress(parts[1], out bool maskV6, out var mask) || maskV6 != isV6 ||
                     !TryPrefixFromMask(mask, bits, out prefix)) return false;
        }
        var size = System.Numerics.BigInteger.One << (bits - prefix);
        start = network - (network % size);
        end = start + size - 1;
        return true;
    }

    private static bool TryAddress(string text, out bool isV6, out System.Numerics.BigInteger value)
    {
        isV6 = false;
        value = 0;
        if (!IPAddress.TryParse(text, out var ip)) return false;
        // Requiring three dots rejects short IPv4 forms such as "10.1", which then compare as
        // keywords.
        if (ip.AddressFamily == AddressFamily.InterNetwork && text.Count(c => c == '.') != 3) return false;
        // Mapped IPv6 addresses compare equal to their IPv4 form.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        isV6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
        value = BigIntegerCompat.FromUnsignedBigEndian(ip.GetAddressBytes());
        return true;
    }

    private static bool TryPrefixFromMask(System.Numerics.BigInteger mask, int bits, out int prefix)
    {
        prefix = 0;
        for (int bit = bits - 1; bit >= 0 && !((mask >> bit).IsEven); bit--) prefix++;
        var full = (System.Numerics.BigInteger.One << bits) - 1;
        return mask == (full ^ ((System.Numerics.BigInteger.One << (bits - prefix)) - 1));
    }
}
