using System.Management;

namespace CyleTix.ModernUI.Engine;

/// <summary>What Windows Security Center reports about installed antivirus products (--wsc-status).</summary>
public sealed record WscStatus(
    bool QuerySucceeded,
    IReadOnlyList<WscInstalledAvEntry> RegisteredProducts,
    bool CyleTixRegisteredInWsc,
    WscCoexistenceMode Mode,
    string Error);

/// <summary>
/// Read-only Security Center probe: the AntiVirusProduct rows of the root\SecurityCenter2 WMI
/// namespace. Registration needs the MVI SDK, which this build does not have, so it never
/// registers. Without Windows (or Security Center) the query fails and the mode is
/// WscServiceUnavailable.
/// </summary>
public static class WscIntegration
{
    public static WscStatus Probe()
    {
        try
        {
            var products = new List<WscInstalledAvEntry>();
            using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject row in results)
                {
                    using (row)
                    {
                        products.Add(new WscInstalledAvEntry(
                            row["displayName"]?.ToString() ?? "",
                            row["instanceGuid"]?.ToString() ?? "",
                            row["pathToSignedProductExe"]?.ToString() ?? "",
                            row["pathToSignedReportingExe"]?.ToString() ?? "",
                            Convert.ToUInt32(row["productState"] ?? 0u),
                            row["timestamp"]?.ToString() ?? ""));
                    }
                }
            }
            bool registered = products.Any(p => p.DisplayName.Contains("CyleTix", StringComparison.OrdinalIgnoreCase));
            return new WscStatus(true, products, registered,
                registered ? WscCoexistenceMode.RegisteredPrimaryAv : WscCoexistenceMode.SideBySideWithDefender, "");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException
            or PlatformNotSupportedException or NotImplementedException or TypeInitializationException or DllNotFoundException or InvalidCastException or FormatException)
        {
            return new WscStatus(false, Array.Empty<WscInstalledAvEntry>(), false, WscCoexistenceMode.WscServiceUnavailable, ex.GetType().Name);
        }
    }
}
