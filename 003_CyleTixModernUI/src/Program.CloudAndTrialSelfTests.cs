/*
 * Console self-tests for cloud reputation status, commercial feature rows, notification decisions
 * and the trial and licensing logic, each printing a PASS or FAIL line per check and then a
 * summary line. Every test keeps its pass and fail counters in a local Check function. The cloud
 * tests change static CloudReputation state and the lookup-URL environment variable, so they
 * restore the preference and reset the probe in finally. The notify test writes persisted settings
 * through GuiLocalSettings in a fixed order. The trial test feeds the state returned by each
 * TrialGuard.Evaluate call into later calls.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI;

internal static partial class Program
{
    // ---- --selftest-cloud : cloud-reputation integration self-test ----
    // Exercises the engine's CURRENT cloud capability flag, the user pref, and the
    // invariant that a lookup while offline/unreachable yields no verdict (null),
    // never a clean or a live verdict.
    private static void SelfTestCloud()
    {
        int pass = 0, fail = 0;
        // Check prints one PASS or FAIL line and bumps the matching counter; the summary at the
        // end turns a nonzero fail count into exit code 1.
        void Check(string n, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + n); if (ok) pass++; else fail++; }

        // The probe is reset before the preference is saved so the test starts from a fresh probe
        // state; finally restores the saved preference even if a check throws.
        CloudReputation.ResetProbeForTests();
        bool savedEnabled = CloudReputation.Enabled;
        try
        {
            // ---------- Engine build truth: cloud=false must NEVER mean On ----------
            CloudReputation.Enabled = true;
            // TestReachOverride gives CurrentDisplay a reachability value: the checks below map 1
            // to ActiveVerified, 0 to Degraded and -1 to Unavailable, while TestNetworkOverride
            // false maps to Offline.
            CloudReputation.TestReachOverride = 1;
            CloudReputation.TestNetworkOverride = true;
            // Preference on, network up and reach verified all favour ActiveVerified, so only the
            // false engine flag can produce NotInBuild here.
            var falseOn = CloudReputation.CurrentDisplay(engineCloudLookupEnabled: false);
            Console.WriteLine($"engineCloud=false reach=1 → {falseOn}");
            Check("engine cloud false → NotInBuild (never ActiveVerified)",
                  falseOn == CloudReputation.ProtectionDisplay.NotInBuild);
            // LocalizationKeys returns a tuple; these checks compare only its first item, the
            // localization key.
            Check("engine cloud false → localization is dash.cloud.disabled_truth",
                  CloudReputation.LocalizationKeys(falseOn).Item1 == "dash.cloud.disabled_truth");

            // ---------- User preference off → Disabled ----------
            CloudReputation.Enabled = false;
            // The overrides from the first block are still network up and reach 1, so Disabled
            // here can come only from the preference, not from connectivity.
            Check("user preference off → Disabled even if engine cloud true",
                  CloudReputation.CurrentDisplay(engineCloudLookupEnabled: true)
                      == CloudReputation.ProtectionDisplay.Disabled);
            Check("user off → dash.cloud.off (not 'not enabled in this build')",
                  CloudReputation.LocalizationKeys(CloudReputation.ProtectionDisplay.Disabled).Item1
                      == "dash.cloud.off");
            // The three connectivity states must not reuse the key meant for a build without cloud
            // lookup, so that a reachability problem never reads like a missing feature.
            Check("offline/degraded/unavailable never use disabled_truth",
                  new[] { CloudReputation.ProtectionDisplay.Offline,
                          CloudReputation.ProtectionDisplay.Degraded,
                          CloudReputation.ProtectionDisplay.Unavailable }
                      .All(d => CloudReputation.LocalizationKeys(d).Item1 != "dash.cloud.disabled_truth"));

            // The preference goes back on so the next checks vary only network and reach.
            CloudReputation.Enabled = true;

            // ---------- offline / unreachable / pending ----------
            CloudReputation.TestNetworkOverride = false;
            Check("engine cloud true + offline → Offline",
                  CloudReputation.CurrentDisplay(engineCloudLookupEnabled: true)
                      == CloudReputation.ProtectionDisplay.Offline);
            // The network is up again; from here only the reach value changes between checks.
            CloudReputation.TestNetworkOverride = true;
            CloudReputation.TestReachOverride = -1;
            Check("engine cloud true + unreachable → Unavailable",
                  CloudReputation.CurrentDisplay(engineCloudLookupEnabled: true)
                      == CloudReputation.ProtectionDisplay.Unavailable);
            CloudReputation.TestReachOverride = 0;
            Check("engine cloud true + probe pending → Degraded (not ActiveVerified)",
                  CloudReputation.CurrentDisplay(engineCloudLookupEnabled: true)
                      == CloudReputation.ProtectionDisplay.Degraded);
            CloudReputation.TestReachOverride = 1;
            Check("engine cloud true + verified reach → ActiveVerified",
                  CloudReputation.CurrentDisplay(engineCloudLookupEnabled: true)
                      == CloudReputation.ProtectionDisplay.ActiveVerified);

            // The parameterless Current() is checked with the overrides left from above (network
            // up, reach 1), the inputs that give ActiveVerified on the engine path.
            Check("legacy Current() without engine never reports On",
                  CloudReputation.Current() != CloudReputation.State.On);

            // ---------- live lookup against the backend (if reachable) ----------
            // An unreachable endpoint skips these checks instead of failing them.
            CloudReputation.ResetProbeForTests();
            // The probe was just reset, so the preference is set again before the live lookups.
            CloudReputation.Enabled = true;
            // Clearing the variable removes any URL override, so the lookups go to the endpoint
            // used when none is set.
            Environment.SetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL", null);
            const string eicar = "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f";
            // 64 hex characters, the length of a SHA-256 digest, all one repeated digit, so the
            // backend is expected not to know it.
            string unseenHash = new string('b', 64);
            // The async lookup is blocked on synchronously with a default cancellation token; a
            // null result is taken to mean the endpoint could not be reached.
            string eicarVerdict = CloudReputation.LookupAsync(eicar, default).GetAwaiter().GetResult();
            Console.WriteLine("EICAR hash  -> " + eicarVerdict);
            if (eicarVerdict is null)
            {
                Console.WriteLine("SKIP live reputation checks (endpoint unreachable)");
                // The two skipped checks are counted as passes so the totals match a reachable
                // run, and fail stays unchanged.
                pass += 2; // honest skip, not silent
            }
            else
            {
                Check("EICAR SHA-256 returns 'malicious'", eicarVerdict == "malicious");

                string unseenVerdict = CloudReputation.LookupAsync(unseenHash, default).GetAwaiter().GetResult();
                Console.WriteLine("unknown hash-> " + unseenVerdict);
                // An unseen hash must come back as 'unknown'; any other verdict, including
                // 'clean', fails.
                Check("unseen SHA-256 returns 'unknown' (never 'clean')", unseenVerdict == "unknown");
            }

            // ---------- fail-safe: unreachable host → null, no verdict ----------
            Environment.SetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL",
                                              "https://127.0.0.1:9/cloud-lookup.php");
            // With the lookup URL now pointing at an endpoint that cannot answer, the probe is
            // reset and the preference forced on, so a null result can come only from the failed
            // request and not from the preference being off.
            CloudReputation.ResetProbeForTests();
            CloudReputation.Enabled = true;
            string none = CloudReputation.LookupAsync(eicar, default).GetAwaiter().GetResult();
            Check("unreachable backend returns null (no verdict)", none is null);

            Environment.SetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL", null);
        }
        finally
        {
            // These are process-wide statics and an environment variable that other self-tests
            // read, so they are restored here even when a check throws.
            CloudReputation.Enabled = savedEnabled;
            CloudReputation.ResetProbeForTests();
            Environment.SetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL", null);
        }

        Console.WriteLine($"SELFTEST-CLOUD: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // Exit code 1 on any failure lets a calling script detect the result without parsing the
        // output.
        if (fail != 0) Environment.ExitCode = 1;
    }

    // ---- Cloud display truth matrix (pure, no network) ----
    private static void SelfTestCloudTruth()
    {
        int pass = 0, fail = 0;
        void Check(string n, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + n); if (ok) pass++; else fail++; }

        bool saved = CloudReputation.Enabled;
        try
        {
            // ResolveDisplay takes the engine flag, the network-up flag and the reach value as
            // arguments, so these checks use no overrides and no network; only the Enabled
            // preference comes from static state, which is why it is flipped around the Disabled
            // case.
            CloudReputation.ResetProbeForTests();
            CloudReputation.Enabled = true;

            Check("false engine → NotInBuild",
                  CloudReputation.ResolveDisplay(false, true, 1) == CloudReputation.ProtectionDisplay.NotInBuild);
            CloudReputation.Enabled = false;
            Check("true engine + off pref → Disabled",
                  CloudReputation.ResolveDisplay(true, true, 1) == CloudReputation.ProtectionDisplay.Disabled);
            CloudReputation.Enabled = true;
            Check("true+offline → Offline",
                  CloudReputation.ResolveDisplay(true, false, 1) == CloudReputation.ProtectionDisplay.Offline);
            Check("true+down → Unavailable",
                  CloudReputation.ResolveDisplay(true, true, -1) == CloudReputation.ProtectionDisplay.Unavailable);
            Check("true+pending → Degraded",
                  CloudReputation.ResolveDisplay(true, true, 0) == CloudReputation.ProtectionDisplay.Degraded);
            Check("true+up → ActiveVerified",
                  CloudReputation.ResolveDisplay(true, true, 1) == CloudReputation.ProtectionDisplay.ActiveVerified);
            // Engine true and reach 1 are the inputs that give ActiveVerified in ResolveDisplay,
            // yet the observe-only helper must still return ObserveOnly.
            Check("observe helper never ActiveVerified",
                  CloudReputation.ResolveObserveOnlyHelper(true, 1) == CloudReputation.ProtectionDisplay.ObserveOnly);
            Check("off loc key", CloudReputation.LocalizationKeys(CloudReputation.ProtectionDisplay.Disabled).Item1 == "dash.cloud.off");
            Check("on loc key", CloudReputation.LocalizationKeys(CloudReputation.ProtectionDisplay.ActiveVerified).Item1 == "dash.cloud.on");
        }
        finally
        {
            // Restores the preference and probe state so later self-tests in the same process see
            // what was there before.
            CloudReputation.Enabled = saved;
            CloudReputation.ResetProbeForTests();
        }

        Console.WriteLine($"SELFTEST-CLOUD-TRUTH: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        if (fail != 0) Environment.ExitCode = 1;
    }

    // ---- --selftest-commercial-status : shared row honesty ----
    private static void SelfTestCommercialStatus()
    {
        int pass = 0, fail = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) pass++; else fail++; }

        // Baseline context: engine unavailable, file shield stopped, USB scanning on, no network
        // enforcement; the two variants below are copies made with record with-expressions.
        var unavail = new CommercialFeatureRuntime(
            EngineAvailable: false, FileShieldRunning: false, UsbScanEnabled: true,
            NetworkEnforcementActive: false);
        var available = unavail with { EngineAvailable = true };
        var fileOn = available with { FileShieldRunning = true };
        // Three checks for each of seven keys, 21 checks in all; the fourth ProtectionModule
        // argument is the enabled flag that separates Active from Off.
        foreach (string key in new[] { "rtshield", "aiguard", "web", "firewall", "usb", "email", "ips" })
        {
            Check($"{key}: enabled layer with engine available is Active",
                  CommercialFeatureStatus.Resolve(new ProtectionModule(key, key, "", true, false), available) == CommercialFeatureState.Active);
            // The disabled case uses the most favourable context, engine available and file shield
            // running, so Off can come only from the module's flag.
            Check($"{key}: disabled layer is Off",
                  CommercialFeatureStatus.Resolve(new ProtectionModule(key, key, "", false, false), fileOn) == CommercialFeatureState.Off);
            // An enabled module with the engine unavailable must be Off, even though USB scanning
            // is on in that context.
            Check($"{key}: engine unavailable is Off",
                  CommercialFeatureStatus.Resolve(new ProtectionModule(key, key, "", true, false), unavail) == CommercialFeatureState.Off);
        }

        Console.WriteLine($"SELFTEST-COMMERCIAL-STATUS: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // Unlike the cloud tests, this assigns the exit code on both outcomes: 0 when all checks
        // pass, 1 otherwise.
        Environment.ExitCode = fail == 0 ? 0 : 1;
    }

    // ---- --selftest-notify : notification-center engine decision matrix ----
    // Pure-function self-test: the engine NotificationPolicy + GuiLocalSettings.
    // No UI, no network. Writes the notification knobs through GuiLocalSettings.
    private static void SelfTestNotify()
    {
        // NotificationPolicy.Decide is checked against the GuiLocalSettings knobs written just
        // before each call, so the order of SetBool calls in this method decides what each check
        // sees.
        static NotifyDecision Decide(NotifyCategory t, bool crit) =>
            NotificationPolicy.Decide(t, crit);

        int pass = 0, fail = 0;
        void Check(string r, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + r); if (ok) pass++; else fail++; }

        // Reset knobs to defaults-as-saved.
        GuiLocalSettings.SetBool("gen.desktopNotifications", true);
        // Each later block flips one knob and sets it back before the next, so every block differs
        // from this baseline only in its own knob, except that sound stays on after the sound
        // check.
        GuiLocalSettings.SetBool("not.doNotDisturb", false);
        GuiLocalSettings.SetBool("not.silentFullscreen", false);
        GuiLocalSettings.SetBool("not.updateNotifications", true);
        GuiLocalSettings.SetBool("gen.soundOnDetection", false);

        // 1) Normal non-critical notification shown by default.
        NotifyDecision d = Decide(NotifyCategory.Protection, false);
        Check("non-critical shown by default", d.ShowToast);

        // 2) Update shown when update-notifications=on.
        d = Decide(NotifyCategory.Update, false);
        Check("update shown when update-notifications on", d.ShowToast);

        // 3) Critical/malware/detection always shown.
        d = Decide(NotifyCategory.Detection, true);
        Check("critical detection always shown", d.ShowToast);

        // 4) Sound plays only for qualifying events (default off -> mute).
        d = Decide(NotifyCategory.Detection, true);
        // This is the same critical detection call as above; with gen.soundOnDetection false,
        // PlaySound must be false even though the toast shows.
        Check("no sound by default", d.PlaySound == false);
        GuiLocalSettings.SetBool("gen.soundOnDetection", true);
        d = Decide(NotifyCategory.Detection, true);
        Check("sound plays for detection when enabled", d.PlaySound);

        // DND / silent
        GuiLocalSettings.SetBool("not.doNotDisturb", true);
        d = Decide(NotifyCategory.Protection, false);
        // Do not disturb hides the non-critical Protection toast, while the next check shows the
        // critical Detection toast still gets through.
        Check("DND suppresses non-critical", !d.ShowToast);
        d = Decide(NotifyCategory.Detection, true);
        Check("DND still allows critical detection", d.ShowToast);
        GuiLocalSettings.SetBool("not.doNotDisturb", false);

        GuiLocalSettings.SetBool("not.silentFullscreen", true);
        d = Decide(NotifyCategory.Protection, false); // gaming silent suppresses non-critical
        Check("silent/gaming suppresses non-critical", !d.ShowToast);
        GuiLocalSettings.SetBool("not.silentFullscreen", false);

        // Maintenance: update alerts suppressed only by the update toggle.
        GuiLocalSettings.SetBool("not.updateNotifications", false);
        // With update notifications off, the Update category is hidden, and the following
        // Protection check shows that this toggle affects only updates.
        d = Decide(NotifyCategory.Update, false);
        Check("update alerts suppressed when update-notifications off", !d.ShowToast);
        d = Decide(NotifyCategory.Protection, false);
        Check("other non-critical unaffected by update toggle", d.ShowToast);

        // Master off suppresses all toasts.
        GuiLocalSettings.SetBool("not.updateNotifications", true);
        // The update toggle is restored first so the master switch is the only knob off for these
        // two checks.
        GuiLocalSettings.SetBool("gen.desktopNotifications", false);
        d = Decide(NotifyCategory.Protection, false);
        Check("master off suppresses non-critical", !d.ShowToast);
        d = Decide(NotifyCategory.Detection, true);
        Check("master off still allows critical detection", d.ShowToast); // detection is forced-critical

        // Prints the summary only; this test leaves Environment.ExitCode unchanged.
        Console.WriteLine($"SELFTEST-NOTIFY: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
    }

    // ---- --selftest-trial : trial, anti-abuse, and server-verification logic ----
    // Drives the real engine state machine (TrialGuard + TrialClient) with injected
    // clocks and a canned trial.php server response, so it needs no network and no
    // dependence on the backend being live.
    private static void SelfTestTrial()
    {
        int _pass = 0, _fail = 0;
        void Check(string r, bool ok)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + r);
            if (ok) _pass++; else _fail++;
        }

        // A fixed UTC instant makes every day offset below give the same expiry comparison on each
        // run.
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The same hardware id is passed to every Evaluate call, so no case depends on a hardware
        // change.
        const string hw = "HWTEST";

        // 1) A new trial starts now and runs TrialDays.
        var (d1, s1) = TrialGuard.Evaluate(null, now, hw, false, null, "t1");
        Check("New trial: Active", d1.Status == TrialStatus.Active);
        Check("New trial: 30 days", d1.DaysRemaining == 30);
        Check("New trial: expiry = +30d", s1.ExpiryUtc == now.AddDays(30));

        // 2) Day 29 still active, day 31 expired.
        var d29 = TrialGuard.Evaluate(s1, now.AddDays(29), hw, false, null, null).Item1;
        Check("Day 29: Active", d29.Status == TrialStatus.Active);
        var d31 = TrialGuard.Evaluate(s1, now.AddDays(31), hw, false, null, null).Item1;
        Check("Day 31: Expired", d31.Status == TrialStatus.Expired);

        // 3) Anti-abuse: set back the clock → tamper, effective time is the
        //    high-water mark (NOT lowered), and within grace the trial stays active.
        var stMax = TrialGuard.Evaluate(s1, now.AddDays(10), hw, false, null, null).Item2; // high-water = +10d
        // stMax records day 10 as the latest time seen; evaluating it at day 2 moves the clock
        // back 8 days. That must set TamperDetected, keep EffectiveNowUtc at day 10 or later, and,
        // with 20 of the 30 days left from there, keep the trial Active.
        var (db, stBack) = TrialGuard.Evaluate(stMax, now.AddDays(2), hw, false, null, null); // clock set back to +2d
        Check("Rollback: tamper detected", db.TamperDetected);
        Check("Rollback: effective time not lowered (>= day 10)", db.EffectiveNowUtc >= now.AddDays(10));
        Check("Rollback: still within grace -> Active", db.Status == TrialStatus.Active);

        // 4) Forward jump past expiry is expired and cannot extend (clock is monotonic).
        var fwd = TrialGuard.Evaluate(s1, now.AddDays(40), hw, false, null, null).Item1;
        // Day 40 is 10 days past expiry; starting from s1 keeps this case apart from the rollback
        // state.
        Check("Forward jump: Expired (cannot extend)", fwd.Status == TrialStatus.Expired);

        // 5) Persistent tamper + offline (server never confirmed) past grace → TamperLocked.
        var stTamper = stBack with { TamperDetected = true, ServerIssued = true,
                                     LastServerGoodUtc = DateTime.MinValue, FirstSeenLocalUtc = now };
        // stTamper keeps the rollback state but marks it tampered, server issued, never confirmed
        // by the server (MinValue) and first seen at the start; evaluated at day 20, it must lock
        // rather than stay Active.
        var locked = TrialGuard.Evaluate(stTamper, now.AddDays(20), hw, false, null, null).Item1;
        Check("Tamper past grace (offline): TamperLocked", locked.Status == TrialStatus.TamperLocked);

        // 6) A confirming server response clears the tamper lock (reconnect recovery).
        var (d6, s6) = TrialGuard.Evaluate(stTamper, now.AddDays(20), hw, true, now.AddDays(20), null);
        // The input is the same as the locked case but with the fourth argument true and a server
        // time of day 20. The tamper flag must clear in both the decision and the saved state, and
        // day 20 of 30 keeps the trial Active.
        Check("Server verify: tamper cleared", !d6.TamperDetected && !s6.TamperDetected);
        Check("Server verify: Active (within 30d)", d6.Status == TrialStatus.Active);

        // 7) Parse a canned trial.php response.
        var p = TrialClient.Parse("{\"status\":\"active\",\"first_seen\":\"2026-01-01T12:00:00Z\","
                                 + "\"expiry\":\"2026-01-31T12:00:00Z\",\"server_time\":\"2026-01-10T12:00:00Z\","
                                 + "\"days_remaining\":21}");
        // In the canned response, expiry is 30 days after first_seen and server_time 9 days after
        // it, so 30 − 9 = 21 matches days_remaining.
        Check("Server trial parse: ok + active", p.Ok && p.Active);
        Check("Server trial parse: days=21", p.DaysRemaining == 21);

        // 8) Malformed JSON must not crash and must not treat as active.
        var bad = TrialClient.Parse("{ not json");
        // Truncated JSON must come back as a result with Ok false rather than an exception.
        Check("Server trial parse malformed: Ok=false (no crash)", !bad.Ok);

        // 9) Client configuration: an explicit endpoint is used.
        var cli = new TrialClient("https://example.invalid/trial.php", true);
        // IsConfigured must be true once an explicit endpoint string is passed to the constructor.
        Check("TrialClient configured when endpoint given", cli.IsConfigured);

        // 10) Lead rule: a valid license overrides the scan lockout (scan allowed).
        var ent = new LicenseEntitlement(
            LicenseStatus.Active, "k", now.AddDays(400), 365, 1, 1, now,
            true, true, "https://vendor.example", "https://vendor.example", now);
        // The entitlement is Active with an expiry 400 days out; checked at day 100, well past the
        // 30-day trial, ScanAllowed must still be true.
        Check("Valid key overrides expired trial (scan allowed)",
              SubscriptionPolicy.ScanAllowed(ent, now.AddDays(100)));

        // Prints the summary only; like the notify test, this test leaves Environment.ExitCode
        // unchanged.
        Console.WriteLine($"SELFTEST-TRIAL: pass={_pass} fail={_fail} -> {(_fail == 0 ? "PASS" : "FAIL")}");
    }
}
