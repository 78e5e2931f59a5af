using System.Diagnostics;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// The fixes behind the VAPT hardening rows: Windows policy values written to the registry, and
/// inbound block rules in Windows Firewall for listening ports. Apply and Port change the machine,
/// so they run in the elevated copy of RalleRio.exe that <see cref="Elevated"/> starts with
/// <c>--vapt-remediate &lt;id&gt; &lt;apply|restore&gt;</c>. Restore removes the values (Windows then uses
/// its defaults) or the firewall rule. Without Windows (registry policy, netsh) every call fails
/// or reports "not configured".
/// </summary>
public static class VaptRemediation
{
    private sealed record PolicyValue(RegistryHive Hive, string Path, string Name, int Value);

    private const string PointAndPrint = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
    private const string ExplorerPolicies = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    /// <summary>Every value a fix writes; Configured requires all of them.</summary>
    private static readonly Dictionary<string, PolicyValue[]> Fixes = new(StringComparer.Ordinal)
    {
        ["smb"] = new[]
        {
            new PolicyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0),
            new PolicyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start", 4),
        },
        ["autorun"] = new[]
        {
            new PolicyValue(RegistryHive.LocalMachine, ExplorerPolicies, "NoDriveTypeAutoRun", 255),
            new PolicyValue(RegistryHive.CurrentUser, ExplorerPolicies, "NoDriveTypeAutoRun", 255),
            new PolicyValue(RegistryHive.LocalMachine, ExplorerPolicies, "NoAutorun", 1),
        },
        ["printer"] = new[]
        {
            new PolicyValue(RegistryHive.LocalMachine, PointAndPrint, "RestrictDriverInstallationToAdministrators", 1),
            new PolicyValue(RegistryHive.LocalMachine, PointAndPrint, "NoWarningNoElevationOnInstall", 0),
            new PolicyValue(RegistryHive.LocalMachine, PointAndPrint, "UpdatePromptSettings", 0),
        },
        ["rdp"] = new[] { new PolicyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication", 1) },
        ["wdigest"] = new[] { new PolicyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 0) },
        ["scriptblock"] = new[] { new PolicyValue(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging", "EnableScriptBlockLogging", 1) },
    };

    /// <summary>The fix id for a hardening row (by its check name), or null when the row has no fix here.</summary>
    public static string? Id(string check) => check switch
    {
        "SMBv1 disabled" => "smb",
        "AutoRun disabled" => "autorun",
        "Remote Desktop network authentication" => "rdp",
        "WDigest credential protection" => "wdigest",
        "PowerShell ScriptBlock Logging" => "scriptblock",
        _ when check.StartsWith("CVE-2021-34527", StringComparison.Ordinal) => "printer",
        _ => null,
    };

    /// <summary>True when every value of the fix is present as written; false for an unknown id or an unreadable value.</summary>
    public static bool Configured(string id)
    {
        if (!Fixes.TryGetValue(id, out var values)) return false;
        try
        {
            return values.All(v => LocalSecurityAudit.Read(v.Hive, v.Path, v.Name) is { } raw && Convert.ToInt32(raw) == v.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or FormatException or InvalidCastException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Writes the fix's values, or removes them when <paramref name="restore"/> is set. Needs an elevated process.</summary>
    public static void Apply(string id, bool restore)
    {
        if (!Fixes.TryGetValue(id, out var values)) throw new ArgumentException("Unknown remediation " + id);
        foreach (var v in values)
        {
            using var root = RegistryKey.OpenBaseKey(v.Hive, RegistryView.Registry64);
            if (restore)
            {
                using var key = root.OpenSubKey(v.Path, true);
                key?.DeleteValue(v.Name, false);
            }
            else
            {
                using var key = root.CreateSubKey(v.Path, true) ?? throw new UnauthorizedAccessException(v.Path);
                key.SetValue(v.Name, v.Value, RegistryValueKind.DWord);
            }
        }
    }

    private static string RuleName(string protocol, int port) => $"CyleTix VAPT block {protocol.ToUpperInvariant()} {port}";

    /// <summary>Adds (or, to restore, deletes) an inbound Windows Firewall rule blocking the port.</summary>
    public static void Port(string protocol, int port, bool restore)
    {
        if (protocol is not ("TCP" or "UDP") || port is < 1 or > 65535) throw new ArgumentException("Protocol TCP or UDP and a port 1-65535 required");
        var name = "name=" + RuleName(protocol, port);
        // Deleting first keeps a repeated apply from stacking duplicate rules.
        Netsh("advfirewall", "firewall", "delete", "rule", name, "dir=in");
        if (restore) return;
        if (Netsh("advfirewall", "firewall", "add", "rule", name, "dir=in", "action=block", "protocol=" + protocol, "localport=" + port) != 0)
            throw new IOException("Windows Firewall refused the rule for " + protocol + " " + port);
    }

    /// <summary>True when this product's inbound block rule for the port exists.</summary>
    public static bool PortProtected(string protocol, int port) =>
        Netsh("advfirewall", "firewall", "show", "rule", "name=" + RuleName(protocol, port)) == 0;

    /// <summary>Runs the fix (or "risky-ports", or "port-PROTO-PORT") in an elevated copy of RalleRio.exe and waits for it.</summary>
    public static async Task Elevated(string id, bool restore)
    {
        var exe = Environment.ProcessPath ?? throw new IOException();
        if (!Path.GetFileName(exe).Equals("RalleRio.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException();
        var info = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add("--vapt-remediate");
        info.ArgumentList.Add(id);
        info.ArgumentList.Add(restore ? "restore" : "apply");
        using var process = Process.Start(info) ?? throw new IOException();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException();
    }

    private static int Netsh(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info) ?? throw new IOException("netsh unavailable");
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }
}
