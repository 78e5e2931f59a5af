namespace CyleTix.ModernUI.Engine;

public static partial class ExplorerScanRequest
{
    /// <summary>
    /// The target as a full path (see <see cref="RecursiveFileEnumerator.NormalizePath"/>), or null
    /// when it is blank or not a valid path, so a bad shell argument queues nothing.
    /// </summary>
    static string? NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return RecursiveFileEnumerator.NormalizePath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return null; }
    }
}
