using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace CyleTix.Ipc;
/// <summary>
/// Decides whether a pipe client is a first-party CyleTix program: on Windows, an executable
/// installed directly in ProgramFiles\CyleTix whose valid Authenticode signature carries the
/// pinned CyleTix signing certificate. Elsewhere there is no Authenticode, so the answer is
/// whether the pipe's peer runs as this same user.
/// </summary>
public static class WindowsCallerTrust
{
    /// <summary>
    /// SHA-1 thumbprint of the CyleTix release signing certificate, the same pin the installer
    /// and update checks use.
    /// </summary>
    public const string SignerThumbprint = "5E7BFCB59CE6DB492037815EE3FEFB191A8F49E7";
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    public static bool IsFirstPartyClient(NamedPipeServerStream pipe)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return string.Equals(pipe.GetImpersonationUserName(), Environment.UserName, StringComparison.Ordinal);
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint processId)) return false;
            using var process = Process.GetProcessById((int)processId);
            string? path = process.MainModule?.FileName;
            var protectedRoot = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return path is not null && IsInstalledClientPath(path, protectedRoot) && IsFirstPartyBinary(path);
        }
        // A client that exits, or a peer that cannot be identified, is not first party.
        catch { return false; }
    }
    /// <summary>
    /// The executable must sit directly in the CyleTix folder of the protected root; a sibling
    /// folder whose name only starts with CyleTix does not count.
    /// </summary>
    public static bool IsInstalledClientPath(string path, string protectedRoot)
    {
        try
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            string expected = Path.GetFullPath(Path.Combine(protectedRoot, "CyleTix"));
            return directory is not null && string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), expected.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
    /// <summary>
    /// A signed loader may hand its work on only within one account at one elevation level.
    /// </summary>
    public static bool CanDelegate(string callerSid, bool callerElevated, string targetSid, bool targetElevated) =>
        !string.IsNullOrEmpty(callerSid) && string.Equals(callerSid, targetSid, StringComparison.OrdinalIgnoreCase) && callerElevated == targetElevated;
    /// <summary>
    /// Valid Authenticode first, then the signer's thumbprint against the pin; any failure,
    /// including a platform without Authenticode, returns false.
    /// </summary>
    public static bool IsFirstPartyBinary(string path)
    {
        try
        {
            if (!CyleTix.Updater.AuthenticodeTrust.IsValid(path)) return false;
            using var signer = X509Certificate.CreateFromSignedFile(path);
            using var certificate = new X509Certificate2(signer);
            return string.Equals(certificate.Thumbprint, SignerThumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
