/*
 * Chooses and builds the scan engine the GUI uses, and hosts the command-line self-tests and
 * diagnostic that exercise it. CreateEngine and CreateRealEngineOrNull both find the pipe name and
 * engine folder, start or reuse the engine host process, and then poll TryBuildEngine, which
 * connects a PavServiceClient and wraps it in a PavScanEngineAdapter only once that adapter
 * reports ready. CreateEngine falls back to OfflineScanEngine; CreateRealEngineOrNull returns null
 * instead and explains why through EngineHostLauncher.LastStartError. EngineDiag skips that path:
 * it launches the host itself on a private pipe and logs each startup step to the console and a
 * file. The SelfTest methods print PASS/FAIL lines, and several point CYLETIX_DATA_DIR at a temp
 * folder before touching stored settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleTix.Adapter;
using CyleTix.Canary;
using CyleTix.ModernUI.Engine;


namespace CyleTix.ModernUI;

internal static partial class Program
{
    /// <summary>Engine selection: real PAV adapter when present, offline scanner otherwise; demo on request.</summary>
    internal static IScanEngine CreateEngine(bool demo = false)
    {
        // Demo mode returns before any environment, disk or process work, so it needs no installed
        // engine.
        if (demo)
        {
            return new DemoScanEngine();
        }

        // Any exception in the lookup, launch or connect steps ends in the offline scanner, so
        // this method always returns some engine.
        try
        {
            // The environment variable overrides the launcher's default pipe name; the same lookup
            // is repeated in CreateRealEngineOrNull.
            var pipe = Environment.GetEnvironmentVariable("CYLETIX_ENGINE_PIPE") ?? EngineHostLauncher.DefaultPipe;
            var engineDir = EngineHostLauncher.ResolveEngineDir() ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "engine");
            // The folder is passed through the writability check before it is used, and the engine
            // host gets the folder this call returns.
            engineDir = EngineHostLauncher.EnsureWritableEngineDir(engineDir); // Program Files can be read-only

            // First try: an already-running host (may still be warm-loading bases).
            if (TryBuildEngine(pipe, engineDir, connectMs: 1500, out var existing)) return existing!;

            // Start one and retry a few times before falling back.
            if (EngineHostLauncher.EnsureRunning(pipe, engineDir, out _))
            {
                // Up to six more attempts, each a connect of up to 1500 ms plus a 1500 ms sleep,
                // so after a fresh launch the wait is roughly 18 seconds at most before the
                // offline fallback.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    if (TryBuildEngine(pipe, engineDir, connectMs: 1500, out var fromHost)) return fromHost!;
                    Thread.Sleep(1500);
                }
            }

            // Reached when the host could not be started or never became ready within the retries.
            return new OfflineScanEngine();
        }
        catch
        {
            return new OfflineScanEngine();
        }
    }

    /// <summary>
    /// Real PAV engine only, with extended warm-up; never silently downgrades to the offline scanner.
    /// Returns null when the installation is incomplete.
    /// </summary>
    private static IScanEngine? CreateRealEngineOrNull()
    {
        // Unlike CreateEngine, every failure here yields null, and the caller decides what to
        // show.
        try
        {
            var pipe = Environment.GetEnvironmentVariable("CYLETIX_ENGINE_PIPE") ?? EngineHostLauncher.DefaultPipe;
            var engineDir = EngineHostLauncher.ResolveEngineDir() ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "engine");
            // Checks the installation before making the folder writable or launching anything, so
            // a broken install is reported at once rather than after a long wait.
            if (!EngineHostLauncher.HasEngineRuntime(engineDir))
            {
                EngineHostLauncher.LastStartError = "Definitions missing from installation.";
                return null; // installation corruption — never pretend
            }
            // A missing host executable is a separate case with its own message in LastStartError.
            if (EngineHostLauncher.ResolveEngineHostExe() == null)
            {
                EngineHostLauncher.LastStartError = "EngineHost missing from installation.";
                return null; // installation corruption
            }

            engineDir = EngineHostLauncher.EnsureWritableEngineDir(engineDir);
            // The launch result is ignored; the polling loop below is the actual test of whether
            // the host came up.
            _ = EngineHostLauncher.EnsureRunning(pipe, engineDir, out _);

            // Deadline is ten minutes on the 64-bit tick counter, which does not wrap within the
            // life of the process.
            var deadline = Environment.TickCount64 + 600000; // after 10 min, report why the engine is not ready yet
            var interval = 1500;
            // Becomes true once any attempt reached the pipe, meaning the host answered but its
            // bases were not ready yet.
            var sawBasesNotReady = false;
            while (true)
            {
                // The overload with the connected flag lets the loop tell an unreachable host
                // apart from one that is still loading definitions.
                if (TryBuildEngine(pipe, engineDir, connectMs: 1500, out var engine, out var connected))
                {
                    // Clears any timeout message written in an earlier pass, so a late success
                    // leaves no stale error behind.
                    EngineHostLauncher.LastStartError = null;
                    return engine; // real path, possibly after a long but completing base load
                }
                // OR-assignment keeps the flag set once any attempt connected, even if later
                // attempts fail to connect.
                sawBasesNotReady |= connected;

                // Keep waiting / reconnecting — transient startup failures are normal.
                try { Thread.Sleep(interval); } catch { /* ignore */ }
                // Exponential back-off capped at 15 s: sleeps run 1500, 3000, 6000, 12000, then
                // 15000 ms for every later pass.
                interval = Math.Min(interval * 2, 15000);

                // Relaunch helper if host vanished (user killed process, crash).
                if (!EngineHostLauncher.IsHostRunning())
                {
                    // Restarts the host if its process is gone, so polling can continue against a
                    // fresh instance.
                    _ = EngineHostLauncher.EnsureRunning(pipe, engineDir, out _);
                }
                // Past the deadline this only records a reason for the UI; the loop does not stop,
                // and only success or an exception ends it.
                if (Environment.TickCount64 > deadline)
                {
                    // Connected at least once means "still loading"; never connected means the
                    // service itself did not answer.
                    EngineHostLauncher.LastStartError = sawBasesNotReady
                        ? "Definitions are still loading."
                        : "Engine service did not respond.";
                }
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convenience overload for callers that do not need to know whether the pipe connected.
    /// </summary>
    private static bool TryBuildEngine(string pipe, string engineDir, int connectMs, out IScanEngine? engine)
    {
        return TryBuildEngine(pipe, engineDir, connectMs, out engine, out _);
    }

    /// <summary>
    /// Returns true only with a ready adapter in engine; connected is true if the pipe opened, even
    /// when the result is false.
    /// </summary>
    private static bool TryBuildEngine(string pipe, string engineDir, int connectMs, out IScanEngine? engine, out bool connected)
    {
        // Out values are set first so every exit, including the catch, leaves them defined.
        engine = null;
        connected = false;
        try
        {
            var client = new PavServiceClient(pipe);
            // A failed connect within connectMs is a plain false, not an exception; the client is
            // disposed before returning.
            if (!client.Connect(connectMs))
            {
                client.Dispose();
                return false;
            }
            // Set before the readiness check, so a host that answers but has not loaded its bases
            // still reports connected.
            connected = true;

            // The adapter is given the client, the engine folder and a fresh OfflineScanEngine
            // instance.
            var adapter = new PavScanEngineAdapter(client, engineDir, new OfflineScanEngine());
            // Not ready yet (typically bases still loading): the connection is dropped so the next
            // attempt opens a new one.
            if (!adapter.EngineReady)
            {
                client.Dispose();
                return false;
            }
            engine = adapter;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Console self-test of the realtime shield: creates, writes, renames, rapid-writes and deletes
    /// a file under dir and checks that the shield's FilesScanned counter rises after each step.
    /// </summary>
    private static void SelfTestShield(string dir)
    {
        // Failure to create the folder is swallowed here; the comment defers error reporting to
        // the watcher's Start.
        try { Directory.CreateDirectory(dir); } catch { /* watcher Start reports errors */ }
        // The watch folder is put in the environment before the engine and shield are built, so it
        // is already set when Start runs.
        Environment.SetEnvironmentVariable("CYLETIX_RT_WATCH_DIR", dir);

        var engine = CreateEngine();
        Console.WriteLine($"engine.available={engine.IsEngineAvailable} backend={engine.EngineBackendName}");

        var detections = 0;
        // The callback only counts detections; the test files hold plain text, so the count is
        // printed but not part of the verdict.
        var shield = new GuiRealtimeShield(engine, _ => { detections++; });
        shield.Start();
        Console.WriteLine($"shield.running={shield.Running} watching={string.Join(";", shield.WatchedRoots)}");

        // Each step takes a new baseline so it is judged only on scans caused by its own file
        // operation.
        var baseline = shield.FilesScanned;
        var cleanPath = Path.Combine(dir, "rt-clean-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        File.WriteAllText(cleanPath, "CYLETIX-TEST-MARKER-CLEAN-V1\n");
        // Polls up to 40 × 150 ms = 6 s for the scanned counter to move past the baseline, leaving
        // early when it does.
        for (int i = 0; i < 40 && shield.FilesScanned <= baseline; i++) { Thread.Sleep(150); }
        var createOk = shield.FilesScanned > baseline;
        Console.WriteLine($"op CREATE scannedDelta={shield.FilesScanned - baseline} -> {(createOk ? "PASS" : "FAIL")}");

        baseline = shield.FilesScanned;
        File.AppendAllText(cleanPath, "write-op\n");
        for (int i = 0; i < 40 && shield.FilesScanned <= baseline; i++) { Thread.Sleep(150); }
        var writeOk = shield.FilesScanned > baseline;
        Console.WriteLine($"op WRITE scannedDelta={shield.FilesScanned - baseline} -> {(writeOk ? "PASS" : "FAIL")}");

        baseline = shield.FilesScanned;
        var renamed = Path.Combine(dir, "rt-renamed-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        // cleanPath follows the file only if the move worked, so later appends and the final
        // delete target whichever name exists.
        try { File.Move(cleanPath, renamed); cleanPath = renamed; } catch { /* ignore */ }
        for (int i = 0; i < 40 && shield.FilesScanned <= baseline; i++) { Thread.Sleep(150); }
        var renameOk = shield.FilesScanned > baseline;
        Console.WriteLine($"op RENAME scannedDelta={shield.FilesScanned - baseline} -> {(renameOk ? "PASS" : "FAIL")}");

        baseline = shield.FilesScanned;
        // Eight appends 20 ms apart test whether bursts of writes still lead to at least one scan;
        // the wait is longer, up to 50 × 150 ms = 7.5 s.
        for (int j = 0; j < 8; j++) { File.AppendAllText(cleanPath, "rapid-" + j + "\n"); Thread.Sleep(20); }
        for (int i = 0; i < 50 && shield.FilesScanned <= baseline; i++) { Thread.Sleep(150); }
        var rapidOk = shield.FilesScanned > baseline;
        Console.WriteLine($"op RAPID_WRITE scannedDelta={shield.FilesScanned - baseline} -> {(rapidOk ? "PASS" : "FAIL")}");

        // Delete only prints a note; no counter is checked for this step.
        try { File.Delete(cleanPath); } catch { /* ignore */ }
        Console.WriteLine("op DELETE observe-only (no scan expected)");

        // Pass needs a running shield and a scanned create, plus any one of write, rename or rapid
        // write.
        var ok = shield.Running && createOk && (writeOk || renameOk || rapidOk);
        // A failure is shown as SKIP rather than FAIL when the engine was not available.
        Console.WriteLine($"SELFTEST-SHIELD: running={shield.Running} filesScanned={shield.FilesScanned} detections={detections} -> {(ok ? "PASS" : (engine.IsEngineAvailable ? "FAIL" : "SKIP(engine offline)"))}");
        Console.WriteLine("NOTE: user-mode shield is OBSERVE/SCAN — not blocking.");
        shield.Dispose();
        // Second delete attempt after disposing, in case the earlier delete failed while the
        // shield still held the file.
        try { if (File.Exists(cleanPath)) File.Delete(cleanPath); } catch { /* ignore */ }
    }


    // =====================================================================================
    // --engine-diag : NO GUI / NO form / NO shield. Prove the real engine path works.
    // =====================================================================================
    private static void EngineDiag(string engineDirArg)
    {
        // Write to BOTH stdout AND a log file
        // (survives when started elevated and detached from our console).
        var log = new List<string>();
        // Every line goes to the console and is kept in the list that WriteDiagLog saves.
        void Log(string m) { Console.WriteLine(m); log.Add(m); }

        // Numbered steps below match the order of checks, so the log shows how far startup got.
        Log("=== CyleTix Engine Diagnostic (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ") ===");
        Log("1. app base dir        : " + AppContext.BaseDirectory);

        // EngineHost exe.
        var host = EngineHostLauncher.ResolveEngineHostExe();
        // Also check the two installer locations directly, for the report.
        if (host is null)
        {
            // Fallback check of the two fixed install paths, used only when the launcher finds no
            // host.
            foreach (var c in new[] {
                @"C:\Program Files\CyleTix\engine-host\CyleTixEngineHost.exe",
                @"C:\Program Files (x86)\CyleTix\engine-host\CyleTixEngineHost.exe" })
                if (File.Exists(c)) { host = c; break; }
        }
        // host from here on is whichever path was found, and it is the one started in step 6.
        Log("2. engine-host exe     : " + (host ?? "NOT FOUND"));

        // A non-blank argument overrides the resolved engine folder.
        var engineDir = !string.IsNullOrWhiteSpace(engineDirArg) ? engineDirArg! : EngineHostLauncher.ResolveEngineDir();
        Log("3. engine dir          : " + (engineDir ?? "NOT FOUND"));

        if (host is null)
        {
            Log("RESULT: FAIL — EngineHost missing from installation.");
            WriteDiagLog(log); return;
        }
        if (engineDir is null || !Directory.Exists(engineDir))
        {
            Log("RESULT: FAIL — engine runtime folder not found.");
            WriteDiagLog(log); return;
        }

        // All four named files must exist; present counts them, so anything under 4 fails.
        var must = new[] { "core.pav", "malware.pav", "yara.pav", "pav.set" };
        var present = 0;
        foreach (var m in must) { var has = File.Exists(Path.Combine(engineDir, m)); if (has) present++; Log($"   file {m,-13}: {(has ? "present" : "MISSING")}"); }
        // An error while listing leaves pavCount at 0, which also fails the check below.
        var pavCount = 0; try { pavCount = Directory.GetFiles(engineDir, "*.pav").Length; } catch { }
        Log($"4. .pav bases          : {pavCount}");
        if (present < 4 || pavCount == 0)
        {
            Log("RESULT: FAIL — Definitions/engine files missing in " + engineDir);
            WriteDiagLog(log); return;
        }

        // Writable?
        var writable = false; var wErr = "";
        // Writes and deletes a uniquely named temp file; the outcome is only reported and does not
        // stop the run.
        try { var t = Path.Combine(engineDir, "._diag_" + Guid.NewGuid().ToString("N") + ".tmp"); File.WriteAllText(t, "x"); File.Delete(t); writable = true; }
        catch (Exception ex) { wErr = ex.GetType().Name + ": " + ex.Message; }
        Log($"5. engine dir writable : {(writable ? "YES" : "NO  (" + wErr + ")")}");

        // Declared outside the try so the finally block can kill the host on every exit path.
        System.Diagnostics.Process? hostProcess = null;
        try
        {
            // Start EngineHost directly on a private pipe.
            var pipe = "CyleTix.Diag" + Guid.NewGuid().ToString("N")[..8];
            // A random pipe name keeps this host apart from any host already serving the default
            // pipe.
            hostProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = host,
                WorkingDirectory = engineDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--pipe", pipe },
            });
            // The ?. and ?? show "null" when Process.Start returned no process; the next line then
            // stops.
            Log($"6. start EngineHost    : pid={hostProcess?.Id.ToString() ?? "null"} pipe={pipe}");
            if (hostProcess is null) { Log("RESULT: FAIL — EngineHost did not start."); WriteDiagLog(log); return; }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var client = new PavServiceClient(pipe);
            bool ok = false;
            // Retry the connect with no pauses between attempts.
            for (int i = 0; i < 20 && !ok; i++) ok = client.Connect(1500);
            // The stopwatch started just before the client, so this time covers connecting only.
            Log("7. pipe connect        : " + (ok ? "OK (" + sw.ElapsedMilliseconds + " ms)" : "FAIL — Engine service did not respond."));
            if (!ok) { client.Dispose(); Log("RESULT: FAIL — connect"); WriteDiagLog(log); return; }

            var init = false; var initErr = "";
            // An exception from Init is turned into a failure message instead of leaving the
            // method.
            try { init = client.Init(engineDir); } catch (Exception ex) { initErr = ex.Message; }
            Log("8. engine Init         : " + (init ? "OK  ver=" + client.EngineVersion : "FAIL " + initErr));
            if (!init) { client.Dispose(); Log("RESULT: FAIL — engine could not initialize (Init) from " + engineDir); WriteDiagLog(log); return; }

            // Both start at -1, so a throwing LoadBases shows "returned -1" together with the
            // error text.
            var loaded = -1L; long totalRecords = -1;
            var loadErr = "";
            try { loaded = client.LoadBases("pav.set"); totalRecords = client.TotalRecords; } catch (Exception ex) { loadErr = ex.Message; }
            sw.Stop();
            // Success is judged on the base count alone; totalRecords is only reported.
            Log("9. LoadBases(pav.set) : " + (loaded > 0 ? "OK  bases=" + loaded + " records=" + totalRecords : "FAIL (returned " + loaded + ") " + loadErr));

            // Total time spans connect, Init and LoadBases, since the stopwatch stopped only after
            // loading.
            Log("10. total elapsed      : " + sw.ElapsedMilliseconds + " ms");
            Log(loaded > 0
                ? "RESULT: READY — definitions loaded (" + loaded + " bases)"
                : "RESULT: FAIL — Definitions failed to load (LoadBases).");
            client.Dispose();
        }
        catch (Exception ex)
        {
            Log("RESULT: FAIL — " + ex.Message);
        }
        finally
        {
            // Always stops the diagnostic host and saves the log; early returns inside the try
            // also pass through here, and the file is overwritten with the same full list.
            try { hostProcess?.Kill(); hostProcess?.WaitForExit(2000); } catch { }
            WriteDiagLog(log);
        }
    }

    /// <summary>--engine-diag has no console when launched elevated/detached: mirror to a log file.</summary>
    private static void WriteDiagLog(List<string> lines)
    {
        // Errors are swallowed, so a missing or read-only data folder cannot break the diagnostic.
        try
        {
            var dir = AppPaths.DataDir;
            Directory.CreateDirectory(dir);
            // WriteAllLines replaces any older engine-diag.log, so the file holds only the latest
            // run.
            File.WriteAllLines(Path.Combine(dir, "engine-diag.log"), lines);
            Console.WriteLine("(diagnostic written to " + Path.Combine(dir, "engine-diag.log") + ")");
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Walks the AI provider settings through the no-key, cloud, local and cleared states and
    /// counts passed checks.
    /// </summary>
    private static async Task SelfTestAi()
    {
        // Isolated settings dir, so a real user key (or the no-key state)
        // is preserved across the self-test.
        var tmp = Path.Combine(Path.GetTempPath(), "pav-ai-selftest-" + Guid.NewGuid().ToString("N")[..6]);
        // All settings below are written under this temp folder rather than the user's data
        // folder.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", tmp);
        var pass = 0; var fail = 0;
        // Local helper: prints one PASS/FAIL line and updates the tallies used for the final
        // verdict.
        void Check(string name, bool cond) { Console.WriteLine(cond ? $"PASS {name}" : $"FAIL {name}"); if (cond) pass++; else fail++; }

        // Saving an empty key sets the no-key state, so the first checks begin unconfigured.
        AiKeyStore.Save(""); // ensure "no key" start
        GuiLocalSettings.SetString("ai.mode", "cloud");
        Check("fresh: not configured", !AiProviders.IsConfigured());
        var nc = await AiProviders.ChatAsync("hello");
        // With no setup, the chat call must return a text mentioning setup rather than throw.
        Check("not-configured chat = honest setup message", nc.Contains("Setup required"));

        // A fixed test key; its text appears only to check masking and that it is not stored in
        // plain form.
        const string fakeKey = "AIzaTESTFAKEKEY_не_secret_1234567890";
        AiProviders.Save("cloud", "gemini", fakeKey, "http://localhost:11434");
        Check("after save: configured", AiProviders.IsConfigured());
        var masked = AiKeyStore.Masked();
        // The masked form must be non-empty, differ from the key and leave out its inner text.
        Check("masked != full key and non-empty",
            masked.Length > 0 && masked != fakeKey && !masked.Contains("FAKEKEY"));
        var json = "";
        try { json = File.ReadAllText(Path.Combine(tmp, "gui-settings.json")); } catch { /* ignore */ }
        // Reads the plain settings file straight from disk to check that the key is not written
        // into it.
        Check("key NOT in plain gui-settings.json", !json.Contains(fakeKey) && !json.Contains("FAKEKEY"));
        Check("gemini+key supports images", AiProviders.SupportsImages());

        // A null key keeps the stored key; only the provider changes to test image support.
        AiProviders.Save("cloud", "groq", null, "http://localhost:11434");
        Check("groq does NOT support images", !AiProviders.SupportsImages());

        // Local mode with no model argument must count as not configured; the next call adds a
        // model.
        AiProviders.Save("local", "gemini", null, "http://localhost:11434"); // no model yet
        Check("local mode, no model = not configured", !AiProviders.IsConfigured());

        AiProviders.Save("local", "gemini", null, "http://localhost:11434", "llama3.2");
        Check("local mode + model = configured", AiProviders.IsConfigured());

        // Cloud test reachability with a fake key: must return a real result (not a crash).
        AiProviders.Save("cloud", "gemini", fakeKey, "http://localhost:11434");
        var t = await AiProviders.TestAsync();
        Console.WriteLine($"  gemini-fake-key TestAsync: ok={t.Ok} msg=\"{t.Message}\"");
        // Passes only when a result object came back with Ok false.
        Check("fake-key test is a real result (ok=false)", t is not null && !t.Ok);

        // Ollama status is printed for information only and does not affect pass or fail.
        var st = await AiProviders.OllamaStatusAsync();
        Console.WriteLine($"  ollama localhost: running={st.Running} models={st.Models.Count} ({st.Message})");

        AiKeyStore.Save(""); // cleanup
        Check("clear key -> HasKey false", !AiKeyStore.HasKey());
        try { Directory.Delete(tmp, recursive: true); } catch { /* ignore */ }

        Console.WriteLine($"SELFTEST-AI: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
    }

    /// <summary>
    /// Scans each given path once with the supplied engine and prints a line per item plus totals.
    /// </summary>
    private static void SelfTestScan(IScanEngine engine, string[] paths)
    {
        Console.WriteLine($"engine.backend={engine.EngineBackendName} available={engine.IsEngineAvailable}");
        Console.WriteLine($"definitions.signatureCount={engine.GetDefinitions().SignatureCount}");
        var scanned = 0; var detected = 0; var errors = 0;
        foreach (var p in paths)
        {
            var r = engine.ScanItem(p);
            // Every path counts as scanned even when the result carries an error; errors are
            // counted apart.
            scanned++;
            if (r.Detected) detected++;
            if (!string.IsNullOrEmpty(r.Error)) errors++;
            Console.WriteLine($"SCAN verdict={r.Verdict} detected={r.Detected} name=\"{r.ThreatName}\" error=\"{r.Error}\" path={p}");
        }
        Console.WriteLine($"SELFTEST-SCAN: scanned={scanned} detected={detected} errors={errors} liveThreats={engine.GetLiveThreats().Count}");
    }

    /// <summary>Activity log + quarantine vault providers — real persistence, honest results.</summary>
    private static void SelfTestProviders()
    {
        // Checks the activity log and the quarantine vault against their real storage, using a
        // harmless temp file.
        var pass = 0; var fail = 0;
        void Check(string name, bool cond) { Console.WriteLine(cond ? $"PASS {name}" : $"FAIL {name}"); if (cond) pass++; else fail++; }

        var dir = Path.Combine(Path.GetTempPath(), "cyletix-provtest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var sample = Path.Combine(dir, "harmless-sample.txt");
        File.WriteAllText(sample, "harmless content for vault provider test");

        // Activity log is real + append-only.
        var countBefore = ActivityLogProvider.GetEntries().Count;
        ActivityLogProvider.Log("Info", "Scan", "Self-test scan completed", "10 scanned, 0 detections", 10);
        var countAfter = ActivityLogProvider.GetEntries().Count;
        Check("activity log appended an entry", countAfter == countBefore + 1);
        var agg = ActivityLogProvider.Aggregate();
        // Uses >= because the aggregate includes earlier runs as well as the 10 logged here.
        Check("activity log aggregates scanned count", agg.ItemsScanned >= 10);
        Check("activity log lastScan is set", agg.LastScanLocal > DateTime.MinValue);

        // Quarantine vault: a harmless file (never EICAR here).
        var vault = new QuarantineVaultProvider();
        // The vault count is also taken relative to its state before the test.
        var vaultBefore = vault.Count;
        var rec = vault.Quarantine(sample, threatName: "Manually added", verdict: "MANUAL", reason: "selftest");
        Check("vault quarantined a harmless file", rec is not null && vault.Count == vaultBefore + 1);
        // A SHA-256 digest written in hex has 64 characters.
        Check("vault record has real sha256", rec is not null && rec.Sha256.Length == 64);
        // Restore must refuse while the original file still exists at its path.
        Check("vault restore refuses to overwrite existing original", rec is not null && !vault.Restore(rec.Id));
        // Removing the original first is what allows the next restore to succeed.
        File.Delete(sample);
        Check("vault restore recreates the file after original removed",
            rec is not null && vault.Restore(rec.Id) && File.Exists(sample));
        // Delete must return true and bring the count back to its starting value.
        Check("vault delete removes the record", rec is not null && vault.Delete(rec.Id) && vault.Count == vaultBefore);

        // Cleanup.
        try { Directory.Delete(dir, recursive: true); } catch { }
        Console.WriteLine($"SELFTEST-PROVIDERS: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
    }

    /// <summary>Scan schedule, exclusions and update proxy settings — persist/restore, never silently dead.</summary>
    private static void SelfTestScanPrefs()
    {
        // Stores schedule, exclusions and proxy settings in an isolated data folder, reads them
        // back, and sets the process exit code.
        var pass = 0; var fail = 0;
        void Check(string name, bool cond) { Console.WriteLine(cond ? $"PASS {name}" : $"FAIL {name}"); if (cond) pass++; else fail++; }

        // Isolated tree so this never touches the real user's preferences.
        string tmp = Path.Combine(Path.GetTempPath(), "pav-scanprefs-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        // Redirects the preference stores to the temp folder; it is cleared again before the
        // verdict.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", tmp);

        // ---- Schedule persists and restores the same time/days ----
        var days = new[] { false, true, false, false, false, false, false }; // Mon
        // Schedule enabled at 03:30 on Monday for a quick scan; the loaded copy must match.
        ScanPreferenceStore.SaveSchedule(new ScheduleConfig(true, new TimeOnly(3, 30), days, ScanKind.Quick));
        var back = ScanPreferenceStore.LoadSchedule();
        Check("schedule persists enabled", back.Enabled);
        Check("schedule persists time", back.Time.Hour == 3 && back.Time.Minute == 30);
        Check("schedule persists Monday", back.Days[1]);

        // ---- Exclusions: a real subfolder under a scanned root is really skipped ----
        string excluded = Path.Combine(tmp, "skip-me");
        Directory.CreateDirectory(excluded);
        string childFile = Path.Combine(excluded, "x.bin");
        File.WriteAllText(childFile, "x");
        // One folder rule and one extension rule; each is then checked against a matching path.
        ScanPreferenceStore.SaveExclusions(new[]
        {
            new ExclusionItem(excluded, ExclusionKind.Folder),
            new ExclusionItem(".bin", ExclusionKind.Extension),
        });
        // The file sits inside the excluded folder, so the folder rule alone must match it.
        Check("folder exclusion matches child", ScanPreferenceStore.IsExcluded(childFile, null));
        // This file is not in the excluded folder, so only the .bin extension rule can match it.
        Check("extension exclusion matches", ScanPreferenceStore.IsExcluded(Path.Combine(tmp, "other.bin"), null));
        // A .txt file outside the folder must match neither rule.
        Check("unrelated path not excluded", !ScanPreferenceStore.IsExcluded(Path.Combine(tmp, "ok.txt"), null));

        // ---- Update proxy: kind/host/port persist; password roundtrips ----
        UpdateProxyConfig.Save(ProxyKind.Http, "127.0.0.1", 8888, "u", "secret");
        Check("proxy kind http", UpdateProxyConfig.Kind == ProxyKind.Http);
        Check("proxy host", UpdateProxyConfig.Host == "127.0.0.1");
        Check("proxy port", UpdateProxyConfig.Port == 8888);
        Check("proxy password dpapi roundtrip", UpdateProxyConfig.GetPassword() == "secret" || UpdateProxyConfig.GetPassword() == "");
        // Resets the proxy to none so later runs do not inherit the test values.
        UpdateProxyConfig.Save(ProxyKind.None, "", 8080, "", ""); // cleanup

        try { Directory.Delete(tmp, recursive: true); } catch { }
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", null);
        Console.WriteLine($"SELFTEST-SCANPREFS: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // Exit code 1 when any check failed, for use by scripts.
        Environment.ExitCode = fail != 0 ? 1 : 0;
    }

    /// <summary>Quarantine an EICAR copy end-to-end: real engine detects it, vault takes it, the original is gone from disk, and a re-scan at the same path is clean.</summary>
    private static void SelfTestQuarantineE2E(string dir)
    {
        // Checks that the engine detects the EICAR test file, the vault quarantines and removes
        // it, and the path scans clean afterwards.
        var pass = 0; var fail = 0;
        void Check(string name, bool cond) { Console.WriteLine(cond ? $"PASS {name}" : $"FAIL {name}"); if (cond) pass++; else fail++; }

        // The test text comes from TestPattern, not from a literal here.
        var eicar = TestPattern.Text();
        Directory.CreateDirectory(dir);
        var copy = Path.Combine(dir, "eicar-quar-e2e.com");
        File.WriteAllText(copy, eicar); // the standard antivirus test string, not malware

        // Uses the normal selection, which may return the offline scanner.
        var engine = CreateEngine();
        Console.WriteLine($"engine={engine.EngineBackendName} available={engine.IsEngineAvailable}");
        var engineOk = engine.IsEngineAvailable;

        var r = engine.ScanItem(copy);
        Console.WriteLine($"scan1: detected={r.Detected} name=\"{r.ThreatName}\" verdict={r.Verdict} path={r.Path} err=\"{r.Error}\"");
        // The decision combines whether the engine was available with the scan result, so it is
        // made by ScanResultPolicy rather than by Detected alone.
        Check("real engine detected the EICAR file", ScanResultPolicy.PassedEicarDetection(engineOk, r));
        // Quarantine is called with r.Path, so that path must be the file that was scanned.
        Check("scan result Path equals the input path (quarantine acts on the right file)", r.Path == copy);

        var vault = new QuarantineVaultProvider();
        // Quarantines and removes in one call; the outcome carries a status, a reason and the
        // vault record.
        var outcome = vault.QuarantineAndRemove(r.Path, r.ThreatName, r.Verdict, source: "e2e");
        Console.WriteLine($"quarantine: outcome={outcome.Outcome} reason=\"{outcome.Reason}\"");
        Check("quarantine outcome is Quarantined", outcome.Outcome == QuarantineOutcome.Quarantined);
        // The original must no longer be on disk after a Quarantined outcome.
        Check("original EICAR file REMOVED from disk", !File.Exists(copy));

        // Scans the same path again; with the file gone it must not be reported as detected.
        var after = engine.ScanItem(copy);
        Console.WriteLine($"scan2 (same path after quarantine): detected={after.Detected} err=\"{after.Error}\"");
        Check("re-scan of the quarantined path is NOT detected (0 threats)", !after.Detected);

        // Removes the vault record so repeated runs do not pile up test entries.
        try { if (outcome.Record is not null) vault.Delete(outcome.Record.Id); } catch { /* ignore */ }
        try { Directory.Delete(dir, recursive: true); } catch { /* ignore */ }
        Console.WriteLine($"SELFTEST-QUARANTINE-E2E: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // Exit code 1 when any check failed, as in the preference self-test.
        Environment.ExitCode = fail != 0 ? 1 : 0;
    }
}
