/*
 * Checks a file's Authenticode signature by running the system's Windows PowerShell with
 * Get-AuthenticodeSignature and turning its exit code into a boolean.
 */
using System.Diagnostics;
using System.Text;

namespace CyleTix.Updater;

internal static class AuthenticodeTrust
{
    // Asks the operating system's Authenticode verification (through
    // Windows PowerShell) whether the file carries a valid signature.
    internal static bool IsValid(string path)
    {
        if (!File.Exists(path)) return false;
        string fullPath = Path.GetFullPath(path);
        // The path reaches the script through an environment variable rather than being spliced
        // into the script text, so characters in the file name cannot change the command.
        string script = "$s=Get-AuthenticodeSignature -LiteralPath $env:AUTHENTICODE_TARGET_PATH; if ($s.Status -eq 'Valid') { exit 0 } else { exit 1 }";
        try
        {
            // PowerShell is launched by full path under the system folder. -EncodedCommand expects
            // base64 of UTF-16LE text, which is why Encoding.Unicode is used.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.Environment["AUTHENTICODE_TARGET_PATH"] = fullPath;
            using Process? process = Process.Start(startInfo);
            if (process == null) return false;
            // Waits at most 60 seconds. On timeout the whole process tree is killed and the file
            // is treated as not validly signed.
            if (!process.WaitForExit(60_000))
            {
                try { process.Kill(true); } catch { }
                return false;
            }
            // Only a Valid status exits with 0. Any other status, a failed start or an exception
            // yields false.
            return process.ExitCode == 0;
        }
        catch { return false; }
    }
}
