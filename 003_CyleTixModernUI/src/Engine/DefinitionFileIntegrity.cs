/*
 * Decodes detached signatures from hex text, base64 text or raw binary, and applies quick header
 * checks that flag definition files as unusable. The file check reads at most the first 32 bytes
 * and passes them, with the full length, to the span-based check, and any I/O error counts as
 * invalid. A separate helper asks the OS to write a file's buffered data to disk and ignores
 * failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Cheap sanity checks for definition files and their detached signatures.
/// </summary>
public static class DefinitionFileIntegrity
{
    /// <summary>
    /// Decodes a detached signature stored as base64, raw binary or hex text.
    /// Returns null when the content cannot be interpreted.
    /// </summary>
    public static byte[]? DecodeDetachedSignature(byte[] raw)
    {
        if (raw == null || raw.Length == 0)
        {
            return null;
        }
        // Trimmed ASCII text made only of hex digits is decoded as hex first; other text is then
        // tried as base64, and a decoding exception falls through to the other forms.
        string text = Encoding.ASCII.GetString(raw).Trim();
        // Whitespace is removed so hex split across lines or spaced bytes still decodes.
        string hexText = text.Replace(" ", "").Replace("\n", "").Replace("\r", "");
        // Hex wins over base64 when both fit: "0a1b" has even length and only hex digits, so it
        // decodes to the two bytes 0x0A and 0x1B.
        if (hexText.Length > 0 && hexText.Length % 2 == 0 && hexText.All(Uri.IsHexDigit))
        {
            return Convert.FromHexString(hexText);
        }
        try
        {
            return Convert.FromBase64String(text);
        }
        catch
        {
        }
        // Binary is returned as is only for 64 to 1024 bytes whose first 64 bytes are not all
        // base64 alphabet characters.
        if (raw.Length >= 64 && raw.Length <= 1024 && !LooksLikeAsciiBase64(raw))
        {
            return raw;
        }
        return null;
    }

    public static byte[]? DecodeDetachedSignatureText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        return DecodeDetachedSignature(Encoding.ASCII.GetBytes(text.Trim()));
    }

    public static bool IsObviouslyInvalid(string fileName, ReadOnlySpan<byte> head, long fullLength)
    {
        string name = Path.GetFileName(fileName) ?? fileName;
        if (fullLength <= 0)
        {
            return true;
        }
        // A file of at least 32 bytes whose first 16 bytes are all zero is treated as zero-filled.
        if (fullLength >= 32 && head.Length >= 16 && IsAllZero(head.Slice(0, Math.Min(16, head.Length))))
        {
            return true;
        }
        // This name must start with a printable ASCII byte (32 to 126) and have at least 4 header
        // bytes.
        if (name.Equals("pav.set", StringComparison.OrdinalIgnoreCase))
        {
            if (head.Length < 4)
            {
                return true;
            }
            if (head[0] == 0)
            {
                return true;
            }
            if (head[0] < 32 || head[0] > 126)
            {
                return true;
            }
        }
        // Any name ending in ".pav" needs at least 8 header bytes that begin with the ASCII magic
        // "PAV1".
        return name.EndsWith(".pav", StringComparison.OrdinalIgnoreCase)
            && (head.Length < 8 || !head.Slice(0, 4).SequenceEqual("PAV1"u8));
    }

    public static bool IsObviouslyInvalidFile(string path)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0)
            {
                return true;
            }
            // The buffer is capped at 32 bytes, and Read may return fewer bytes, so only the bytes
            // actually read are checked.
            Span<byte> head = stackalloc byte[(int)Math.Min(32L, info.Length)];
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            int read = stream.Read(head);
            return IsObviouslyInvalid(info.Name, head.Slice(0, read), info.Length);
        }
        catch
        {
            // Errors such as a denied open are reported as invalid rather than thrown.
            return true;
        }
    }

    public static void FlushPath(string path)
    {
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            // Passing true also flushes OS buffers to disk; opening needs write access, and any
            // failure is silently ignored.
            stream.Flush(true);
        }
        catch
        {
        }
    }

    private static bool IsAllZero(ReadOnlySpan<byte> span)
    {
        for (int i = 0; i < span.Length; i++)
        {
            if (span[i] != 0)
            {
                return false;
            }
        }
        // An empty span counts as not all zero.
        return span.Length > 0;
    }

    private static bool LooksLikeAsciiBase64(byte[] raw)
    {
        // Only the first 64 bytes are sampled.
        int count = Math.Min(raw.Length, 64);
        for (int i = 0; i < count; i++)
        {
            byte c = raw[i];
            bool allowed = (c >= (byte)'A' && c <= (byte)'Z')
                || (c >= (byte)'a' && c <= (byte)'z')
                || (c >= (byte)'0' && c <= (byte)'9')
                || c == (byte)'+' || c == (byte)'/' || c == (byte)'='
                || c == (byte)'\r' || c == (byte)'\n';
            if (!allowed)
            {
                return false;
            }
        }
        return true;
    }
}
