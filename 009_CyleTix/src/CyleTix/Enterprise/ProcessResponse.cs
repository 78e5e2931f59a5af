using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
namespace CyleTix.Enterprise;

/// <summary>
/// process.kill for a console command: the target must match the command's exact identity (pid,
/// image name, start time and image SHA-256) and must not be a system or CyleTix process; every
/// check runs before the process is touched.
/// </summary>
public static class ProcessResponse
{
    static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso", "svchost", "explorer",
        "CyleTixModernUI", "RalleRio", "BrinoZo", "CyleTixEngineHost", "CyleTix.EnterpriseSlice"
    };

    public static bool IsProtected(string processName) =>
        Protected.Contains(processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName);

    /// <summary>
    /// A GUID from SHA-256 over machine GUID, pid and start ticks, so a reused pid is another
    /// identity and the same process has one identity across collectors and receipts.
    /// </summary>
    public static string StableIdentity(string machineGuid, int pid, long creationUtcTicks) =>
        new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("process|" + machineGuid.Trim().ToLowerInvariant() + "|" + pid + "|" + creationUtcTicks))[..16]).ToString("D");

    public static JsonObject Kill(JsonNode expected)
    {
        var pid = expected["pid"]!.GetValue<int>();
        var name = expected["process_name"]!.GetValue<string>();
        var sha256 = expected["sha256"]!.GetValue<string>();
        var ticks = expected["creation_time_utc_ticks"]!.GetValue<long>();
        if (IsProtected(name)) throw new InvalidDataException("protected process");
        using var process = Process.GetProcessById(pid);
        if (!process.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("process name mismatch");
        if (process.StartTime.ToUniversalTime().Ticks != ticks) throw new InvalidDataException("process creation mismatch");
        var image = process.MainModule?.FileName ?? throw new InvalidDataException("process image unavailable");
        string actual;
        using (var stream = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("process image hash mismatch");
        string machineGuid;
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            machineGuid = cryptography?.GetValue("MachineGuid") as string ?? throw new InvalidDataException("machine identity unavailable");
        process.Kill();
        if (!process.WaitForExit(5000)) throw new IOException("termination not confirmed");
        return new JsonObject
        {
            ["status"] = "enforced", ["killed_pid"] = pid, ["process_name"] = name, ["sha256"] = actual,
            ["creation_time_utc_ticks"] = ticks, ["process_guid"] = StableIdentity(machineGuid, pid, ticks)
        };
    }
}
