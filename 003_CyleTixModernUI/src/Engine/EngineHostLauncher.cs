using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Locates and starts CyleTixEngineHost.exe with the engine directory, so the
/// client works without manual environment variables. Resolution order: the
/// CYLETIX_ENGINE_DIR env var, then common app-relative locations, then the
/// ProgramData install, then by walking up from the app folder looking for a PAV1 engine.
/// </summary>
public static class EngineHostLauncher
{
    /// <summary>
    /// The per-session pipe (one engine host per GUI session, isolated from the
    /// service host).
    /// </summary>
    public static string DefaultPipe => "CyleTix.EngineHost.GUI." + Environment.ProcessId;

    /// <summary>
    /// Matched by image name, so KillStrayHosts reaches every instance on the machine, not only the
    /// one this client started.
    /// </summary>
    const string HostProcessName = "CyleTixEngineHost";
    /// <summary>
    /// Only a host started by EnsureRunning is stored here; ForceRestartOwnedHost acts on this
    /// reference alone and never on a shared host.
    /// </summary>
    static Process? _ownedHost;

    /// <summary>Why the host failed to start on this machine (surfaced in diagnostics/UI).</summary>
    public static string? LastStartError { get; set; }

    /// <summary>True only when the directory has the PAV1 runtime (pav.set + engine .pav
    /// files).</summary>
    public static bool HasEngineRuntime(string dir)
        => HasEngine(dir) && !string.IsNullOrWhiteSpace(dir)
           && File.Exists(Path.Combine(dir, "pav.set"))
           && SafeCount(dir, "*.pav") > 0;

    /// <summary>True when this client already has its own engine host running.</summary>
    public static bool IsHostRunning()
    {
        // HasExited can throw when the process handle is no longer usable; that case is reported
        // as not running.
        try { var p = _ownedHost; return p != null && !p.HasExited; } catch { return false; }
    }

    public static string? ResolveEngineDir()
    {
        var env = Environment.GetEnvironmentVariable("CYLETIX_ENGINE_DIR");
        // The override is used only when it already holds at least one .pav file; otherwise the
        // search falls through to the app-relative locations.
        if (HasEngine(env)) return Path.GetFullPath(env!);

        var start = AppContext.BaseDirectory;
        string[] candidates =
        {
            @"engine",                 // PublishGui layout: app root/engine
            @"engine\runtime",
            @"..\engine",
            @"..\harness\engine-rt",
            @"harness\engine-rt",
        };
        // Order matters: the first candidate holding a .pav file wins, so an engine beside the app
        // shadows the ProgramData install.
        foreach (var c in candidates)
        {
            var p = Path.GetFullPath(Path.Combine(start, c));
            if (HasEngine(p)) return p;
        }
        // An elevated (service) install keeps the engine under ProgramData.
        var pd = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "CyleTix", "engine");
        if (HasEngine(pd)) return pd;

        // Walk up from the app directory looking for an engine directory.
        return WalkParentsForEngine(start);
    }

    public static string? ResolveEngineHostExe()
    {
        var env = Environment.GetEnvironmentVariable("CYLETIX_ENGINEHOST_EXE");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return Path.GetFullPath(env);

        var start = AppContext.BaseDirectory;
        string[] candidates =
        {
            @"engine-host\CyleTixEngineHost.exe",
            @"..\engine-host\CyleTixEngineHost.exe",
            @"CyleTixEngineHost.exe",
            @"..\CyleTixEngineHost\CyleTixEngineHost.exe",
        };
        foreach (var c in candidates)
        {
            var p = Path.GetFullPath(Path.Combine(start, c));
            if (File.Exists(p)) return p;
        }
        return WalkParentsForEngineHost(start);
    }

    static string? WalkParentsForEngine(string startDir)
    {
        try
        {
            var dir = startDir;
            // At most ten levels up; GetParent returns null at the drive root, which ends the loop
            // early.
            for (int i = 0; i < 10 && !string.IsNullOrEmpty(dir); i++)
            {
                // At each level harness\engine-rt is tried before engine\runtime and engine, so
                // the more specific layout wins.
                string[] rels = { "harness\\engine-rt", "engine\\runtime", "engine" };
                foreach (var rel in rels)
                {
                    var candidate = Path.Combine(dir, rel);
                    if (HasEngine(candidate)) return Path.GetFullPath(candidate);
                }
                dir = Directory.GetParent(dir)?.FullName;
            }
        }
        catch { }
        return null;
    }

    static string? WalkParentsForEngineHost(string startDir)
    {
        try
        {
            var dir = startDir;
            // Same ten-level bound as the engine walk; only the two build output layouts are
            // probed here.
            for (int i = 0; i < 10 && !string.IsNullOrEmpty(dir); i++)
            {
                string[] rels = {
                    @"engine-host\CyleTixEngineHost\bin\Release\net10.0\win-x86\CyleTixEngineHost.exe",
                    @"engine-host\CyleTixEngineHost\bin\x86\Release\net10.0\win-x86\CyleTixEngineHost.exe"
                };
                foreach (var rel in rels)
                {
                    var candidate = Path.Combine(dir, rel);
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
                dir = Directory.GetParent(dir)?.FullName;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A directory counts as an engine only when it holds a .pav file; an unreadable directory
    /// counts as zero and fails.
    /// </summary>
    static bool HasEngine(string? dir) => !string.IsNullOrWhiteSpace(dir)
                                          && Directory.Exists(dir) && SafeCount(dir!, "*.pav") > 0;

    /// <summary>True when the engine dir exists and can be written.</summary>
    public static bool IsDirWritable(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        try
        {
            // A random name keeps concurrent probes from colliding and leaves no existing file
            // touched.
            var test = Path.Combine(dir, "._w_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The engine dir as-is.</summary>
    public static string? EnsureWritableEngineDir(string? dir) => dir;

    static int SafeCount(string dir, string pattern)
    {
        try { return Directory.GetFiles(dir, pattern).Length; } catch { return 0; }
    }

    /// <summary>Terminate all CyleTixEngineHost instances, unless the managed
    /// service ("BrinoZo") is running, in which case nothing is killed.</summary>
    public static void KillStrayHosts()
    {
        try
        {
            // If the managed service is running, its host is master — leave it alone.
            try
            {
                using var sc = new System.ServiceProcess.ServiceController("BrinoZo");
                // With the service running, its host stays up and no process is killed, owned or
                // not.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running) return;
            }
            catch { /* no service */ }

            foreach (var p in Process.GetProcessesByName(HostProcessName))
            {
                // Each kill waits at most 2 s; a failure on one process does not stop the loop.
                try { p.Kill(); p.WaitForExit(2000); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Relaunch the owned engine host against its pipe: terminate it if still running,
    /// then start a fresh owned host. It never kills an external service/shared host.
    /// </summary>
    public static bool ForceRestartOwnedHost(string pipe, string? engineDir, out string detail)
    {
        detail = "";
        try
        {
            var p = _ownedHost;
            if (p == null) { detail = "no owned host to restart (not killing a shared/service host)"; return false; }
            try
            {
                // Waits up to 5 s for exit so the new host does not start while the old one still
                // holds the pipe.
                if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
            // Cleared even if the kill failed, so EnsureRunning below always tries a fresh start
            // rather than reporting "already running".
            _ownedHost = null;
            return EnsureRunning(pipe, engineDir, out detail);
        }
        catch (System.Exception e) { detail = "restart error: " + e.Message; return false; }
    }

    /// <summary>Start an owned CyleTixEngineHost against the pipe if one is not
    /// already running. Returns true when a host is available (already running
    /// or freshly started). Idempotent.</summary>
    public static bool EnsureRunning(string pipe, string? engineDir, out string detail)
    {
        detail = "";
        try
        {
            // Only the owned host counts; a host started by the service or another client does not
            // satisfy this check.
            if (IsHostRunning()) { detail = "already running"; return true; }

            var exe = ResolveEngineHostExe();
            if (exe == null) { detail = "EngineHost exe not found"; return false; }

            // Only the presence of a .pav file is checked here, not pav.set as in
            // HasEngineRuntime.
            if (string.IsNullOrWhiteSpace(engineDir) || !HasEngine(engineDir))
            { detail = "engine runtime (PAV1 databases) not found"; return false; }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = engineDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // ArgumentList quotes each argument, so a pipe name with spaces stays one argument.
            psi.ArgumentList.Add("--pipe");
            psi.ArgumentList.Add(pipe);

            var p = Process.Start(psi);
            _ownedHost = p;
            // Ties the host lifetime to the owning GUI process: on exit, send the
            // ordered shutdown over the pipe instead of terminating the host.
            if (p != null)
            {
                // One handler is added per successful start, so repeated restarts add several
                // shutdown handlers, each trying the same pipe with a 500 ms connect.
                Application.ApplicationExit += (_, _) =>
                {
                    try
                    {
                        using var ps = new global::CyleTix.Adapter.PavServiceClient(pipe);
                        if (ps.Connect(500)) ps.Shutdown();
                    }
                    catch { }
                };
            }
            detail = p != null ? $"started pid={p.Id}" : ("Process.Start returned null");
            return p != null;
        }
        catch (System.Exception e) { detail = "launch error: " + e.Message; return false; }
    }
}
