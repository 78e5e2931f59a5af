using System.IO;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

// Persists the trial state for the Enterprise trial as JSON in the app's data directory.
public static class TrialStore
{
    private static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "enterprise-trial.json");

    public static TrialState? Load()
    {
        try { return File.Exists(Path_) ? JsonSerializer.Deserialize<TrialState>(File.ReadAllText(Path_)) : null; }
        catch { return null; }
    }

    public static void Save(TrialState s)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(Path_, JsonSerializer.Serialize(s));
        }
        catch { /* best-effort; failure ⇒ evaluator re-runs on next start */ }
    }
}
