/*
 * Periodically decides whether the firewall policy must be reapplied and, when it must, runs a
 * signature-checked external helper with the current policy. Start loads the saved policy from the
 * 64-bit HKLM view and then starts two timers. One timer drives Tick every minute. The other
 * rewrites the product registration values and warns about checks that run too long. Set saves a
 * new policy and forces an immediate check, and the running flag stops checks from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace BrinoZo
{
    internal static class NetworkPolicyScheduler
    {
        /// <summary>
        /// This one-minute period is shared by both timers and by the reschedule in Set.
        /// </summary>
        private const int CheckIntervalMilliseconds = 60000;
        /// <summary>
        /// The helper may block a check for at most two minutes before it is killed.
        /// </summary>
        private const int HelperTimeoutMilliseconds = 120000;

        /// <summary>
        /// Monotonic time base for the gate and the stuck detector, so wall-clock changes do not
        /// affect them.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly NetworkPolicyGate Gate = new NetworkPolicyGate();
        private static readonly NetworkIndicatorTracker Indicators = new NetworkIndicatorTracker();
        private static NetworkPolicyInputs inputs;
        private static System.Threading.Timer timer;
        private static System.Threading.Timer registrationTimer;
        private static long tickStartedTicks;
        private static long stuckLoggedTicks;
        /// <summary>
        /// Holds the stage Tick is in, and ReportIfStuck reads it from the other timer's thread.
        /// </summary>
        private static volatile string tickStep = "idle";
        /// <summary>
        /// Default used when the registry holds no valid stored policy.
        /// </summary>
        private static string policy = "1111";
        /// <summary>
        /// Set to 1 while a Tick runs and 0 otherwise, swapped atomically so a callback that fires
        /// during a long check returns at once.
        /// </summary>
        private static int running;

        internal static void Start()
        {
            // The inputs and the restored policy must be in place before the timers start, because
            // the first Tick reads both.
            inputs = new NetworkPolicyInputs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "Definitions"),
                Path.Combine(HelperDataDirectory(), "gui-settings.json"));
            RestorePolicy();
            // The first check runs after 1 second and the first registration refresh after 5
            // seconds, then each repeats every minute.
            timer = new System.Threading.Timer(Tick, null, 1000, CheckIntervalMilliseconds);
            registrationTimer = new System.Threading.Timer(delegate { RefreshRegistration(true); ReportIfStuck(); }, null, 5000, CheckIntervalMilliseconds);
        }

        internal static void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
            if (registrationTimer != null) registrationTimer.Dispose();
            registrationTimer = null;
        }

        /// <summary>
        /// Warns only if the current check started at least 5 minutes ago and the last warning is
        /// at least 10 minutes old. Because stuckLoggedTicks starts at 0, nothing is logged before
        /// 10 minutes of uptime. For example, a check started at minute 2 and still running at
        /// minute 10 gives 8 and 10, so it is logged.
        /// </summary>
        private static void ReportIfStuck()
        {
            if (Volatile.Read(ref running) == 0) return;
            long now = Clock.Elapsed.Ticks;
            if (now - Interlocked.Read(ref tickStartedTicks) < TimeSpan.FromMinutes(5).Ticks
                || now - Interlocked.Read(ref stuckLoggedTicks) < TimeSpan.FromMinutes(10).Ticks) return;
            Interlocked.Exchange(ref stuckLoggedTicks, now);
            CSLog.addWarningLog("Network policy check still running at step " + tickStep);
        }

        internal static void Set(string value)
        {
            // Invalid or unchanged values are ignored. If a check is already running, the forced
            // tick below returns at once and the new value is used on the next period.
            if (!NetworkPolicyGate.IsValidPolicy(value) || value == Volatile.Read(ref policy)) return;
            Volatile.Write(ref policy, value);
            SavePolicy(value);
            if (timer != null) timer.Change(0, CheckIntervalMilliseconds);
        }

        private static void Tick(object state)
        {
            if (Interlocked.Exchange(ref running, 1) != 0) return;
            Interlocked.Exchange(ref tickStartedTicks, Clock.Elapsed.Ticks);
            try
            {
                // The policy is read once so every step of this check uses the same value, even if
                // Set changes it meanwhile.
                string current = Volatile.Read(ref policy);
                tickStep = "input-hash";
                string inputHash = inputs.InputHash(current);
                tickStep = "probes";
                // Dynamic state is gathered only when the gate asks for it, and an empty string is
                // passed otherwise. A null reason means nothing has to be applied.
                string reason = Gate.Decide(Clock.Elapsed, inputHash,
                    Gate.NeedsDynamicState ? DynamicState(current) : "");
                if (reason == null) return;
                bool applied = false;
                tickStep = "helper";
                try
                {
                    // Helper exceptions are caught here so the attempt is still recorded as a
                    // failure below.
                    applied = RunHelper(current, reason);
                }
                catch (Exception ex)
                {
                    CSLog.addWarningLog("Network policy apply failed: " + ex.GetType().Name);
                }
                tickStep = "record";
                // DynamicState is sampled again after the helper has run, so the recorded state
                // includes any rule changes the helper made.
                if (applied) Gate.RecordSuccess(Clock.Elapsed, inputHash, DynamicState(current));
                else Gate.RecordFailure(Clock.Elapsed, inputHash, NetworkPolicyProbes.AnyOwnedRuleMissing(), DynamicState(current));
            }
            catch (Exception ex)
            {
                CSLog.addWarningLog("Network policy check failed: " + ex.GetType().Name);
            }
            finally
            {
                tickStep = "idle";
                Interlocked.Exchange(ref running, 0);
            }
        }

        /// <summary>
        /// The result is the indicator signature and the firewall rule digest joined by "#". Probe
        /// failures are logged and swallowed, so a signature is still built from what the tracker
        /// holds. Exceptions from FirewallRuleDigest reach Tick's outer catch.
        /// </summary>
        private static string DynamicState(string current)
        {
            TimeSpan now = Clock.Elapsed;
            try
            {
                Indicators.Observe(now, NetworkPolicyProbes.RemoteAddressesOnPorts(inputs.BlockedPorts(current)));
                // DNS cache hosts that match the feed are observed, prefixed with "dns:", only
                // when the policy's first character is '1'.
                if (current[0] == '1') Indicators.Observe(now, inputs.FeedMatches(NetworkPolicyProbes.DnsCacheHosts()).Select(host => "dns:" + host));
            }
            catch (Exception ex) { CSLog.addWarningLog("Network indicator probe failed: " + ex.GetType().Name); }

            return Indicators.Signature(now) + "#" + NetworkPolicyProbes.FirewallRuleDigest();
        }

        private static bool RunHelper(string current, string reason)
        {
            // ProgramW6432 names the 64-bit Program Files folder even from a 32-bit process, and
            // ProgramFiles is the fallback.
            string directory = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyleTix");
            string helperPath = Path.Combine(directory, "RalleRio.exe");
            // Both the executable and its DLL must pass ApplicationUpdateScheduler.Trusted, or no
            // process is started and the attempt counts as failed.
            if (!ApplicationUpdateScheduler.Trusted(helperPath) || !ApplicationUpdateScheduler.Trusted(Path.Combine(directory, "RalleRio.dll")))
            {
                CSLog.addWarningLog("Network policy helper not started: signature check did not pass reason=" + reason);
                return false;
            }
            ProcessStartInfo helper = new ProcessStartInfo(helperPath, "--apply-firewall-policy");
            helper.UseShellExecute = false;
            helper.CreateNoWindow = true;
            helper.WorkingDirectory = directory;
            // The policy reaches the helper through an environment variable, not through its
            // arguments.
            helper.EnvironmentVariables["CYLETIX_SERVICE_NETWORK_POLICY"] = current;
            using (Process process = Process.Start(helper))
            {
                if (process == null) return false;
                // On timeout the process is killed and the run counts as failed. Otherwise the
                // exit code is logged and NetworkPolicyGate.IsApplied turns it into success or
                // failure.
                if (!process.WaitForExit(HelperTimeoutMilliseconds))
                {
                    process.Kill();
                    CSLog.addWarningLog("Network policy helper timed out");
                    return false;
                }
                CSLog.addInfoLog("Network policy apply reason=" + reason + " exit=" + process.ExitCode);
                return NetworkPolicyGate.IsApplied(process.ExitCode);
            }
        }

        /// <summary>
        /// CYLETIX_DATA_DIR, made absolute, overrides the default path.
        /// </summary>
        private static string HelperDataDirectory()
        {
            string configured = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
            if (!string.IsNullOrEmpty(configured)) return Path.GetFullPath(configured);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // When a 32-bit process runs on 64-bit Windows, a system32 segment is changed to
            // Sysnative so that file-system redirection does not send the path to the 32-bit
            // system folder.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                appData = appData.Replace("\\system32\\", "\\Sysnative\\").Replace("\\System32\\", "\\Sysnative\\");
            return Path.Combine(appData, "CyleTix");
        }

        private static void RestorePolicy()
        {
            try
            {
                // The 64-bit registry view makes 32-bit and 64-bit builds read the same key. A
                // missing key or an invalid value keeps the default "1111".
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\CyleTix"))
                {
                    string stored = key == null ? null : key.GetValue("NetworkPolicy") as string;
                    if (NetworkPolicyGate.IsValidPolicy(stored)) Volatile.Write(ref policy, stored);
                }
            }
            catch (Exception ex) { CSLog.addWarningLog("Network policy restore failed: " + ex.GetType().Name); }
        }

        private static void SavePolicy(string value)
        {
            try
            {
                // CreateSubKey creates the key if it does not exist yet. Failures are only logged,
                // so the in-memory policy still changes.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.CreateSubKey(@"SOFTWARE\CyleTix"))
                    key.SetValue("NetworkPolicy", value);
            }
            catch (Exception ex) { CSLog.addWarningLog("Network policy save failed: " + ex.GetType().Name); }
        }

        internal static void RefreshRegistration(bool serviceRunning)
        {
            try
            {
                // RealTimeProtectionEnabled is 1 only when the service is running,
                // BrinoZo.RealTimeProtectionRunning is true and the engine status is 1.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.CreateSubKey(@"SOFTWARE\CyleTix"))
                {
                    SetIfChanged(key, "ProductName", "CyleTix Total Security", RegistryValueKind.String);
                    SetIfChanged(key, "Publisher", "CyleTix Private Limited", RegistryValueKind.String);
                    string productVersion = typeof(NetworkPolicyScheduler).Assembly.GetName().Version.ToString(4);
                    SetIfChanged(key, "Version", productVersion, RegistryValueKind.String);
                    SetIfChanged(key, "FileVersion", productVersion, RegistryValueKind.String);
                    // The trailing separator is trimmed first so GetDirectoryName returns the
                    // parent folder. For example, "C:\X\bin\" becomes "C:\X\bin" and then "C:\X".
                    SetIfChanged(key, "InstallDir", Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)), RegistryValueKind.String);
                    SetIfChanged(key, "ServiceRunning", serviceRunning ? 1 : 0, RegistryValueKind.DWord);
                    SetIfChanged(key, "RealTimeProtectionEnabled", serviceRunning && BrinoZo.RealTimeProtectionRunning
                        && CSEngineHost.getStatus() == 1 ? 1 : 0, RegistryValueKind.DWord);
                    SetIfChanged(key, "DefinitionsVersion", CSSettings.PavBaseVersion, RegistryValueKind.String);
                    SetIfChanged(key, "DefinitionsTimestamp", CSSettings.UpdateLast, RegistryValueKind.String);
                    // The count is boxed as a long so it compares equal to the long that a stored
                    // QWord reads back as.
                    SetIfChanged(key, "SignatureCount", (long)CSEngineHost.getSignatureCount(), RegistryValueKind.QWord);
                }
            }
            catch (Exception ex) { CSLog.addWarningLog("Product registration refresh failed: " + ex.GetType().Name); }
        }

        private static void SetIfChanged(RegistryKey key, string name, object value, RegistryValueKind kind)
        {
            // object.Equals on the boxed values skips rewriting unchanged values every minute. A
            // type mismatch, such as int against long, counts as a change.
            if (!object.Equals(key.GetValue(name), value)) key.SetValue(name, value, kind);
        }
    }
}
