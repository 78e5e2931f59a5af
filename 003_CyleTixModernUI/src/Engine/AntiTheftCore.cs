/*
 * Captures this machine's name, OS version, device id and app version, and writes them as indented
 * JSON to antitheft/device-inventory.json under the data directory. The capability flags are all
 * fixed to false, and the enrollment status is always "Not enrolled".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.ModernUI.Engine;

/// <summary>Local-only Anti-Theft device inventory. No remote locate, lock, wipe, alarm, camera,
/// or IP-based location.</summary>
public sealed class AntiTheftInventory
{
    public string Schema { get; } = "cyletix-antitheft-inventory-1";
    public string Product { get; } = "CyleTix Total Security";
    public string AppVersion { get; init; }
    public string Hostname { get; init; } = Environment.MachineName;
    public string OsVersion { get; init; } = Environment.OSVersion.VersionString;
    public string DeviceId { get; init; } = HardwareId.Get();
    public string EnrollmentStatus { get; } = "Not enrolled";
    public string LastLocalCheckUtc { get; init; } = DateTime.UtcNow.ToString("o");
    public AntiTheftCapabilities Capabilities { get; } = new();
    public string Note { get; } = "Local inventory only. No IP/location/camera capture; no remote command. Enrollment + portal commands are a future, separately-approved phase.";

    /// <summary>
    /// AppVersion is the assembly version, or "unknown" when none is set. The other values are
    /// taken at construction, so LastLocalCheckUtc is the creation time in round-trip "o" format.
    /// </summary>
    public AntiTheftInventory() { AppVersion = typeof(AntiTheftInventory).Assembly.GetName().Version?.ToString() ?? "unknown"; }

    [JsonIgnore]
    public static string InventoryPath => System.IO.Path.Combine(AppPaths.DataDir, "antitheft", "device-inventory.json");

    public static string WriteInventory()
    {
        var inv = new AntiTheftInventory();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InventoryPath)!);
            File.WriteAllText(InventoryPath, JsonSerializer.Serialize(inv, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* inventory is informational; never throw into the caller */ }
        // The path is returned even if creating the directory or writing the file failed, so it
        // does not show that the file exists.
        return InventoryPath;
    }

    public string StatusLine() => "Anti-Theft: Not enrolled (local inventory only — locate/lock/wipe not available yet)";
}

public sealed class AntiTheftCapabilities
{
    public bool Locate => false;
    public bool RemoteLock => false;
    public bool RemoteWipe => false;
    public bool Alarm => false;
    public bool Camera => false;
    public bool IpOrGeo => false;
}
