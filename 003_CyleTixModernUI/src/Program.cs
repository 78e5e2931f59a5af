/*
 * Entry point for the Windows Forms antivirus client, routing a launch either to a one-shot
 * command-line mode or to the interactive window. Main tests the arguments against a fixed chain
 * of modes, and the first one that matches sets Environment.ExitCode and returns, so the order of
 * the checks decides which mode wins when several flags are given. Only when none match does it
 * take the single-instance lock, wrap the scan engine in a DeferredEngine so the window appears
 * before the engine is ready, start the real-time shield and background updaters, and run the
 * message loop. Teardown happens after Application.Run returns.
 */
using System.Runtime.InteropServices;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;
using CyleTix.Telemetry;

namespace CyleTix.ModernUI;

internal static partial class Program
{
    /// <summary>
    /// Registered as the process's explicit AppUserModelID before any window exists, so the shell
    /// groups this process's windows and notifications under one identity.
    /// </summary>
    private const string AppUserModelId = "CyleTix.TotalSecurity";

    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(nint process, uint flags);

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appId);

    /// <summary>
    /// The single-threaded apartment is required by Windows Forms and shell COM calls on the UI
    /// thread. The first checks below need an exact argument count and position, while later ones
    /// such as --self-test match a flag anywhere and ignore case.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // CLI: --vapt-master-audit <writable-output-dir> <repo-root>.
        if (args.Length == 3 && args[0] == "--vapt-master-audit")
        { Environment.ExitCode = VaptMasterAudit.Run(CreateEngine(false), args[1], args[2]).GetAwaiter().GetResult(); return; }
        // CLI: --vapt-remediate <port-PROTO-PORT|risky-ports> <apply|restore>.
        if (args.Length == 3 && args[0] == "--vapt-remediate")
        {
            // Every failure in this block, including an ArgumentException from a bad action word
            // or a FormatException from int.Parse, is written to stderr and turned into exit code
            // 1.
            try
            {
                // A single-port target is written as port-PROTO-PORT, for example port-TCP-445,
                // which splits into ["port","TCP","445"]: protocol TCP, port 445.
                if (args[1].StartsWith("port-"))
                {
                    var parts = args[1].Split('-');
                    // Anything other than exactly three dash-separated parts is rejected, so
                    // port-TCP or port-TCP-445-x throws before any change is made.
                    if (parts.Length != 3 || args[2] is not ("apply" or "restore")) throw new ArgumentException();
                    VaptRemediation.Port(parts[1], int.Parse(parts[2]), args[2] == "restore");
                }
                else if (args[1] == "risky-ports")
                {
                    // This fixed port list is applied or restored according to args[2].
                    if (args[2] is not ("apply" or "restore")) throw new ArgumentException();
                    // Each port goes through the same per-port call as the single-port form,
                    // always with TCP, and the boolean is true only for restore.
                    foreach (var port in new int[] { 135, 139, 445, 3389, 5985 }) VaptRemediation.Port("TCP", port, args[2] == "restore");
                }
                else
                {
                    if (args[2] is not ("apply" or "restore")) throw new ArgumentException();
                    // Any other target name is handed to the generic Apply with the same restore
                    // flag. It is still validated by the apply/restore check above.
                    VaptRemediation.Apply(args[1], args[2] == "restore");
                }
                // Zero is reached only when no call above threw.
                Environment.ExitCode = 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        if (args.Length == 1 && args[0] == "--edition-status")
        {
            // Prints one JSON object built from the license state of a fresh offline engine. The
            // enforce field is always true here, and no UI or telemetry is initialised first.
            var l = new OfflineScanEngine().GetLicense(); Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { edition = ProductEdition.Name, windowTitle = ProductEdition.WindowTitle, enforce = true, version = "1.0.4.1", dayCounter = l.DaysRemaining, phase = l.State.ToString() })); return;
        }
        if (args.Length == 3 && args[0] == "--audit-clean-baseline")
        { Environment.ExitCode = CleanBaselineAudit.Run(args[1], args[2]); return; }
        if (args.Length == 2 && args[0] == "--audit-vapt-suite")
        { Environment.ExitCode = VaptSmokeAudit.Run(args[1], CreateEngine(false)).GetAwaiter().GetResult(); return; }
        if (args.Length == 2 && args[0] == "--audit-security-qa")
        {
            // If any part throws, nothing is printed except the exception's type name, and the
            // exit code becomes 1. Success leaves the exit code at its default of 0.
            try { var website = LocalSecurityAudit.Website(args[1], true).GetAwaiter().GetResult(); var patches = LocalSecurityAudit.Patches(); Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { website, patches, security = LocalSecurityAudit.Run() })); } catch (Exception exception) { Console.WriteLine(exception.GetType().Name); Environment.ExitCode = 1; }
            return;
        }
        // Both flags share one handler, which receives the flag itself as its first argument to
        // choose web or DNS handling.
        if (args.Length == 2 && (args[0] == "--apply-family-web" || args[0] == "--apply-family-dns"))
        { Environment.ExitCode = FamilyWebEnforcement.Apply(args[0], args[1]); return; }
        // The TryRun helpers return true only when they recognised and handled the arguments.
        // Their out value then becomes the process exit code.
        if (EnterpriseInspectionCli.TryRun(args, out var cliExit))
        { Environment.ExitCode = cliExit; return; }
        if (LabCli.TryRun(args, out var labExit))
        { Environment.ExitCode = labExit; return; }
        // Matched anywhere in the argument list and case-insensitively, so this takes priority
        // over every later mode that shares the launch.
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = ReleaseEnforcementSelfTests.Run();
            return;
        }
        // Any failure to set the DPI mode is ignored, and startup continues with the default.
        try { Application.SetHighDpiMode(HighDpiMode.DpiUnawareGdiScaled); } catch { }
        // Elevated no-UI maintenance: re-applies the firewall policy without opening a window.
        if (args.Contains("--apply-firewall-policy", StringComparer.OrdinalIgnoreCase))
        {
            // The service may pass the full network policy as four 0/1 flags
            // (web protection, firewall, IPS, e-mail scanner).
            var pol = Environment.GetEnvironmentVariable("CYLETIX_SERVICE_NETWORK_POLICY") ?? "";
            // The policy is applied only if it is exactly four characters, each 0 or 1. For
            // example "1011" sets web protection on, firewall off, IPS on and e-mail scanner on.
            // Any other value, or none, keeps the stored settings.
            if (pol.Length == 4 && pol.All(c => c is '0' or '1'))
            {
                // Each setter runs only when the stored value differs from the requested flag, so
                // matching settings are left untouched.
                var maintStore = new NetworkProtectionStatusProvider();
                if (maintStore.WebProtectionEnabled != (pol[0] == '1')) maintStore.WebProtectionEnabled = pol[0] == '1';
                if (maintStore.FirewallEnabled != (pol[1] == '1')) maintStore.FirewallEnabled = pol[1] == '1';
                if (maintStore.IpsEnabled != (pol[2] == '1')) maintStore.IpsEnabled = pol[2] == '1';
                if (maintStore.EmailScannerEnabled != (pol[3] == '1')) maintStore.EmailScannerEnabled = pol[3] == '1';
            }
            // Exit 0 when the apply call reports success. Otherwise 3 if the provider's
            // LastPolicyApplySucceeded flag is true, and 1 if not.
            Environment.ExitCode = NetworkProtectionStatusProvider.ApplyFirewallPolicyNow() ? 0 : NetworkProtectionStatusProvider.LastPolicyApplySucceeded
                ? 3
                : 1;
            return;
        }
        if (args.Contains("--selftest-wsc", StringComparer.OrdinalIgnoreCase))
        {
            // Runs before crash telemetry is set up, so these WSC checks never report through it.
            Environment.ExitCode = WscSelfTests.Run();
            return;
        }
        if (args.Contains("--wsc-status", StringComparer.OrdinalIgnoreCase))
        {
            // Prints the probe result as JSON using the self-test serializer options, and leaves
            // the exit code at 0.
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                WscIntegration.Probe(), WscSelfTests.JsonOptions));
            return;
        }
        // Registration changes are not available in this build.
        if (args.Any(a => a is "--wsc-register" or "--wsc-heartbeat" or "--wsc-unregister"))
        {
            // Exit code 2 tells the caller that nothing was registered, refreshed or removed.
            Console.WriteLine("WSC operation unavailable: MVI SDK/ELAM/AM-PPL broker not provisioned. No registration changes made.");
            Environment.ExitCode = 2;
            return;
        }
        // Failures are swallowed, so the process still starts without a custom taskbar identity.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); } catch { }

        // Interactive runs set up crash reporting; screenshot and self-test runs
        // are marked headless instead.
        if (!args.Any(a => a.Equals("--screenshots", StringComparison.OrdinalIgnoreCase)
                        || a.Equals("--self-test", StringComparison.OrdinalIgnoreCase)
                        || a.StartsWith("--selftest", StringComparison.OrdinalIgnoreCase)
                        || a.Equals("--enginediag", StringComparison.OrdinalIgnoreCase)))
        {
            // Crash telemetry starts only for interactive and tool launches. The screenshot,
            // self-test, selftest-prefixed and engine-diagnostic flags skip it,
            // case-insensitively.
            SentryTelemetry.Initialize(typeof(Program).Assembly, CrashReporter.SendEnabled);
            // Catches exceptions thrown on the UI thread's message loop and forwards them to
            // telemetry.
            Application.ThreadException += (_, e) => SentryTelemetry.CaptureUnhandled(e.Exception, "Application.ThreadException");
            // The WSC probe waits two minutes after launch. It reports only when CyleTix is
            // registered but not enabled, and any failure is swallowed so the UI is unaffected.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Runs on a thread-pool thread, so the two-minute sleep never delays the window.
                try
                {
                    // The probe is not taken right at launch but two minutes after it.
                    Thread.Sleep(TimeSpan.FromMinutes(2));
                    var status = WscIntegration.Probe();
                    // Nothing is reported if the WSC query failed or the product is not
                    // registered.
                    if (status.QuerySucceeded && status.CyleTixRegisteredInWsc)
                    {
                        // Uses the first registered product whose display name contains the
                        // product name, ignoring case. If none matches, nothing is reported.
                        var product = status.RegisteredProducts.FirstOrDefault(p => p.DisplayName.Contains("CyleTix", StringComparison.OrdinalIgnoreCase));
                        if (product is not null && !product.IsEnabled)
                            SentryHealth.Report("wsc_not_protected", "not_enabled", extra: new Dictionary<string, string> { ["wsc_state"] = product.ProductState.ToString() });
                    }
                }
                catch { }
            });
        }
        else
        {
            // Set for this process and for any child processes it starts afterwards, so other code
            // can detect a headless QA run.
            Environment.SetEnvironmentVariable("CYLETIX_HEADLESS_QA", "1");
        }
        // Reached only after the telemetry setup above, unless a headless flag was also passed.
        if (args.Contains("--sentry-test", StringComparer.OrdinalIgnoreCase))
        {
            // Sends one diagnostic event, then exits; non-zero if it was not sent.
            Environment.ExitCode = SentryTelemetry.SendTestEvent() ? 0 : 2;
            return;
        }
        // The flag is found anywhere in the list, ignoring case, and up to three values may follow
        // it positionally.
        int reportInstallArg = Array.FindIndex(args, a => string.Equals(a, "--sentry-report-install-error", StringComparison.OrdinalIgnoreCase));
        if (reportInstallArg >= 0)
        {
            // Install-side error report: what failed, its exit code and a reason.
            string what = reportInstallArg + 1 < args.Length ? args[reportInstallArg + 1] : "post-install";
            // Missing trailing values fall back to defaults. With only
            // "--sentry-report-install-error service", what is "service", exitCode is "1" and
            // reason is empty.
            string exitCode = reportInstallArg + 2 < args.Length ? args[reportInstallArg + 2] : "1";
            string reason = reportInstallArg + 3 < args.Length ? args[reportInstallArg + 3] : "";
            // Exit 0 only if the event was sent, otherwise 2.
            Environment.ExitCode = SentryTelemetry.SendInstallErrorEvent(what, exitCode, reason) ? 0 : 2;
            return;
        }
        // Crash reporting is installed with the assembly version before the language and UI
        // configuration, and any failure is ignored.
        try { CrashReporter.Install(GetAppVersionSafe()); } catch { }
        // An explicit --lang value wins. If the flag is absent, or is the last argument with no
        // value, the saved language is used.
        L.SetLanguage(ArgValue(args, "--lang") ?? L.LoadSavedLanguage());
        // The self-test modes below run after this point, so they see the chosen language and the
        // initialised application configuration.
        ApplicationConfiguration.Initialize();
        // Matched case-sensitively with the default comparer. The flag selects the demo engine for
        // scans, screenshots and the main window.
        var demo = args.Contains("--demo");
        // From here on, each self-test mode must be the first argument. Any extra values are read
        // from the positions after it.
        if (args.Length != 0 && args[0] == "--selftest-scan")
        {
            SelfTestScan(CreateEngine(demo), args.Skip(1).ToArray());
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-shield")
        {
            // With no folder argument, the test uses a fixed folder under the user's temp
            // directory.
            SelfTestShield(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "pav-rt-test"));
            return;
        }

        if (args.Length != 0 && args[0] == "--enginediag")
        {
            // A null argument means no target was given, and EngineDiag decides what to do.
            EngineDiag(args.Length > 1 ? args[1] : null);
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-providers")
        {
            SelfTestProviders();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-scanprefs")
        {
            SelfTestScanPrefs();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-quarantine")
        {
            SelfTestQuarantine();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-quarantine-e2e")
        {
            // With no folder argument, the test uses a fixed folder under the temp directory.
            SelfTestQuarantineE2E(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "pav-quar-e2e"));
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-quarantine-diag")
        {
            // The count defaults to 5 when it is missing or not an integer. For example "x" gives
            // 5.
            SelfTestQuarantineDiag(args.Length > 1 ? args[1] : @"C:\CyleTix-Test\EICAR",
                args.Length > 2 && int.TryParse(args[2], out var n) ? n : 5);
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-defupdate")
        {
            SelfTestDefUpdate();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-quarantine-bulk")
        {
            // The item count defaults to 50 when it is missing or not an integer.
            SelfTestQuarantineBulk(args.Length > 1 && int.TryParse(args[1], out var bn) ? bn : 50);
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-cloud")
        {
            SelfTestCloud();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-cloud-truth")
        {
            SelfTestCloudTruth();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-notify")
        {
            SelfTestNotify();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-commercial-status")
        {
            SelfTestCommercialStatus();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-license")
        {
            SelfTestLicense();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-licence-ui")
        {
            SelfTestLicenceUi();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-startup-persist")
        {
            SelfTestStartupPersist();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-drive-scan")
        {
            SelfTestDriveScan();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-recursive-scan")
        {
            SelfTestRecursiveScan();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-scanrobust")
        {
            // This test sets its own exit code, unlike most self-tests here, which leave it at 0.
            Environment.ExitCode = ScanRobustnessSelfTest.Run();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-offline-licence")
        {
            SelfTestOfflineLicence();
            return;
        }

        if (args.Length != 0 && args[0] == "--import-pavlic")
        {
            // A missing path is passed as an empty string, and the importer decides how it fails.
            var r = OfflineActivation.ImportLicence(args.Length > 1 ? args[1] : "");
            // The OK/FAIL prefixes give scripts a fixed token to match on.
            Console.WriteLine(r.Ok ? "IMPORT_PAVLIC_OK " + r.Message : "IMPORT_PAVLIC_FAIL " + r.Reason + " " + r.Message);
            if (r.Ok)
            {
                var pf = LicenseStore.Load();
                // If nothing was persisted, the line shows status=null and seats 0/0 rather than
                // throwing.
                Console.WriteLine("PERSISTED status=" + (pf?.Status.ToString() ?? "null") + " masked=" + pf?.KeyMasked + " seats=" + (pf?.SeatsUsed ?? 0) + "/" + (pf?.SeatsTotal ?? 0));
            }
            Environment.ExitCode = r.Ok ? 0 : 1;
            return;
        }

        if (args.Length != 0 && args[0] == "--import-phone-code")
        {
            // The response may be given inline or as a path. If a file with that name exists, its
            // contents are used instead.
            var phoneResp = args.Length > 1 ? args[1] : "";
            if (File.Exists(phoneResp)) phoneResp = File.ReadAllText(phoneResp);
            // The optional --oai-file pair must be the third and fourth arguments. The file's
            // trimmed contents are saved to the data directory before the import call runs.
            if (args.Length > 3 && args[2] == "--oai-file" && File.Exists(args[3]))
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(Path.Combine(AppPaths.DataDir, "offline-phone-oai.txt"), File.ReadAllText(args[3]).Trim());
            }
            // Surrounding whitespace is trimmed from the response, including text read from a
            // file.
            var r = OfflineActivation.ImportPhoneResponse(phoneResp.Trim());
            Console.WriteLine(r.Ok ? "IMPORT_PHONE_OK " + r.Message : "IMPORT_PHONE_FAIL " + r.Reason + " " + r.Message);
            if (r.Ok)
            {
                var pf = LicenseStore.Load();
                Console.WriteLine("PERSISTED status=" + (pf?.Status.ToString() ?? "null") + " masked=" + pf?.KeyMasked + " seats=" + (pf?.SeatsUsed ?? 0) + "/" + (pf?.SeatsTotal ?? 0));
            }
            Environment.ExitCode = r.Ok ? 0 : 1;
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-trial")
        {
            SelfTestTrial();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-antitheft")
        {
            // The inventory is written first, so its returned path can be printed and its contents
            // echoed. A read failure only skips the echo.
            var invPath = AntiTheftInventory.WriteInventory();
            Console.WriteLine("CyleTix Anti-Theft foundation (safe, local-only):");
            Console.WriteLine("  " + new AntiTheftInventory().StatusLine());
            Console.WriteLine("  inventory: " + invPath);
            try { Console.WriteLine(File.ReadAllText(invPath)); } catch { }
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-ai")
        {
            // Async self-tests are blocked on here because Main is synchronous.
            SelfTestAi().GetAwaiter().GetResult();
            return;
        }

        if (args.Length != 0 && args[0] == "--selftest-appversion")
        {
            // Version compare/SHA/parse checks; nothing is installed.
            SelfTestAppVersion().GetAwaiter().GetResult();
            return;
        }

        if (args.Length != 0 && args[0] == "--screenshots")
        {
            // With no folder given, output goes to a "screenshots" folder relative to the working
            // directory.
            var outputDir = args.Length > 1 ? args[1] : "screenshots";
            CaptureScreenshots(CreateEngine(demo), outputDir);
            return;
        }

        // Any of these three flags, in any case, makes the window start hidden in the tray.
        var startMinimized = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
        // A tray/autostart launch does nothing when launch at startup
        // (gen.launchAtStartup) is turned off.
        if (startMinimized && !GuiLocalSettings.GetBool("gen.launchAtStartup", true))
            return;
        // The startup registry entry is resynced with the setting on each interactive launch, and
        // failures are ignored.
        try { GuiLocalSettings.SyncStartupRegistry(GuiLocalSettings.GetBool("gen.launchAtStartup", true)); } catch { }
        // Queue an Explorer scan request before handing over to an already running instance.
        var explorerRequest = ExplorerScanRequest.Parse(args);
        // A failed enqueue is ignored, and launch continues.
        if (explorerRequest is not null) { try { ExplorerScanRequest.Enqueue(explorerRequest); } catch { } }
        // Only the primary instance continues. A secondary one wakes the primary unless it was
        // itself a tray/autostart launch, then releases its handle and exits.
        var single = new SingleInstance();
        if (!single.IsPrimary)
        {
            if (!startMinimized) SingleInstance.SignalExisting();
            single.Dispose();
            return;
        }

        // Reference point for the two startup timings written to the activity log.
        var startTicks = Environment.TickCount64;
        // Pending quarantine removals are processed before the engine or shield is created, and
        // errors are ignored.
        try { new QuarantineVaultProvider().ProcessPendingRemovals(); } catch { }
        // The real engine is initialised in the background (DeferredEngine); the window is shown first.
        IScanEngine inner = demo ? new DemoScanEngine() : new OfflineScanEngine();
        // The wrapper lets the form and shield be built right away while the real engine is still
        // loading.
        var engine = new DeferredEngine(inner);
        var form = new MainForm(engine) { StartInTray = startMinimized };
        // Real-time shield hosted in the app; detections go to the window and new drives prompt a scan.
        var shield = new GuiRealtimeShield(engine, form.NotifyDetection);
        shield.DriveArrived += form.PromptDriveScan;
        // Registers the Explorer verb for the current executable, ignoring failures.
        try { ExplorerContextMenu.EnsureThisPcVerb(Application.ExecutablePath); } catch { /* best-effort */ }
        // Runs once the deferred engine is ready: it logs the delay, starts the shield, redraws
        // the active screen, and then runs Explorer scans queued before the engine was available.
        engine.Ready += () =>
        {
            try { ActivityLogProvider.Log("Info", "Startup", "Engine ready", $"{Environment.TickCount64 - startTicks} ms after launch"); } catch { }
            try { shield.Start(); } catch { }
            form.RebuildActiveScreen();
            form.RunPendingExplorerScans();
        };
        if (!demo)
        {
            // In normal mode, the shield start is attempted at once on a background task,
            // alongside engine initialisation, and again in the Ready handler.
            _ = Task.Run(() => { try { shield.Start(); } catch { } });
            // The engine is built in the background through CreateRealEngineOrNull and raises
            // Ready when done.
            engine.BeginBackgroundInit(() => CreateRealEngineOrNull());
        }
        else
        {
            // Demo has no background engine init work, so start the shield immediately.
            try { shield.Start(); } catch { }
        }
        // The tray icon is enabled before the listener starts, so a restore request has a window
        // and tray state to act on.
        form.EnableSystemTray();
        // When another launch signals, the window is restored and focused, and any Explorer scans
        // that launch queued are run.
        single.StartListener(() => { form.ForceRestoreAndFocus(); form.RunPendingExplorerScans(); });

        AppUpdateCoordinator? appUpdate = null;
        // If starting the update coordinator fails, appUpdate stays null and the null-conditional
        // dispose below skips it.
        try { appUpdate = AppUpdateCoordinator.EnsureStarted(); } catch { /* update coordinator must never block launch */ }

        // Starts the background threat-feed updater before the message loop.
        ThreatFeedUpdater.EnsureStarted();

        // Background license recheck, then the window's license display is refreshed.
        _ = Task.Run(async () => { try { await LicenseManager.RecheckAsync(GetAppVersionSafe(), L.Lang); form.RefreshLicenseUI(); } catch { } });

        try { ActivityLogProvider.Log("Info", "Startup", "Main window shown", $"{Environment.TickCount64 - startTicks} ms after launch"); } catch { }
        // Blocks until the main form closes, and teardown follows in order. The single-instance
        // lock is released last, so no second instance can become primary during shutdown.
        Application.Run(form);
        try { appUpdate?.Dispose(); } catch { /* best effort */ }
        try { shield.Dispose(); } catch { }
        single.Dispose();
    }

    /// <summary>
    /// Returns the executing assembly's version, or "0.0.0" when it is missing or reading it
    /// throws. The same fallback is used for crash reporting and the license recheck.
    /// </summary>
    private static string GetAppVersionSafe()
    {
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0"; }
        catch { return "0.0.0"; }
    }

    /// <summary>
    /// Offline checks of version comparison, hashing and formatting, followed by a live
    /// update-endpoint check that is skipped when unreachable. It prints pass/fail counts and never
    /// changes the exit code.
    /// </summary>
    private static async Task SelfTestAppVersion()
    {
        var pass = 0; var fail = 0;
        // Records each check by name, counting it as passed or failed and printing a tick or
        // cross.
        void Ok(string n, bool c) { if (c) pass++; else fail++; Console.WriteLine(c ? $"  ✔ {n}" : $"  ✘ {n}"); }
        Console.WriteLine("CyleTix app-version update selftest (no install performed):");
        Ok("older current => update", AppVersionClient.IsNewer("0.0.2", "0.0.1-foundation"));
        Ok("equal => no update", !AppVersionClient.IsNewer("0.0.1-foundation", "0.0.1-foundation"));
        Ok("newer current => no update", !AppVersionClient.IsNewer("0.0.1-foundation", "1.0.0"));
        Ok("numeric major newer", AppVersionClient.IsNewer("1.0.0", "0.9.9"));
        Ok("empty latest => no update", !AppVersionClient.IsNewer("", "0.0.1"));
        // Pre-release tags must compare by their numbers, so rc23 outranks rc22 and not the other
        // way round.
        Ok("qa rc23 > rc22", AppVersionClient.IsNewer("1.0.0-qa-rc23", "1.0.0-qa-rc22"));
        Ok("qa rc22 not > rc23", !AppVersionClient.IsNewer("1.0.0-qa-rc22", "1.0.0-qa-rc23"));
        Ok("numeric 1.0.0.23 > 1.0.0.22", AppVersionClient.IsNewer("1.0.0.23", "1.0.0.22"));
        // The old foundation build must not count as newer than a qa build.
        Ok("stale foundation not newer than qa22", !AppVersionClient.IsNewer("0.0.1-foundation", "1.0.0-qa-rc22"));
        // SHA-256 of a temporary file — must be 64 hex.
        var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pav-appver-" + Guid.NewGuid().ToString("N")[..8] + ".bin");
        // The random name keeps concurrent runs apart, and the file is deleted after hashing, with
        // delete errors ignored.
        System.IO.File.WriteAllText(tempFile, "cyletix-appversion-selftest");
        var sha = AppVersionClient.Sha256File(tempFile);
        Ok("sha256 is 64 hex", sha.Length == 64);
        Ok("sha match accepts", string.Equals(sha, AppVersionClient.Sha256File(tempFile), StringComparison.OrdinalIgnoreCase));
        // A hash of all zeros stands for a mismatching expected value that must never equal the
        // real one.
        Ok("sha mismatch blocked", !string.Equals(sha, new string('0', 64), StringComparison.OrdinalIgnoreCase));
        try { System.IO.File.Delete(tempFile); } catch { }
        Ok("short sha = 12", AppVersionClient.ShortSha("abcdef0123456789").Length == 12);
        Ok("size MB formats", AppVersionClient.SizeMb(149_873_701).Contains("MB"));
        // Network tolerance: a 1 ms timeout yields Reachable=false and never throws.
        var live = await new AppVersionClient().CheckAsync(new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMilliseconds(1) });
        Ok("bad network => not reachable", !live.Reachable);
        // Live read-only check of the update endpoint (skipped when unreachable).
        var liveR = await new AppVersionClient("1.0.4.1").CheckAsync();
        if (liveR.Reachable)
        {
            Ok("live latest non-empty", liveR.LatestVersion.Length > 0);
            // Compares the live latest version with this build's own version string, expecting no
            // update to be offered.
            Ok("current build up-to-date", !new AppVersionClient("1.0.4.1").ShouldOfferUpdate(liveR));
            // A client reporting 0.0.0 must be offered an update whenever the endpoint is
            // reachable.
            var oldR = await new AppVersionClient("0.0.0", "0.0.0").CheckAsync();
            Ok("old client => update offered", oldR.Reachable && new AppVersionClient("0.0.0", "0.0.0").ShouldOfferUpdate(oldR));
        }
        else Console.WriteLine("  (live app-version endpoint unreachable — live checks skipped; offline OK)");
        Console.WriteLine($"app-version selftest: {pass} passed, {fail} failed");
    }

    /// <summary>
    /// Returns the argument that follows an exact, case-sensitive key. For example ["--lang","de"]
    /// gives "de", while a missing key or a key in last position gives null.
    /// </summary>
    private static string? ArgValue(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
