using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using CyleTix.Updater;

namespace BrinoZo
{
    /// <summary>
    /// Background application updates. Once a minute the service reads the update helper's
    /// BackgroundPolicy (policy.json) and BackgroundState (status.json, which the GUI turns into its
    /// update notice) in Program Files\CyleTix\.update-stage. When a check is due and the service is
    /// not busy, it starts the installed helper CyleTixUpdater.exe --background, whose signature
    /// must pass first, and records the attempt and the next due time.
    /// </summary>
    internal static class ApplicationUpdateScheduler
    {
        private const int CheckIntervalMilliseconds = 60000;
        private const int HelperTimeoutMilliseconds = 30 * 60000;
        /// <summary>
        /// A policy interval below this is raised to it, so a bad policy cannot make the helper
        /// run every minute.
        /// </summary>
        internal const int MinIntervalMinutes = 5;

        private static System.Threading.Timer timer;
        private static Func<bool> busy;
        private static int running;

        internal static void Start(Func<bool> isBusy)
        {
            busy = isBusy;
            timer = new System.Threading.Timer(Tick, null, CheckIntervalMilliseconds, CheckIntervalMilliseconds);
        }

        internal static void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
        }

        /// <summary>Authenticode check of a file the service is about to start.</summary>
        internal static bool Trusted(string path)
        {
            return AuthenticodeTrust.IsValid(path);
        }

        internal static string InstallDirectory()
        {
            // ProgramW6432 points at the 64-bit Program Files even from a 32-bit process.
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyleTix");
        }

        internal static string StageDirectory()
        {
            return Path.Combine(InstallDirectory(), ".update-stage");
        }

        /// <summary>
        /// A check is due when the policy enables background updates and the stored next-check time
        /// has passed; MinValue (never checked) is due at once. A staged or scheduled install waits
        /// for the helper that owns it.
        /// </summary>
        internal static bool IsDue(BackgroundPolicy policy, BackgroundState state, DateTime nowUtc)
        {
            if (policy == null || !policy.Enabled) return false;
            if (state == null) return true;
            if (state.Status == "install_scheduled") return false;
            return nowUtc >= state.NextCheckUtc;
        }

        internal static DateTime NextCheckUtc(BackgroundPolicy policy, DateTime nowUtc)
        {
            return nowUtc.AddMinutes(Math.Max(MinIntervalMinutes, policy.IntervalMinutes));
        }

        private static void Tick(object ignored)
        {
            // One tick at a time; a helper still running keeps later ticks out.
            if (Interlocked.Exchange(ref running, 1) == 1) return;
            try
            {
                Func<bool> isBusy = busy;
                if (isBusy != null && isBusy()) return;
                string stage = StageDirectory();
                BackgroundPolicy policy = Load<BackgroundPolicy>(Path.Combine(stage, "policy.json"));
                BackgroundState state = Load<BackgroundState>(Path.Combine(stage, "status.json")) ?? new BackgroundState();
                DateTime now = DateTime.UtcNow;
                if (!IsDue(policy, state, now)) return;

                state.Status = "checking";
                state.Detail = "";
                state.UpdatedUtc = now;
                state.NextCheckUtc = NextCheckUtc(policy, now);
                state.Attempts++;
                Save(Path.Combine(stage, "status.json"), state);

                string detail = RunHelper();
                if (detail != null)
                {
                    // The helper writes its own outcome; only a helper that could not run is
                    // recorded here.
                    state.Status = "failed";
                    state.Detail = detail;
                    state.UpdatedUtc = DateTime.UtcNow;
                    Save(Path.Combine(stage, "status.json"), state);
                    CSLog.addWarningLog("Background application update not run: " + detail);
                }
            }
            catch (Exception ex) { CSLog.addWarningLog("Background application update check failed: " + ex.GetType().Name); }
            finally { Volatile.Write(ref running, 0); }
        }

        /// <summary>Runs the helper; null when it ran to its own end, else why it did not.</summary>
        private static string RunHelper()
        {
            string directory = InstallDirectory();
            string helperPath = Path.Combine(directory, "CyleTixUpdater.exe");
            if (!Trusted(helperPath) || !Trusted(Path.Combine(directory, "CyleTixUpdater.dll")))
                return "helper signature check did not pass";
            ProcessStartInfo helper = new ProcessStartInfo(helperPath, "--background");
            helper.UseShellExecute = false;
            helper.CreateNoWindow = true;
            helper.WorkingDirectory = directory;
            using (Process process = Process.Start(helper))
            {
                if (process == null) return "helper did not start";
                if (!process.WaitForExit(HelperTimeoutMilliseconds))
                {
                    process.Kill();
                    return "helper timed out";
                }
                CSLog.addInfoLog("Background application update helper exit=" + process.ExitCode);
                return null;
            }
        }

        private static T Load<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
            catch (Exception ex) { CSLog.addWarningLog("Background update file unreadable: " + Path.GetFileName(path) + " " + ex.GetType().Name); return null; }
        }

        private static void Save(string path, BackgroundState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
