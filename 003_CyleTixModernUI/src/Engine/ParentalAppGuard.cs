/*
 * During study time set in the saved family policy, ends processes in the current user session
 * whose executable is one of the policy's listed applications that pass AllowedTarget. A timer
 * drives polling, and each tick reloads the policy, so edits take effect without restarting the
 * guard.
 */
using System.Diagnostics;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Blocks only explicitly chosen executable files in this user's own profile
/// during enabled study hours. It never targets security vendors or whole
/// system folders.
/// </summary>
internal sealed class ParentalAppGuard : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private int _running;

    /// <summary>
    /// First poll after 10 seconds, then every 5 seconds.
    /// </summary>
    public ParentalAppGuard() => _timer=new System.Threading.Timer(_=>Poll(),null,TimeSpan.FromSeconds(10),TimeSpan.FromSeconds(5));

    internal static bool AllowedTarget(string path)
    {
        var full=Path.GetFullPath(path);
        // The trailing separator stops a sibling folder whose name only starts with the profile
        // name from passing the prefix test.
        var profile=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        return full.StartsWith(profile,StringComparison.OrdinalIgnoreCase) && Path.GetExtension(full).Equals(".exe",StringComparison.OrdinalIgnoreCase) &&
            !full.Contains("CyleTix",StringComparison.OrdinalIgnoreCase) && !full.Contains("Security",StringComparison.OrdinalIgnoreCase) &&
            !full.Contains("Defender",StringComparison.OrdinalIgnoreCase);
    }

    private void Poll()
    {
        // Skips a tick while the previous poll is still running, since timer callbacks can
        // overlap.
        if (Interlocked.Exchange(ref _running,1)!=0) return;
        try
        {
            var policy=ParentalControlPolicy.Load(); if(!policy.IsStudyTime(DateTime.Now)) return;
            var allowed=policy.Applications.Where(AllowedTarget).ToHashSet(StringComparer.OrdinalIgnoreCase);
            using var current=Process.GetCurrentProcess();
            foreach (var process in Process.GetProcesses())
                using(process) { try { if(process.Id!=current.Id && process.SessionId==current.SessionId && process.SessionId!=0 && allowed.Contains(process.MainModule?.FileName??""))process.Kill(); } catch { } }
        } catch { } finally { Volatile.Write(ref _running,0); }
    }

    public void Dispose() => _timer.Dispose();
}
