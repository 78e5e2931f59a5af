using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Opt-in Windows Explorer integration: a per-user "Scan with CyleTix" verb on This PC.</summary>
internal static class ExplorerContextMenu
{
    /// <summary>
    /// The CLSID is the This PC shell folder; writing under HKCU keeps the verb per user with no
    /// elevation.
    /// </summary>
    internal const string ThisPcShellKey = @"Software\Classes\CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\shell\CyleTixScan";

    internal static void EnsureThisPcVerb(string exe)
    {
        using var shell = Registry.CurrentUser.CreateSubKey(ThisPcShellKey)!;
        shell.SetValue("", "Scan with CyleTix");
        shell.SetValue("Icon", exe);
        using var command = shell.CreateSubKey("command")!;
        // The path is quoted so an install folder with spaces still parses as one argument.
        command.SetValue("", $"\"{exe}\" --scan-computer");
    }
}
