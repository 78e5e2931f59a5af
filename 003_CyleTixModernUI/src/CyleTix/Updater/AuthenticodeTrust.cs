/*
 * Asks Windows PowerShell's Get-AuthenticodeSignature whether a file's signature status is Valid.
 * It reports the answer as true only on exit code 0. Missing files, start failures, timeouts and
 * exceptions all yield false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CyleTix.Updater;
internal static class AuthenticodeTrust
{
    internal static bool IsValid(string path)
    {
        if (!File.Exists(path)) return false;
        string fullPath = Path.GetFullPath(path);
        // The path is supplied through an environment variable and -LiteralPath rather than being
        // spliced into the script text.
        string script = "$s=Get-AuthenticodeSignature -LiteralPath $env:AUTHENTICODE_TARGET_PATH; if ($s.Status -eq 'Valid') { exit 0 } else { exit 1 }";
        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used.
            startInfo.Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            startInfo.Environment["AUTHENTICODE_TARGET_PATH"] = fullPath;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using var process = Process.Start(startInfo); if (process is null) return false;
            // After 60 seconds the process tree is killed and the file is treated as untrusted.
            if (!process.WaitForExit(60000)) { try { process.Kill(true); } catch { } return false; }
            return process.ExitCode == 0;
        }
        catch { return false; }
    }
}
