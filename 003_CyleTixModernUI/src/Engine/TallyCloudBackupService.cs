/*
 * Copies Tally accounting data from a remote Windows host into a local zip. Detect and Backup open
 * an authenticated IPC$ connection for the whole call, and Resolve finds the data folder through
 * admin shares. BackupDirectory writes the archive under a .partial name, then renames it and adds
 * a JSON summary with file count, byte total and SHA-256. RdpHelper instead writes a batch file
 * that zips a path with PowerShell and copies it through Remote Desktop drive redirection. The
 * share password can be kept on disk encrypted with Windows DPAPI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyleTix.ModernUI.Engine;

internal static class TallyCloudBackupService
{
    /// <summary>
    /// Managed layout passed by reference to WNetAddConnection2; only Type and Remote are set by
    /// Connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Resource
    {
        public uint Scope;
        public uint Type;
        public uint DisplayType;
        public uint Usage;
        public string Local;
        public string Remote;
        public string Comment;
        public string Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref Resource resource, string password, string user, uint flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, uint flags, bool force);
    /// <summary>
    /// Length-and-pointer pair exchanged with the DPAPI calls in both directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public nint Data;
    }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob data, string description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob data, nint description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint data);

    /// <summary>
    /// Destination for every backup and for the RDP helper script, under the user's Documents
    /// folder.
    /// </summary>
    public static string LocalFolder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "CyleTix-Tally-Backups");
    private static string SecretFile => Path.Combine(AppPaths.DataDir, "tally-credential.dpapi");
    public static void SavePassword(string value, bool remember)
    {
        // Choosing not to remember also deletes any password saved earlier.
        if (!remember) { if (File.Exists(SecretFile)) File.Delete(SecretFile); return; }
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        try { File.WriteAllBytes(SecretFile, Protect(bytes, true)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public static string LoadPassword()
    {
        if (!File.Exists(SecretFile)) return "";
        // A missing file or any read or decryption failure yields an empty string rather than an
        // error.
        try { var plain = Protect(File.ReadAllBytes(SecretFile), false); try { return Encoding.UTF8.GetString(plain); } finally { CryptographicOperations.ZeroMemory(plain); } }
        catch { return ""; }
    }
    /// <summary>
    /// Copies bytes into unmanaged memory and encrypts or decrypts them with DPAPI, returning a new
    /// managed array. The input copy is overwritten with zeros before it is freed. Output memory
    /// comes from the API and is released with LocalFree.
    /// </summary>
    internal static byte[] Protect(byte[] bytes, bool encrypt)
    {
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt ? CryptProtectData(ref input, null, 0, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new IOException("Windows credential protection unavailable");
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            for (int i = 0; i < input.Size; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != 0) LocalFree(output.Data);
        }
    }
    /// <summary>
    /// Turns a user folder into a UNC path on the host, or probes known install folders when none
    /// is given. A drive path maps to the admin share, e.g. host srv and D:\Tally\Data give
    /// \\srv\D$\Tally\Data. Results must stay under \\host\ with no "..", and must exist.
    /// </summary>
    private static string Resolve(string host, string? folder)
    {
        if (!string.IsNullOrWhiteSpace(folder))
        {
            var clean = folder.Trim();
            if (clean.Length >= 3 && char.IsAsciiLetter(clean[0]) && clean[1] == ':' && clean[2] == '\\')
                clean = @"\\" + host + "\\" + clean[0] + "$" + clean[2..];
            if (!clean.StartsWith(@"\\" + host + "\\", StringComparison.OrdinalIgnoreCase) || clean.Contains("..")) throw new ArgumentException();
            if (!Directory.Exists(clean)) throw new DirectoryNotFoundException();
            return clean;
        }
        // Probes C then D, and each install name in order. The first tally.ini with a usable
        // DataPath wins; otherwise the first existing Data subfolder wins.
        foreach (var drive in new[] { "C", "D" })
            foreach (var name in new[] { "TallyPrime", "Tally.ERP9", "Tally", "BusyWin" })
            {
                string root = @"\\" + host + "\\" + drive + "$\\" + name;
                string ini = Path.Combine(root, "tally.ini");
                if (File.Exists(ini))
                {
                    // Reads at most 1000 lines and takes the text after the first '=' of the first
                    // DataPath line.
                    string? candidate = File.ReadLines(ini).Take(1000).FirstOrDefault(l => l.TrimStart().StartsWith("DataPath", StringComparison.OrdinalIgnoreCase) && l.Contains('='))?.Split('=', 2)[1].Trim();
                    // The candidate is not blank, so the recursion goes through the
                    // explicit-folder branch; if it fails, probing continues with the Data
                    // subfolder.
                    if (!string.IsNullOrWhiteSpace(candidate)) { try { return Resolve(host, candidate); } catch { } }
                }
                if (Directory.Exists(Path.Combine(root, "Data"))) return Path.Combine(root, "Data");
            }
        throw new DirectoryNotFoundException("Select a shared Tally data folder on this host");
    }

    public static string Detect(string host, string user, string password, string? folder)
    {
        // The connection stays open until the method returns, so Resolve can reach the admin
        // shares with these credentials.
        using var _ = new Connection(host, user, password);
        return Resolve(host, folder);
    }

    public static string Backup(string host, string user, string password, string? folder)
    {
        using var _ = new Connection(host, user, password);
        // The whole zip runs while the connection is open, since the source is a UNC path on the
        // host.
        return BackupDirectory(Resolve(host, folder), LocalFolder);
    }

    internal static string BackupDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // A timestamp plus six hex characters of a GUID keeps two backups in the same second from
        // colliding.
        string final = Path.Combine(destination, "Tally-Cloud-Backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + ".zip");
        string temp = final + ".partial"; long total = 0; int files = 0; var watch = Stopwatch.StartNew();
        try
        {
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (string file in WindowsPerformanceService.SafeFiles(source, true))
                {
                    // Stops after 50,000 files or 10 minutes; the count is checked before each
                    // file is read.
                    if (++files > 50000 || watch.Elapsed > TimeSpan.FromMinutes(10)) throw new IOException("Backup operation limit reached");
                    var info = new FileInfo(file); total += info.Length;
                    // Running total limit of 2 GiB (2,147,483,648 bytes), checked after adding
                    // each file's length.
                    if (total > 2147483648L) throw new IOException("Backup size limit reached");
                    string entryName = Path.GetRelativePath(source, file);
                    // Entry names must be relative to the source; anything escaping it aborts the
                    // backup.
                    if (entryName.StartsWith("..") || Path.IsPathRooted(entryName)) throw new IOException();
                    using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var output = archive.CreateEntry(entryName.Replace('\\', '/'), CompressionLevel.Fastest).Open();
                    input.CopyTo(output);
                }
            }
            // The archive is closed before this check, so an empty source still leaves only a
            // .partial file, which the catch removes.
            if (files == 0) throw new IOException("No accounting files found");
            File.Move(temp, final);
            using var stream = File.OpenRead(final);
            // The hash is taken from the renamed final zip, and the summary sits beside it with a
            // .json suffix.
            File.WriteAllText(final + ".json", JsonSerializer.Serialize(new { files, bytes = total, sha256 = Convert.ToHexString(SHA256.HashData(stream)) }));
            return final;
        }
        catch { if (File.Exists(temp)) File.Delete(temp); throw; }
    }

    /// <summary>
    /// Builds a batch file around a PowerShell command for use inside a Remote Desktop session. The
    /// data path must be a local drive path, not UNC. The local backup folder is reached as
    /// \\tsclient\&lt;letter&gt;\..., e.g. C:\Users\a\Documents\... becomes
    /// \\tsclient\C\Users\a\Documents\....
    /// </summary>
    public static string RdpHelper(string dataPath)
    {
        if (!Path.IsPathFullyQualified(dataPath) || dataPath.StartsWith(@"\\")) throw new ArgumentException();
        Directory.CreateDirectory(LocalFolder);
        // Single quotes are doubled because both paths are placed inside PowerShell single-quoted
        // strings.
        string escaped = dataPath.Replace("'", "''");
        string local = Path.GetFullPath(LocalFolder);
        if (local.Length < 3 || local[1] != ':') throw new IOException("A local drive is required for RDP redirection");
        string mapped = (@"\\tsclient\" + local[0] + local[2..]).Replace("'", "''");
        string command = "$ErrorActionPreference='Stop'; $src='" + escaped + "'; $dst='" + mapped + "'; if(-not (Test-Path -LiteralPath $dst)){throw 'Enable local drive redirection in Remote Desktop and reconnect.'}; $name='Tally-Cloud-Backup-'+(Get-Date -Format yyyyMMdd-HHmmss)+'.zip'; $out=Join-Path $env:TEMP $name; Compress-Archive -LiteralPath $src -DestinationPath $out; Copy-Item -LiteralPath $out -Destination (Join-Path $dst $name); Write-Host 'ZIP backup copied to your local CyleTix Tally backup folder.'";
        string script = Path.Combine(LocalFolder, "CyleTix-Tally-RDP-Backup.bat");
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode.
        File.WriteAllText(script, "@echo off\r\npowershell.exe -NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)) + "\r\npause\r\n");
        return script;
    }

    /// <summary>
    /// Authenticates to the host's IPC$ share for as long as the instance lives; Dispose cancels
    /// that connection without forcing it.
    /// </summary>
    private sealed class Connection : IDisposable
    {
        private readonly string _path;
        public Connection(string host, string user, string password)
        {
            // Host must start with a letter or digit and use only letters, digits, dots and
            // hyphens, up to 253 characters, before it is placed in a UNC path.
            if (!Regex.IsMatch(host, @"^[a-zA-Z0-9][a-zA-Z0-9.\-]{0,252}$")) throw new ArgumentException();
            _path = @"\\" + host + @"\IPC$";
            var resource = new Resource { Type = 0, Remote = _path };
            int result = WNetAddConnection2(ref resource, password, user, 0);
            if (result != 0) throw new IOException("Windows share authentication failed; code " + result);
        }
        public void Dispose() => WNetCancelConnection2(_path, 0, false);
    }
}
