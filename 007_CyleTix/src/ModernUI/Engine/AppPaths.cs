/*
 * Resolves the app's local data folder and decides whether a path lies inside the vault folder
 * beneath it.
 */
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
            // A non-empty CYLETIX_DATA_DIR replaces the default. It is made absolute, so a
            // relative value resolves against the current directory.
            if (!string.IsNullOrEmpty(overrideDir)) return Path.GetFullPath(overrideDir);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyleTix");
        }
    }

    public static string VaultDir => Path.Combine(DataDir, "vault");

    public static bool IsExcludedFromScan(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var vault = Path.GetFullPath(VaultDir);
            // This is a case-insensitive prefix test on normalized full paths. A path that cannot
            // be normalized counts as not excluded.
            return full.StartsWith(vault, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
