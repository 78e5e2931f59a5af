/*
 * Converts bytes to Crockford Base32 text and back, packing five bits per character from the most
 * significant bit down, with an optional hyphen after every groupSize characters. Decode skips
 * hyphens and whitespace, accepts lowercase and the look-alikes O, I, L and U, and throws
 * FormatException for anything else; Group only reformats text.
 */
using System.Text;

namespace CyleTix.OfflineLicensing;

/// <summary>Crockford Base32 encoding and decoding with optional grouping.</summary>
public static class CrockfordBase32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> data, int groupSize = 0)
    {
        if (data.Length == 0) return "";

        var bitsTotal = data.Length * 8;
        // Rounds up to whole characters: 3 bytes are 24 bits and need 5 characters.
        var charCount = (bitsTotal + 4) / 5;
        var sb = new StringBuilder(charCount + (groupSize > 0 ? charCount / groupSize : 0));
        var value = 0;
        var bits = 0;
        var produced = 0;

        foreach (var b in data)
        {
            // Older bits overflow out of the int harmlessly, because only the few bits just above
            // the current count are ever read.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                var idx = (value >> bits) & 31;
                sb.Append(Alphabet[idx]);
                produced++;
                if (groupSize > 0 && produced % groupSize == 0)
                    sb.Append('-');
            }
        }

        // Leftover bits are padded with zeros on the right; for the single byte 0xFF, 11111 gives
        // Z and 111 padded to 11100 (28) gives W, so "ZW".
        if (bits > 0)
        {
            var idx = (value << (5 - bits)) & 31;
            sb.Append(Alphabet[idx]);
            produced++;
            if (groupSize > 0 && produced % groupSize == 0)
                sb.Append('-');
        }

        // When the character count is a multiple of groupSize the loops leave a trailing hyphen,
        // removed here.
        if (sb.Length > 0 && sb[^1] == '-')
            sb.Length--;
        return sb.ToString();
    }

    public static byte[] Decode(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("Empty code.");

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.ToUpperInvariant())
        {
            if (ch is '-' or ' ' or '\t' or '\r' or '\n') continue;
            var mapped = ch switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                'U' => 'V',
                _ => ch
            };
            if (Alphabet.IndexOf(mapped) < 0)
                throw new FormatException($"Invalid character in code: {ch}");
            sb.Append(mapped);
        }

        if (sb.Length == 0)
            throw new FormatException("Empty code after normalize.");

        // Trailing bits fewer than eight are discarded, which drops Encode's padding: "ZW" is 10
        // bits, giving one byte 0xFF and two ignored bits.
        var buffer = 0;
        var bits = 0;
        var bytes = new List<byte>(sb.Length * 5 / 8 + 1);
        foreach (var ch in sb.ToString())
        {
            var v = Alphabet.IndexOf(ch);
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }

        return bytes.ToArray();
    }

    public static string Group(string ungroupe, int size = 5)
    {
        // Only hyphens and whitespace are removed and letters uppercased; characters are not
        // mapped or validated as in Decode, and size <= 0 returns the cleaned text ungrouped.
        var clean = new string(ungroupe.Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        if (size <= 0) return clean;
        var sb = new StringBuilder(clean.Length + clean.Length / size);
        for (var i = 0; i < clean.Length; i++)
        {
            if (i > 0 && i % size == 0) sb.Append('-');
            sb.Append(clean[i]);
        }
        return sb.ToString();
    }
}
