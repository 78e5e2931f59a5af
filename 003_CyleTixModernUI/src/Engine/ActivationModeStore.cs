namespace CyleTix.ModernUI.Engine;

/// <summary>
/// How activation behaves. Persisted to activation-mode.txt in the data
/// directory so it survives restarts.
///
/// ONLINE  → online sign-in.
/// OFFLINE → offline activation.
/// </summary>
public static class ActivationModeStore
{
    /// <summary>
    /// Shared data directory with the account session; any file content other than an OFFLINE
    /// prefix reads as ONLINE.
    /// </summary>
    private static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "activation-mode.txt");

    /// <summary>Returns "OFFLINE" or "ONLINE" (default ONLINE).</summary>
    public static string Get()
    {
        try
        {
            if (!System.IO.File.Exists(Path_)) return "ONLINE";
            var v = System.IO.File.ReadAllText(Path_).Trim().ToUpperInvariant();
            // Prefix match after upper-casing, so "offline", "OFFLINE-x" and "Offline\r\n" all
            // mean offline.
            return v.StartsWith("OFFLINE", StringComparison.Ordinal) ? "OFFLINE" : "ONLINE";
        }
        catch { return "ONLINE"; }
    }

    /// <summary>
    /// Any value not starting with OFFLINE (any case) is stored as ONLINE; a null mode throws
    /// inside the try and leaves the file unchanged.
    /// </summary>
    public static void Set(string mode)
    {
        try
        {
            System.IO.Directory.CreateDirectory(AppPaths.DataDir);
            var v = mode.StartsWith("OFFLINE", StringComparison.OrdinalIgnoreCase) ? "OFFLINE" : "ONLINE";
            System.IO.File.WriteAllText(Path_, v + Environment.NewLine);
        }
        catch { /* best effort */ }
    }
}
