/*
 * Reads the Windows IPv4 neighbor table through GetIpNetTable and turns it into Neighbor records.
 * Read sizes and fills an unmanaged buffer, then walks its fixed-size rows and names each row's
 * interface from the .NET adapter list. It skips unusable entries and marks rows whose MAC answers
 * for several IPs on one interface with Review.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace CyleTix.ModernUI.Engine;

internal static class LanInspector
{
    /// <summary>
    /// One table row is 24 bytes (four uints plus an eight-byte address array), which sets the
    /// stride between rows after the leading count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Row
    {
        public uint Index; public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Mac;
        public uint Address; public uint Type;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetIpNetTable(nint table, ref int size, bool order);
    public sealed record Neighbor(string Ip, string Mac, string Type, string Interface, bool Review);

    public static Neighbor[] Read()
    {
        int size = 0;
        // The first call passes no buffer only to learn the needed size; a zero size together with
        // code 232 is treated as an empty table.
        int code = GetIpNetTable(nint.Zero, ref size, true);
        if (size == 0 && code == 232) return System.Array.Empty<Neighbor>();
        // Sizes below the four-byte count header or above 16 MiB are refused before allocating.
        if (size < 4 || size > 16 * 1024 * 1024) throw new System.IO.IOException("LAN table unavailable.");
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            code = GetIpNetTable(buffer, ref size, true);
            if (code != 0) throw new System.IO.IOException("LAN table query failed: " + code);
            int count = Marshal.ReadInt32(buffer);
            int recordSize = Marshal.SizeOf<Row>();
            // The reported count must fit in the buffer: for example, 2 rows need 4 + 2 × 24 = 52
            // bytes.
            if (count < 0 || 4L + (long)count * recordSize > size) throw new System.IO.IOException("Invalid LAN table size.");
            var names = new Dictionary<uint, string>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Maps IPv4 interface index to adapter name; adapters whose properties throw are
                // skipped, and unmatched rows fall back to the index as text.
                try { var four = adapter.GetIPProperties().GetIPv4Properties(); if (four != null) names[(uint)four.Index] = adapter.Name; } catch { }
            }
            var values = new List<Neighbor>();
            for (int i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<Row>(buffer + 4 + i * recordSize);
                // Only types 3 (reported as Dynamic) and 4 (Static) with six-byte addresses are
                // kept.
                if (row.Length != 6 || row.Type is not (3 or 4)) continue;
                var ip = new IPAddress(row.Address);
                byte first = ip.GetAddressBytes()[0];
                // Drops first octets of 224 and above and first octet 0.
                if (first >= 224 || first == 0) continue;
                var mac = row.Mac.Take(6);
                if (mac.All(b => b == 255 || b == 0)) continue;
                values.Add(new Neighbor(ip.ToString(), string.Join(":", mac.Select(b => b.ToString("X2"))), row.Type == 3 ? "Dynamic" : "Static", names.GetValueOrDefault(row.Index, row.Index.ToString()), false));
            }
            var shared = values.GroupBy(r => r.Interface + "|" + r.Mac).Where(g => g.Select(r => r.Ip).Distinct().Count() > 1).SelectMany(g => g).ToHashSet();
            return values.Select(r => r with { Review = shared.Contains(r) }).ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
