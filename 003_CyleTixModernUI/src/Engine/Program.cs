/*
 * Collects the distinct executable paths of running processes for a process scan, counting images
 * it cannot read, and holds the edition constants plus localized window title and edition name.
 */
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Engine;

internal static class ProcessScan
{
    /// <summary>
    /// Executable paths of all running processes; processes whose image cannot be read are counted in
    /// <paramref name="inaccessible"/>.
    /// </summary>
    internal static IReadOnlyList<string> Paths(out int inaccessible)
    {
        // A case-insensitive set lists one executable once, so three running copies of one program
        // yield a single path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        inaccessible = 0;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                // Reading MainModule can throw for processes this one cannot open; the catch
                // counts them as inaccessible so enumeration continues.
                try
                {
                    var fn = p.MainModule?.FileName;
                    if (fn is null || !File.Exists(fn))
                    {
                        inaccessible++;
                    }
                    else
                    {
                        paths.Add(Path.GetFullPath(fn));
                    }
                }
                catch
                {
                    inaccessible++;
                }
            }
        }

        // Sorting gives a stable, case-insensitive scan order.
        return paths.OrderBy(static p => p, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

internal static class ProductEdition
{
    internal const bool Enterprise = true;
    internal const string TrialFile = "enterprise-trial.json";
    internal const string LicenseFile = "enterprise-license.json";
    internal static string WindowTitle => L.T("enterprise.window.title");
    internal static string Name => L.T("enterprise.edition");
}
