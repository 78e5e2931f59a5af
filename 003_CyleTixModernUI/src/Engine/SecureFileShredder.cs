/*
 * Checks that a path sits under an allowed root and outside system, application and data folders,
 * overwrites that file three times, then deletes it. Shred first calls Allowed on the path. It
 * then opens the file exclusively and confirms through the handle that the file has a single link
 * and resolves to the requested path. Only then does it write zeros, then 0xFF bytes, then random
 * bytes, and mark the open handle for deletion.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.ModernUI.Engine;

/// <summary>Exclusive regular-file shredder with link, reparse and identity safeguards.</summary>
internal static class SecureFileShredder
{
    /// <summary>
    /// Laid out sequentially so GetFileInformationByHandle can fill it in place; only Attributes
    /// and Links are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out Info info);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int type, ref int delete, uint size);

    internal static bool Allowed(string path, string? allowedRoot = null)
    {
        // Appending a backslash keeps a sibling such as C:\Users\ab from matching the root
        // C:\Users\a\.
        string full = Path.GetFullPath(path), root = Path.GetFullPath(allowedRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\') + '\\';
        // Any colon after the root is refused, so a name like notes.txt:extra is rejected.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full[root.Length..].Contains(':')) return false;
        string[] blocked = [Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), AppContext.BaseDirectory, AppPaths.DataDir];
        foreach (string area in blocked)
            if (!string.IsNullOrEmpty(area) && full.StartsWith(Path.GetFullPath(area).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)) return false;
        // Walks from the file up each parent until it passes above the root, refusing if any level
        // is a reparse point; File.GetAttributes throws if the path does not exist.
        for (string? item = full; item != null && item.Length >= root.Length; item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>Overwrites with three distinct passes and exclusively deletes a regular local file.</summary>
    public static long Shred(string path, string? allowedRoot = null, Action<int>? passComplete = null)
    {
        if (!Allowed(path, allowedRoot)) throw new IOException("Choose a regular file inside your user folder, outside application and security data.");
        // Share mode 0 keeps other handles out until this one is disposed.
        using var file = CreateFile(path, 0xC0010000u, 0, IntPtr.Zero, 3, 0x80000000u | 0x00200000u, IntPtr.Zero);
        if (file.IsInvalid) throw new IOException("Exclusive file access unavailable.");
        using var stream = new FileStream(file, FileAccess.ReadWrite, 65536);
        // A link count other than 1 or the tested attribute bit makes it refuse, so data reachable
        // through another name is never overwritten.
        if (!GetFileInformationByHandle(stream.SafeFileHandle, out var info) || info.Links != 1 || (info.Attributes & 0x400) != 0)
            throw new IOException("Linked files cannot be shredded.");
        var final = new StringBuilder(32768);
        // Removing the \\?\ prefix lets the handle's resolved path be compared with the full path,
        // which catches a path that now leads somewhere else.
        if (GetFinalPathNameByHandle(stream.SafeFileHandle, final, (uint)final.Capacity, 0) == 0 ||
            !string.Equals(final.ToString().Replace(@"\\?\", ""), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            throw new IOException("File destination changed; operation refused.");
        long length = stream.Length;
        var buffer = new byte[65536];
        for (int pass = 0; pass < 3; pass++)
        {
            stream.Position = 0;
            // The zero and 0xFF patterns are filled once per pass; pass 2 refills the buffer with
            // random bytes before each chunk.
            if (pass < 2) Array.Fill(buffer, pass == 0 ? (byte)0 : (byte)255);
            for (long left = length; left > 0;)
            {
                int write = (int)Math.Min(left, buffer.Length);
                if (pass == 2) RandomNumberGenerator.Fill(buffer);
                stream.Write(buffer, 0, write); left -= write;
            }
            // Flushing to disk before the callback means a reported pass has been written through.
            stream.Flush(true);
            passComplete?.Invoke(pass + 1);
        }
        // Setting the disposition on the still-open handle deletes the same file that was
        // overwritten; an empty file skips the writes and is still deleted.
        int disposition = 1;
        if (!SetFileInformationByHandle(stream.SafeFileHandle, 4, ref disposition, sizeof(int)))
            throw new IOException("Overwrite completed; Windows could not delete the file.");
        return length;
    }
}
