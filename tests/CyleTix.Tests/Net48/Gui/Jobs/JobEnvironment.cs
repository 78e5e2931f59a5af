using System.IO;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>A fresh data directory and the endpoint settings pointed at the vendor-services stand-in, for one
/// test; the previous values come back afterwards.</summary>
public abstract class JobEnvironment : IDisposable
{
    static readonly string[] Names =
    {
        "CYLETIX_DATA_DIR", "CYLETIX_ACTIVATION_URL", "CYLETIX_APP_UPDATE_MANIFEST_URL", "CYLETIX_UPDATE_MANIFEST_URL",
        "CYLETIX_CLOUD_LOOKUP_URL",
    };
    readonly Dictionary<string, string?> _previous = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
    protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "gui-job-" + Guid.NewGuid().ToString("N"));

    protected JobEnvironment()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", DataDir);
        VendorServices.PointEnvironment();
    }

    public virtual void Dispose()
    {
        foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
