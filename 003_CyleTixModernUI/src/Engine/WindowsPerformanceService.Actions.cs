using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

public sealed partial class WindowsPerformanceService
{
    /// <summary>
    /// Writes the StartupApproved value of one raw entry in its own hive (HKLM for machine-wide
    /// entries). Enabling a machine-wide entry also writes the enabled value to HKCU, since a value
    /// there can disable it too (see ReadEnabled). A denied write returns false with the reason.
    /// </summary>
    bool SetSingleStartupItemEnabled(StartupApp item, bool enabled, out string message)
    {
        message = "";
        if (string.IsNullOrEmpty(item.ApprovalFolder) || string.IsNullOrEmpty(item.ApprovalName))
        {
            message = "No StartupApproved entry for " + item.Name;
            return false;
        }
        try
        {
            var payload = ApprovalPayload(enabled, DateTime.UtcNow);
            WriteApproval(item.MachineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, item, payload);
            if (enabled && item.MachineWide) WriteApproval(RegistryHive.CurrentUser, item, payload);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            message = item.MachineWide ? "Administrator rights are required to change " + item.Name : ex.Message;
            return false;
        }
    }

    /// <summary>Deletes the unlocked candidate files of the named cleanup categories; unknown names add nothing.</summary>
    public CleanupResult CleanSelectedCategories(IEnumerable<string> categories) =>
        DeleteUnlockedFiles(categories.Where(c => Categories.Contains(c)).SelectMany(Candidates).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
}
