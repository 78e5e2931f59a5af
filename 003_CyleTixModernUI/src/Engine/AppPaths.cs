namespace CyleTix.ModernUI.Engine;

/// <summary>Resolves the CyleTix data directory. Honors CYLETIX_DATA_DIR as an override.</summary>
public static class AppPaths
{
    /// <summary>Resolved at each call site (not cached) so environment and test overrides are observed.</summary>
    public static string DataDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
            // The override is made absolute against the current directory, so a relative value
            // depends on where the process starts.
            if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix");
        }
    }

    public static string VaultDir => Path.Combine(DataDir, "vault");

    /// <summary>Quarantine containment root. Paths under this prefix are excluded from scanning so
    /// quarantined items are not re-admitted as new threats.</summary>
    public static bool IsExcludedFromScan(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(VaultDir);
            // Matches the vault folder itself or anything below it; a sibling such as "vault2"
            // under the data folder does not match.
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
