using System;
using System.IO;

namespace CyleTix.ModernUI.Engine;

public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var overrideDir = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
            // A relative override is resolved against the current directory, so its result depends
            // on where the process starts.
            if (!string.IsNullOrEmpty(overrideDir)) return Path.GetFullPath(overrideDir);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyleTix");
        }
    }

    public static string VaultDir => Path.Combine(DataDir, "vault");

    /// <summary>
    /// Paths under the vault directory are skipped by scanning; blank or unparsable paths are never
    /// excluded.
    /// </summary>
    public static bool IsExcludedFromScan(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var vault = Path.GetFullPath(VaultDir);
            // This is a case-insensitive test for the vault itself or a path beneath it, so a sibling
            // such as "vault2" does not match.
            return full.Equals(vault, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(vault + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
