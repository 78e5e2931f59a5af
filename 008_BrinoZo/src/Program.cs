/*
 * Serves as the entry point of the service executable. Main first handles one-shot command-line
 * modes (fresh policy initialization, telemetry gate, test event, install-error report): each sets
 * Environment.ExitCode and returns. Without one of those switches, it builds the BrinoZo service
 * and passes it to ServiceBase.Run. The policy-initialization mode is checked before telemetry
 * starts; every other path initializes telemetry first. StartupTrace appends progress markers to a
 * log under ProgramData\CyleTix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using CyleTix.Telemetry;

namespace BrinoZo
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // This mode needs exactly two arguments, with the switch first and matched by case. It
            // exits with 0 on success and 5 on any exception.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--initialize-fresh-policy",
                    StringComparison.Ordinal))
            {
                try
                {
                    SettingsRepairGate.InitializeFreshInstallation(args[1]);
                    Environment.ExitCode = 0;
                }
                catch
                {
                    Environment.ExitCode = 5;
                }
                return;
            }
            StartupTrace("main");
            CyleTix.Telemetry.SentryTelemetry.Initialize(
                Assembly.GetExecutingAssembly(), false);
            StartupTrace("telemetry-ready");
            // The telemetry switches below are matched anywhere in the argument list and without
            // regard to case.
            int sentryGateArg = args == null ? -1 :
                Array.FindIndex(args, a => string.Equals(
                    a, "--sentry-gate", StringComparison.OrdinalIgnoreCase));
            if (sentryGateArg >= 0)
            {
                Environment.ExitCode = CyleTix.Telemetry.SentryHealth.RunGateCommand(args, sentryGateArg);
                return;
            }
            if (args != null && Array.Exists(args,
                a => string.Equals(a, "--sentry-test", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = CyleTix.Telemetry.SentryTelemetry.SendTestEvent() ? 0 : 2;
                return;
            }
            int installerArg = args == null ? -1 : Array.FindIndex(args,
                a => string.Equals(a, "--sentry-report-install-error",
                    StringComparison.OrdinalIgnoreCase));
            if (installerArg >= 0)
            {
                // The values are read by position after the switch, with defaults. For example, a
                // bare "--sentry-report-install-error" reports phase "post-install", exit "1" and
                // an empty message.
                string phase = installerArg + 1 < args.Length ? args[installerArg + 1] : "post-install";
                string exit = installerArg + 2 < args.Length ? args[installerArg + 2] : "1";
                string message = installerArg + 3 < args.Length ? args[installerArg + 3] : "";
                Environment.ExitCode = CyleTix.Telemetry.SentryTelemetry.SendInstallErrorEvent(phase, exit, message) ? 0 : 2;
                return;
            }
            BrinoZo service = new BrinoZo();
            StartupTrace("constructed");
            ServiceBase.Run(new ServiceBase[] { service });
        }

        /// <summary>
        /// Appends one line of the form "&lt;UTC ISO time&gt; pid=&lt;id&gt; &lt;stage&gt;" to the
        /// log. The write happens only after the settings readiness check and the ACL checks on the
        /// directory and any existing log file pass. Every exception is swallowed, so tracing can
        /// never stop startup.
        /// </summary>
        internal static void StartupTrace(string stage)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "CyleTix",
                    "service-startup.log");
                string directory = Path.GetDirectoryName(path);
                SettingsRepairGate.RequireReady(
                    Path.Combine(directory, "Settings.xml"));
                using (SettingsFileBoundary.PinDirectory(directory, false))
                {
                    SettingsFileBoundary.RequirePrivilegedPolicyAcl(
                        directory, true, false);
                    // An existing log is pinned and its ACL checked before the append. A missing
                    // one is created by AppendAllText inside the pinned directory.
                    if (File.Exists(path))
                    {
                        using (var anchor = SettingsFileBoundary.PinDirectory(
                            directory, false))
                        {
                            anchor.PinFile(path);
                            SettingsFileBoundary.RequirePrivilegedPolicyAcl(
                                path, false, false);
                        }
                    }
                    File.AppendAllText(path, DateTime.UtcNow.ToString("O") +
                        " pid=" + Process.GetCurrentProcess().Id.ToString() +
                        " " + stage + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the service, then polls the static stop flag about once per millisecond, and
        /// calls stopService once the flag is set.
        /// </summary>
        private static void ThreadProcedure()
        {
            BrinoZo.startService();

            // Just wait until service stop is requested.
            while (!BrinoZo.bServiceStopRequest)
            {
                Thread.Sleep(1);
            }

            BrinoZo.stopService();
        }
    }
}
