/*
 * Edits the system hosts file and DNS client settings for the family web shield. ApplyElevated
 * relaunches the running executable with the runas verb, passing an operation flag and the domain
 * list as Base64-encoded JSON. Apply accepts those same operation names and payload format, checks
 * administrator membership, and returns 0 on success or 1 on any refusal or exception. MergeHosts
 * is the pure text step: it removes the single owned block between the Begin and End markers and
 * appends a fresh one, leaving all other lines as they were.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Hosts changes use one separately delimited block; DNS changes run a fixed PowerShell
/// command that only receives the local interface indexes.
/// </summary>
internal static class FamilyWebEnforcement
{
    internal const string Begin = "# CyleTix Family Web Shield BEGIN";
    internal const string End = "# CyleTix Family Web Shield END";

    internal static string MergeHosts(string original, IEnumerable<string> domains)
    {
        var start = original.IndexOf(Begin, StringComparison.Ordinal);
        var finish = original.IndexOf(End, StringComparison.Ordinal);
        // Proceeds only when both markers are absent or there is exactly one Begin followed by
        // exactly one End. A lone marker, reversed markers or a second copy of either throws
        // IOException, so user lines are never cut by mistake.
        if ((start < 0) != (finish < 0) || (start >= 0 && (finish < start || original.IndexOf(Begin, start + Begin.Length, StringComparison.Ordinal) >= 0 || original.IndexOf(End, finish + End.Length, StringComparison.Ordinal) >= 0)))
            throw new IOException("Existing family rules need review.");
        // Removes everything from Begin through the end of End; the line breaks left around the
        // block are trimmed below.
        if (start >= 0) original = original.Remove(start, finish + End.Length - start);
        // NormalizeDomain validates each entry and can throw, and entries that differ only in case
        // collapse to one.
        var clean = domains.Select(ParentalControlPolicy.NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (clean.Length > 200) throw new IOException("Too many local website rules.");
        // With no domains, the old block is simply dropped and the text ends with a single CRLF.
        if (clean.Length == 0) return original.TrimEnd() + "\r\n";
        return original.TrimEnd() + "\r\n\r\n" + Begin + "\r\n" +
               string.Join("\r\n", clean.SelectMany(d => new[] { $"0.0.0.0 {d} www.{d}", $":: {d} www.{d}" })) +
               "\r\n" + End + "\r\n";
    }

    internal static int Apply(string operation, string payload)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // A non-administrator caller gets 1 before any input is parsed.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 1;
            if (operation == "--apply-family-web")
            {
                if (payload.Length > 100_000) return 1;
                var domains = JsonSerializer.Deserialize<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(payload))) ?? [];
                var hosts = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
                // Walks from the hosts path up to the root and returns 1 if any existing component
                // is a reparse point, so the write cannot follow a link or junction.
                for (string? item = hosts; item != null; item = Path.GetDirectoryName(item)) if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) return 1;
                // FileShare.None keeps other writers out between the read and the rewrite, and
                // leaveOpen on the reader lets the same stream be rewound and written.
                using var file = new FileStream(hosts, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                if (file.Length > 4 * 1024 * 1024) return 1;
                using var reader = new StreamReader(file, Encoding.UTF8, true, 4096, true);
                var original = reader.ReadToEnd();
                var next = Encoding.UTF8.GetBytes(MergeHosts(original, domains));
                // Rewinds, overwrites, then truncates to the new length, so a shorter result
                // leaves no tail of old bytes; Flush(true) also flushes to disk.
                file.Position = 0;
                file.Write(next);
                file.SetLength(next.Length);
                file.Flush(true);
                return 0;
            }
            if (operation == "--apply-family-dns")
            {
                // Collects the IPv4 interface indexes of up, non-loopback adapters; these integers
                // are the only variable part of the script text.
                var indexes = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPProperties().GetIPv4Properties()?.Index).Where(i => i != null).Select(i => i!.Value).Distinct().ToArray();
                if (indexes.Length == 0) return 1;
                var script = "$ErrorActionPreference='Stop'; Set-DnsClientServerAddress -InterfaceIndex " + string.Join(",", indexes) + " -ServerAddresses '1.1.1.3','1.0.0.3','2606:4700:4700::1113','2606:4700:4700::1003'";
                var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
                // The script travels as UTF-16LE Base64 via -EncodedCommand, the encoding
                // PowerShell expects for that switch, so the command line needs no quoting.
                foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) info.ArgumentList.Add(arg);
                using var process = Process.Start(info);
                process!.WaitForExit();
                return process.ExitCode;
            }
        }
        catch { return 1; }
        // Operation names other than the two handled above fall through to 1.
        return 1;
    }

    public static async Task ApplyElevated(string operation, IEnumerable<string>? domains = null)
    {
        var exe = Environment.ProcessPath ?? throw new IOException();
        // Relaunches only when the running executable has the expected file name; otherwise it
        // throws IOException.
        if (!Path.GetFileName(exe).Equals("RalleRio.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException();
        var info = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add(operation);
        info.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize((domains ?? []).ToArray()))));
        using var process = Process.Start(info) ?? throw new IOException();
        await process.WaitForExitAsync();
        // Any nonzero exit from the elevated run, including the 1 that Apply returns for refusals,
        // becomes an IOException.
        if (process.ExitCode != 0) throw new IOException();
    }
}
