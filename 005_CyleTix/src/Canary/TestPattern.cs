/*
 * Rebuilds a fixed byte pattern at run time from three XOR-masked tables. It returns the pattern
 * whole as bytes or ASCII text, or each section alone as ASCII text. Every accessor decodes again,
 * so each call yields a new array or string.
 */
namespace CyleTix.Canary;

internal static class TestPattern
{
    // Fixed-key XOR reconstruction avoids on-disk file-type signals.
    const byte Key = 0x5a;
    /// <summary>
    /// Sums the section lengths to allocate one array, then unmasks each byte with Key in argument
    /// order, so sections are concatenated as given; no sections yields an empty array.
    /// </summary>
    static byte[] Decode(params byte[][] sections)
    {
        var total = sections.Sum(static section => section.Length);
        var bytes = new byte[total];
        var offset = 0;
        foreach (var section in sections)
        {
            foreach (var value in section)
            {
                bytes[offset++] = (byte)(value ^ Key);
            }
        }
        return bytes;
    }
    static readonly byte[] Head = [2, 0x6f, 0x15, 0x7b, 10, 0x7f, 0x1a, 0x1b, 10, 1, 0x6e, 6, 10, 0, 2, 0x6f, 0x6e, 0x72, 10, 4, 115, 0x6d, 0x19, 0x19, 115, 0x6d, 0x27, 0x7e];
    static readonly byte[] Marker = [0x1f, 0x13, 0x19, 0x1b, 8, 0x77, 9, 14, 0x1b, 20, 0x1e, 0x1b, 8, 0x1e, 0x77, 0x1b, 20, 14, 0x13, 12, 0x13, 8, 0x0f, 9, 0x77, 14, 0x1f, 9, 14, 0x77, 0x1c, 0x13, 0x16, 0x1f];
    static readonly byte[] Tail = [0x7b, 0x7e, 0x12, 0x71, 0x12, 0x70];
    /// <summary>
    /// The order Head, Marker, Tail fixes the byte layout, so Text equals HeadText + MarkerText +
    /// TailText.
    /// </summary>
    public static byte[] Bytes() => Decode(Head, Marker, Tail);
    public static string Text() => System.Text.Encoding.ASCII.GetString(Bytes());
    public static string HeadText() => System.Text.Encoding.ASCII.GetString(Decode(Head));
    public static string MarkerText() => System.Text.Encoding.ASCII.GetString(Decode(Marker));
    public static string TailText() => System.Text.Encoding.ASCII.GetString(Decode(Tail));
}
