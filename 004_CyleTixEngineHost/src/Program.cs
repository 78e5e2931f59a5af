/*
 * Hosts a scanning engine as a separate process that either runs one command-line task and exits,
 * or serves JSON requests over a named pipe. In pipe mode, Main starts an accept thread and then
 * blocks the main thread in the engine worker's consumer loop. Each accepted connection gets its
 * own thread, which reads frames, authorizes and dispatches them, and hands scan or load work to
 * the worker. LoadPav chooses and installs a definition set into the shared static fields _pav,
 * _definitions, _engineDirectory and _baseCount, which ScanOne then reads. A shutdown command sets
 * _shuttingDown and completes the worker queue, which lets Main release the definitions and
 * return.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyleTixEngineHost;

// The 32-bit engine host: serves definition scans to its client over a named
// pipe. Every request from every client runs on one process-wide engine
// thread (EngineWorker), using the IpcRequest/IpcResponse wire contract.
internal static class Program
{
    /// <summary>
    /// Created in Main or SelfTestQueue before any other thread starts, so the null-forgiving
    /// dereferences elsewhere depend on that order.
    /// </summary>
    private static EngineWorker? _worker = null;
    /// <summary>
    /// Stays -1 until LoadPav succeeds, then holds the loaded set's base count. loadbases and
    /// getdefinitions report it, and the queue self-test requires it to be above zero.
    /// </summary>
    private static int _baseCount = -1;
    /// <summary>
    /// Freshness used when no first-party session is open. LoadDefinitions overwrites it, and
    /// FirstPartyFreshness falls back to it whenever _definitions is null.
    /// </summary>
    private static CyleTix.Detection.FreshnessSnapshot _initialFreshness = new();
    /// <summary>
    /// Directory of the set that last loaded successfully; loadbases falls back to it when init
    /// recorded no bundled directory.
    /// </summary>
    private static string _engineDirectory = "";
    /// <summary>
    /// Set by init from a "set:&lt;name&gt;|" prefix. LoadPav acts only on "bundled" and
    /// "previous", and treats any other name like an empty one.
    /// </summary>
    private static string _forcedDefinitionSet = "";
    /// <summary>
    /// Directory given to the latest init, or the current directory if that was blank; loadbases
    /// reuses it.
    /// </summary>
    private static string _bundledDirectory = "";
    /// <summary>
    /// Volatile because the cancel command writes it on a client thread while ScanFolder reads it
    /// on the engine thread between files.
    /// </summary>
    private static volatile bool _folderCancel;
    /// <summary>
    /// Set only after init's load finishes without throwing; getdefinitions and totalrecords take
    /// their Ok value from it.
    /// </summary>
    private static volatile bool _engineInited;
    /// <summary>
    /// Read by the accept loop, every client loop and Dispatch; once set to true it is never
    /// cleared.
    /// </summary>
    private static volatile bool _shuttingDown;
    /// <summary>
    /// Passed as the server instance limit. Creating a fifth instance while four are connected
    /// throws, and the accept loop logs that and retries every 200 ms.
    /// </summary>
    private const int MaxPipeInstances = 4;

    /// <summary>
    /// Open first-party detection session. It is null when the store failed to install or open, and
    /// ScanOne then relies on _pav alone.
    /// </summary>
    private static CyleTix.Detection.DetectionSession? _definitions;
    /// <summary>
    /// Set only by LoadDefinitions on failure and cleared by every successful LoadPav. While it is
    /// non-null, ScanOne returns ERROR_KERNEL for every readable, non-empty file.
    /// </summary>
    private static string? _definitionError;
    /// <summary>
    /// Currently active signed definition set; LoadPav assigns the new set before disposing the old
    /// one.
    /// </summary>
    private static PavDatabaseLoader? _pav;
    /// <summary>
    /// Live freshness from the open session when there is one, otherwise the snapshot captured at
    /// load time.
    /// </summary>
    private static CyleTix.Detection.FreshnessSnapshot FirstPartyFreshness()
        => _definitions?.Freshness(DateTimeOffset.UtcNow) ?? _initialFreshness;

    /// <summary>
    /// Argument patterns are checked in order and the first match wins; the process becomes a pipe
    /// server only when none of them matches.
    /// </summary>
    static int Main(string[] args)
    {
        // Both of these self-tests return before the telemetry setup below.
        if (args.Length == 1 && args[0] == "--selftest-pav-binary") return PavDatabaseLoader.SelfTestBinaryHashes();
        if (args.Length == 2 && args[0] == "--selftest-file-classification") return SelfTestFileClassification(args[1]);

        // Telemetry stays off under headless QA and for any --selftest argument, including
        // --selftest-queue, which is handled further down.
        if (Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") != "1" &&
            !args.Any(a => a.StartsWith("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            CyleTix.Telemetry.SentryTelemetry.Initialize(typeof(Program).Assembly);
        }
        // Sends one test event and exits with 0 when the send reports success, 2 otherwise.
        if (Array.Exists(args, arg => string.Equals(arg, "--sentry-test", StringComparison.OrdinalIgnoreCase)))
        {
            return CyleTix.Telemetry.SentryTelemetry.SendTestEvent() ? 0 : 2;
        }
        if (Array.FindIndex(args, arg => string.Equals(arg, "--sentry-report-install-error", StringComparison.OrdinalIgnoreCase)) is var installerIndex and >= 0)
        {
            // Reports a failed install step. Payload: argv only (step, exit
            // code, HRESULT).
            string step = installerIndex + 1 < args.Length ? args[installerIndex + 1] : "post-install";
            // Missing trailing arguments take defaults: "--sentry-report-install-error" alone
            // reports step "post-install" with code "1" and an empty HRESULT.
            string code = installerIndex + 2 < args.Length ? args[installerIndex + 2] : "1";
            string hresult = installerIndex + 3 < args.Length ? args[installerIndex + 3] : "";
            return CyleTix.Telemetry.SentryTelemetry.SendInstallErrorEvent(step, code, hresult) ? 0 : 2;
        }
        if (args.Length == 3 && args[0] == "--scan-pav")
        {
            try
            {
                LoadPav(args[1]);
                var r = ScanOne(args[2]);
                Console.WriteLine(JsonSerializer.Serialize(r));
                Console.WriteLine($"freshness={FirstPartyFreshness().State} dir={_engineDirectory}");
                return r.Verdict == "ERROR_KERNEL" ? 2 : 0;
            }
            catch (Exception e)
            {
                Console.WriteLine($"LOAD_FAILED {e.GetType().Name}: {e.Message}");
                return 3;
            }
            finally { _definitions?.Dispose(); _pav?.Dispose(); }
        }
        // --definition-status <root> opens only the first-party store and prints its freshness,
        // exiting with 2 when the store was rejected. LoadDefinitions catches its own failures, so
        // this branch needs no catch.
        if (args.Length == 2 && args[0] == "--definition-status")
        {
            try
            {
                LoadDefinitions(args[1], required: true);
                Console.WriteLine(CyleTix.Detection.DefinitionFreshness.ToWire(FirstPartyFreshness()));
                return _definitionError is null ? 0 : 2;
            }
            finally { _definitions?.Dispose(); }
        }
        if (args.Length == 3 && args[0] == "--scan-first-party")
        {
            try
            {
                LoadDefinitions(args[1], required: true);
                var result = ScanOne(args[2]);
                Console.WriteLine(JsonSerializer.Serialize(result));
                return result.Verdict == "ERROR_KERNEL" ? 2 : 0;
            }
            finally { _definitions?.Dispose(); }
        }

        // Crash-recovery test hooks (never used in normal operation):
        //   --crash-on-start            abort abnormally right at startup
        //   --crash-if-exists <file>    abort abnormally at startup if <file> exists
        if (Array.IndexOf(args, "--crash-on-start") >= 0)    { Log("crash-on-start: aborting abnormally (test)"); Environment.FailFast("crash-on-start (test)"); return -1; }
        { string? crashFlag = ArgVal(args, "--crash-if-exists"); if (crashFlag is not null && File.Exists(crashFlag)) { Log($"crash-if-exists '{crashFlag}' present: aborting abnormally (test)"); Environment.FailFast("crash-if-exists (test)"); return -1; } }

        // QA: prove the queue serializes submitters in THIS process. Loads the
        // definition set named by --engine-dir, runs --jobs concurrent clean
        // scans from --producers non-engine threads, and asserts the engine
        // thread's measured peak in-flight count is 1 while every clean scan
        // stays clean. Exit 0 = PASS.
        if (Array.IndexOf(args, "--selftest-queue") >= 0)
            return SelfTestQueue(args);

        // The default name has no ".GUI.<pid>" suffix, so a host started without --pipe gets no
        // owner watchdog.
        string pipeName = ArgVal(args, "--pipe") ?? "CyleTix.EngineHost";

        Log($"starting x86 engine host (pid={Environment.ProcessId}, 64bit={Environment.Is64BitProcess})");
        // If the owner has already exited, the watcher thread started here ends the process at
        // once.
        ExitWithOwningWindow(pipeName); // terminate when our window dies
        _worker = new EngineWorker(); // the single engine thread for the whole host lifetime
        // Runs as a background thread, so it does not keep the process alive once Main returns.
        var acceptThread = new Thread(() => AcceptClients(pipeName)) { IsBackground = true, Name = "ipc-accept" };
        acceptThread.Start();
        _worker.RunConsumerLoop(); // blocks until shutdown completes the queue
        _worker.Dispose();
        Log("host exiting");
        // Null-checked because the shutdown command may already have disposed _definitions and
        // cleared it on the engine thread.
        _definitions?.Dispose();
        _pav?.Dispose();
        return 0;
    }

    // Pipe names ending in ".GUI.<OwningWindowPid>" carry the pid of the
    // owning window. A missing or non-positive owner pid → no watchdog, the
    // host serves until shut down.
    internal static int? OwnerProcessId(string pipeName)
    {
        // LastIndexOf takes the final ".GUI." segment. "CyleTix.EngineHost.GUI.1234" gives 1234,
        // while "….GUI.0" and "….GUI.abc" give null.
        int i = pipeName.LastIndexOf(".GUI.", StringComparison.Ordinal);
        // pid > 0 rejects suffixes such as ".GUI.-5", and int.TryParse also fails for digits
        // beyond the int range.
        return i >= 0 && int.TryParse(pipeName[(i + ".GUI.".Length)..], out int pid) && pid > 0 ? pid : null;
    }

    /// <summary>
    /// Starts a background thread that waits for the owner process to end and then exits the host
    /// with code 0. It returns without starting a thread when the name carries no owner pid.
    /// </summary>
    private static void ExitWithOwningWindow(string pipeName)
    {
        if (OwnerProcessId(pipeName) is not { } owner) return;
        var watcher = new Thread(() =>
        {
            try
            {
                // If the pid no longer exists, GetProcessById throws ArgumentException; the catch
                // below absorbs it and the host exits immediately.
                using var proc = Process.GetProcessById(owner);
                proc.WaitForExit();
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // owner already gone
            }
            Log($"owning window {owner} ended; host exiting");
            // Environment.Exit ends the process directly, so Main's disposal of the worker and the
            // definitions does not run on this path.
            Environment.Exit(0);
        }) { IsBackground = true, Name = "owner-watch" };
        watcher.Start();
    }

    /// <summary>
    /// Maps a load exception to a short telemetry reason. The checks run in order, so a
    /// CryptographicException whose message mentions "hash" still reports bad_signature, and an
    /// IOException whose message contains "missing" reports missing rather than path.
    /// </summary>
    private static string DefinitionFailureReason(Exception ex)
    {
        string message = ex.Message ?? "";
        if (ex is CryptographicException || message.Contains("signature", StringComparison.OrdinalIgnoreCase)) return "bad_signature";
        if (message.Contains("hash", StringComparison.OrdinalIgnoreCase)) return "bad_hash";
        if (ex is FileNotFoundException || message.Contains("missing", StringComparison.OrdinalIgnoreCase)) return "missing";
        if (ex is IOException || ex is UnauthorizedAccessException) return "path";
        return "corrupt";
    }

    /// <summary>
    /// Publishes engine state, definition version and age after a successful load, and starts the
    /// detection canary unless headless QA is set.
    /// </summary>
    private static void ReportLoadedDefinitions(PavDatabaseLoader loaded, bool fellBack, bool bundled)
    {
        int ageDays = CyleTix.Detection.DefinitionFreshness.AgeDays(loaded.Created, DateTimeOffset.UtcNow);
        CyleTix.Telemetry.SentryHealth.SetEngineState("ENGINE_READY");
        CyleTix.Telemetry.SentryHealth.SetDefinitions(loaded.Version, ageDays);
        // fellBack is true when an earlier candidate was rejected; bundled records which kind of
        // set was used instead.
        if (fellBack) CyleTix.Telemetry.SentryHealth.Report("definitions_fallback_used", bundled ? "bundled" : "previous_good", null, new Dictionary<string, string> { ["set"] = bundled ? "bundled" : "previous_good" });
        // Only ages strictly above 7 days are reported: an age of 7 days is not, an age of 8 days
        // is.
        if (ageDays > 7) CyleTix.Telemetry.SentryHealth.Report("definitions_stale", "age", null, new Dictionary<string, string> { ["age_days"] = ageDays.ToString() });
        if (Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") != "1")
        {
            // The callback reads _pav each time it runs, so after a later LoadPav it checks
            // whichever set is current. It reports failure when no set, or an empty set, is
            // loaded.
            CyleTix.Telemetry.DetectionCanary.Start(buffer =>
            {
                var p = _pav;
                // Copying the field to a local means one consistent reference is both checked and
                // scanned, even if a load swaps _pav meanwhile.
                return p is not null && p.TotalRecords > 0 && p.ScanBuffer(buffer) is not null;
            });
        }
    }

    /// <summary>
    /// Tries candidate definition directories in priority order, keeps the first one that loads,
    /// and rethrows the last rejection when none does. directory is the bundled set, activeRoot is
    /// the machine-wide updated set, and activeRoot + ".previous" is the set reported as
    /// previous_good.
    /// </summary>
    private static void LoadPav(string directory)
    {
        string activeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyleTix", "Definitions");
        // Under headless QA, or when the active root has no core.pav, the only candidate is the
        // bundled directory.
        var candidates = new[] { directory };
        // The ordering callback reads each folder's core.pav and parses its CreatedUtc. It runs
        // before, and outside, the per-candidate catch below.
        if (Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") != "1" && Directory.Exists(activeRoot) && File.Exists(Path.Combine(activeRoot, "core.pav")))
            candidates = CyleTix.Detection.PavDirectorySelector.Order(directory, activeRoot,
            folder => DateTimeOffset.Parse(CyleTix.Detection.PavFile.Read(Path.Combine(folder, "core.pav"),
                CyleTix.Detection.PackageVerifier.TrustedPublicKey, DateTimeOffset.UtcNow).Item1.CreatedUtc));
        // A sibling directory: the active root's path with ".previous" appended.
        string previousRoot = activeRoot + ".previous";
        bool hasPrevious = Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") != "1" && File.Exists(Path.Combine(previousRoot, "core.pav"));
        // "bundled" tries only the bundled directory. "previous" tries the previous set and then
        // the bundled one, and is ignored when no previous core.pav exists. Otherwise the previous
        // set goes just ahead of the bundled one, so [active, bundled] or [bundled, active] both
        // become [active, previous, bundled], and the bundled set is tried last.
        if (_forcedDefinitionSet == "bundled") candidates = new[] { directory };
        else if (_forcedDefinitionSet == "previous" && hasPrevious) candidates = new[] { previousRoot, directory };
        else if (hasPrevious) candidates = candidates.Where(c => !string.Equals(c, directory, StringComparison.OrdinalIgnoreCase))
            .Append(previousRoot).Append(directory).ToArray();
        Exception? last = null;
        // Distinct removes a repeated directory, compared case-insensitively, so the same set is
        // never tried twice.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            PavDatabaseLoader loaded;
            // Only the listed exception types move on to the next candidate; any other exception
            // leaves LoadPav immediately.
            try { loaded = PavDatabaseLoader.Load(candidate); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or FormatException or CryptographicException)
            {
                Log($"definition set rejected, trying the next: {ex.GetType().Name}: {ex.Message}");
                last = ex;
                CyleTix.Telemetry.SentryHealth.Report("definitions_load_failed", DefinitionFailureReason(ex), null);
                continue;
            }
            // The old session is released before the new store is opened. If install or open then
            // fails, _definitions stays null and scans use the signed bases alone.
            _definitions?.Dispose();
            _definitions = null;
            try
            {
                // CYLETIX_PAV_CACHE overrides the default per-user local store path.
                string store = Environment.GetEnvironmentVariable("CYLETIX_PAV_CACHE")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix", "PavCoreStore");
                var installer = new CyleTix.Detection.DefinitionStore(store, CyleTix.Detection.PackageVerifier.TrustedPublicKey,
                    Path.Combine(AppContext.BaseDirectory, "yara-tools"));
                // A set without a core envelope throws here and is caught below, so it is still
                // accepted as signed bases only.
                installer.Install(loaded.CoreEnvelope ?? throw new InvalidDataException("PAV core missing"), DateTimeOffset.UtcNow);
                _definitions = installer.Open(DateTimeOffset.UtcNow, null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log($"first-party store unavailable; scanning with signed bases: {ex.GetType().Name}");
            }
            // Clears an error left by LoadDefinitions, so ScanOne stops refusing scans.
            _definitionError = null;
            // The new set is assigned before the old one is disposed, so _pav never refers to a
            // disposed set.
            var old = _pav;
            _pav = loaded;
            old?.Dispose();
            _engineDirectory = candidate;
            _baseCount = loaded.BaseCount;
            // For example, if the active set is rejected and the previous set loads, fellBack is
            // true and bundled is false, so the fallback is reported as previous_good.
            ReportLoadedDefinitions(loaded, fellBack: last is not null, bundled: string.Equals(candidate, directory, StringComparison.OrdinalIgnoreCase));
            return;
        }
        // When every candidate was rejected, the last rejection propagates to the caller: init,
        // loadbases, updatepav or --scan-pav.
        throw last ?? new InvalidDataException("No definition set available");
    }

    // Multi-client accept loop. Up to MaxPipeInstances concurrent connections,
    // each served on its own thread; every request from every client funnels
    // into the single EngineWorker. Every instance carries an explicit ACL
    // (SYSTEM/current user full control, authenticated users read/write).
    private static void AcceptClients(string pipeName)
    {
        // The pipe ACL exists only on Windows; elsewhere the pipe is created without one.
        var pipeSecurity = OperatingSystem.IsWindows() ? CreateHostPipeSecurity() : null;
        Log($"READY pipe=\\\\.\\pipe\\{pipeName} — multi-client (max={MaxPipeInstances}) acl=AuthenticatedUsers:RW");
        // Each pass creates one fresh instance and waits on it. The connected instance is handed
        // to a client thread, so several clients are served while the next instance waits.
        while (!_shuttingDown)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Without a security object the plain constructor is used; on Windows the
                // ACL-aware factory applies pipeSecurity when the instance is created.
                server = pipeSecurity is null ? new NamedPipeServerStream(pipeName, PipeDirection.InOut, MaxPipeInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous) : NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    MaxPipeInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0, 0,
                    pipeSecurity,
                    HandleInheritability.None,
                    (PipeAccessRights)0);
                // Blocks until a client connects, so a shutdown sent on another connection is
                // noticed here only after this call returns.
                server.WaitForConnection();
                // A connection accepted after shutdown began is closed without being served.
                if (_shuttingDown) { try { server.Dispose(); } catch { } break; }

                var connected = server;
                // Clearing the local keeps the catch below from disposing a stream that the client
                // thread now owns.
                server = null; // ownership moves to the client thread
                var clientThread = new Thread(() => ServeClient(connected)) { IsBackground = true, Name = "ipc-client" };
                clientThread.Start();
            }
            catch (Exception e)
            {
                // On any failure, including every instance being busy, the partly created instance
                // is released and the loop pauses 200 ms before trying again.
                try { server?.Dispose(); } catch { }
                if (_shuttingDown) break;
                Log($"ipc-accept: {e.GetType().Name}: {e.Message}");
                try { Thread.Sleep(200); } catch { }
            }
        }
        // Wake the engine thread out of its blocking Take() so the host can exit.
        _worker!.Complete();
    }

    /// <summary>
    /// Builds the pipe ACL: full control for the current user and LocalSystem, and read/write for
    /// authenticated users. The first two rules are skipped silently if adding them throws.
    /// </summary>
    private static PipeSecurity CreateHostPipeSecurity()
    {
        var security = new PipeSecurity();
        try
        {
            var current = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (current is not null)
                security.AddAccessRule(new PipeAccessRule(current, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        }
        catch { }
        try
        {
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
        }
        catch { }
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    // One client connection, one of up to MaxPipeInstances running in
    // parallel. Connections are independent serial streams: a disconnect
    // removes only that client. A successful shutdown completes the engine
    // queue so the host process can exit.
    private static void ServeClient(NamedPipeServerStream server)
    {
        try
        {
            Log("client connected");
            // The writer emits UTF-8 without a byte-order mark and flushes on every write, so each
            // response reaches the client as soon as it is written.
            using (server)
            using (var w = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true })
            {
                string? line;
                // The shutdown flag is checked before each read. A client idling inside ReadFrame
                // stays blocked until it sends a frame or disconnects.
                while (!_shuttingDown && (line = CyleTix.Ipc.IpcSecurityPolicy.ReadFrame(server)) is not null)
                {
                    IpcResponse resp;
                    string cmd = "";
                    try
                    {
                        // A JSON literal null becomes a default request, while malformed JSON
                        // throws and is answered as an error with an empty cmd.
                        var req = JsonSerializer.Deserialize(line, IpcJsonContext.Default.IpcRequest) ?? new();
                        // Commands are case-insensitive: "Scan" and "SCAN" both dispatch as
                        // "scan".
                        cmd = req.Cmd.ToLowerInvariant();
                        // Authorization depends on the command and on whether the connected
                        // process is elevated or a signed first-party client. A refusal becomes an
                        // error response like any other exception.
                        if (!CyleTix.Ipc.IpcSecurityPolicy.Authorize(cmd, legacy: false, elevated: CyleTix.Ipc.IpcSecurityPolicy.IsElevatedClient(server), signedFirstParty: CyleTix.Ipc.WindowsCallerTrust.IsFirstPartyClient(server)))
                            throw new UnauthorizedAccessException("Privileged IPC requires an elevated administrator");
                        resp = Dispatch(cmd, req.Arg);
                    }
                    catch (Exception e)
                    {
                        // The failure is returned as Ok=false with the exception type and message,
                        // and the connection stays open for the next request.
                        resp = new IpcResponse { Ok = false, Cmd = cmd, Error = $"{e.GetType().Name}: {e.Message}" };
                    }
                    // Exactly one single-line JSON response is written per request.
                    w.WriteLine(JsonSerializer.Serialize(resp, IpcJsonContext.Default.IpcResponse));
                    // The acknowledgement is written before the queue is completed, so the client
                    // receives it. A shutdown that returns Ok=false keeps the connection open.
                    if (cmd == "shutdown" && resp.Ok)
                    {
                        _worker!.Complete();
                        break;
                    }
                }
            }
        }
        catch (Exception e) { Log($"ipc-client ended: {e.GetType().Name}: {e.Message}"); }
        finally { Log("client disconnected"); }
    }

    /// <summary>
    /// Routes one lowercase command. init, loadbases, updatepav, scan, scanfolder and shutdown hand
    /// work to _worker.Run. ping, cancel, getfreshness, getdefinitions and totalrecords answer
    /// directly on the client thread from the shared fields.
    /// </summary>
    private static IpcResponse Dispatch(string cmd, string? arg)
    {
        // After shutdown only a repeated shutdown is processed; every other command gets an error
        // without reaching the engine.
        if (_shuttingDown && cmd != "shutdown")
            return new IpcResponse { Ok = false, Cmd = cmd, Error = "engine host is shutting down" };
        switch (cmd)
        {
            case "ping":
                return new IpcResponse { Ok = true, Cmd = cmd };

            case "crash":
                // Crash-recovery test hook only: abort abnormally while the pipe is connected.
                Log("crash command: aborting abnormally (test)");
                Environment.FailFast("crash command (test)");
                return new IpcResponse { Ok = false, Cmd = cmd };

            case "init":
                // The argument is the bundled definition directory, optionally
                // prefixed with "set:<name>|" to force a definition set.
                _worker!.Run(() =>
                {
                    string requested = arg ?? "";
                    // For example, "set:previous|C:\defs" splits at '|', so _forcedDefinitionSet
                    // becomes "previous" and requested becomes "C:\defs".
                    if (requested.StartsWith("set:", StringComparison.Ordinal) && requested.IndexOf('|') > 0)
                    {
                        int split = requested.IndexOf('|');
                        _forcedDefinitionSet = requested[4..split];
                        requested = requested[(split + 1)..];
                    }
                    else _forcedDefinitionSet = "";
                    // A blank directory falls back to the process's current directory.
                    _bundledDirectory = string.IsNullOrWhiteSpace(requested) ? Environment.CurrentDirectory : requested;
                    LoadPav(_bundledDirectory);
                    // Reached only if LoadPav did not throw, so a failed init leaves _engineInited
                    // as it was.
                    _engineInited = true;
                });
                return new IpcResponse { Ok = true, Cmd = cmd, EngineVersion = "1.0.2" };

            case "loadbases":
                _worker!.Run(() =>
                {
                    // An existing argument directory is used first, then init's bundled directory,
                    // then the last loaded directory. Directory.Exists(null) is false, so a
                    // missing argument also falls back.
                    LoadPav(Directory.Exists(arg) ? arg : (_bundledDirectory.Length > 0 ? _bundledDirectory : _engineDirectory!));
                });
                // The counts are read on the client thread after Run returns, so another load that
                // runs in between can change what is reported.
                return new IpcResponse { Ok = true, Cmd = cmd, BaseCount = _baseCount, TotalRecords = _pav!.TotalRecords, Hybrid = CyleTix.Detection.PavHybridTelemetry.Current };

            case "updatepav":
                string loadedDir = _worker!.Run(() =>
                {
                    string activeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "CyleTix", "Definitions");
                    // The feed update is waited on synchronously inside the engine work, so other
                    // queued engine work waits for it. The returned directory goes back to the
                    // client as EngineVersion.
                    string newDir = CyleTix.Detection.PavFeedClient.UpdateAsync(activeRoot).GetAwaiter().GetResult();
                    LoadPav(activeRoot);
                    return newDir;
                });
                return new IpcResponse { Ok = true, Cmd = cmd, EngineVersion = loadedDir, BaseCount = _baseCount, TotalRecords = _pav!.TotalRecords, Hybrid = CyleTix.Detection.PavHybridTelemetry.Current };

            case "getfreshness":
                // Answered without the engine worker, using the live session when one is open.
                return new IpcResponse { Ok = true, Cmd = cmd, DefinitionFreshness = CyleTix.Detection.DefinitionFreshness.ToWire(FirstPartyFreshness()) };

            case "getdefinitions":
                // Ok reflects only whether an init has completed. Before any load, the counts read
                // -1 and 0.
                return new IpcResponse { Ok = _engineInited, Cmd = cmd, EngineVersion = "1.0.2",
                    BaseCount = _baseCount, TotalRecords = _pav?.TotalRecords ?? 0, Hybrid = CyleTix.Detection.PavHybridTelemetry.Current, DefinitionFreshness = CyleTix.Detection.DefinitionFreshness.ToWire(FirstPartyFreshness()) };

            case "totalrecords":
                return new IpcResponse { Ok = _engineInited, Cmd = cmd, TotalRecords = _pav?.TotalRecords ?? 0 };

            case "cancel":
                // Honored by the folder-scan loop; delivered on a second connection
                // while the scan is queued on (or running on) the engine thread.
                _folderCancel = true;
                Log("cancel requested");
                return new IpcResponse { Ok = true, Cmd = cmd };

            case "scan":
                var path = arg ?? "";
                // The flag is cleared before each single-file scan, discarding a cancel left over
                // from earlier work; ScanOne itself never checks it.
                var scan = _worker!.Run(() => { _folderCancel = false; return ScanOne(path); });
                Log($"scan {Path.GetFileName(path)} -> {scan.Verdict} raw={scan.RawCheckResult} name=\"{scan.VirusNameDisplay}\"");
                return new IpcResponse { Ok = true, Cmd = cmd, Scan = scan };

            case "scanfolder":
                var root = arg ?? "";
                var folder = _worker!.Run(() => ScanFolder(root));
                Log($"scanfolder {root} -> scanned={folder.FilesScanned} detected={folder.Detected} cancelled={folder.Cancelled}");
                // Ok is false when any file errored, even if the walk finished; detections alone
                // leave Ok true.
                return new IpcResponse
                {
                    Ok = folder.Errors == 0,
                    Cmd = cmd,
                    Folder = folder,
                    Error = folder.Errors > 0 ? "One or more files could not be fully scanned" : null
                };

            case "shutdown":
                // Refuse further work, then release the definitions on the
                // engine thread before acknowledging.
                _shuttingDown = true;
                Log("engine process shutdown requested");
                // The session is released as engine work, so it does not overlap a scan run
                // through the worker; _pav stays loaded until Main's final cleanup.
                _worker!.Run(() =>
                {
                    _definitions?.Dispose();
                    _definitions = null;
                });
                return new IpcResponse { Ok = true, Cmd = cmd };

            default:
                return new IpcResponse { Ok = false, Cmd = cmd, Error = "unknown command" };
        }
    }

    // One file scan: empty files are clean, unreadable files are errors; then
    // the first-party definitions, the ACE check, the EICAR test file and
    // finally the signed PAV bases.
    private static ScanResultDto ScanOne(string path)
    {
        // Metadata-only pre-open for empty files.
        try { using var z = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); if (z.Length == 0) return new ScanResultDto { Path = path, RawCheckResult = 0, Verdict = "CLEAN", VirusName = "", VirusNameDisplay = "", VirusType = "", ModuleName = "CyleTix.PAV", FileKind = 0 }; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new ScanResultDto { Path = path, RawCheckResult = -1, Verdict = "ERROR_KERNEL", LastError = "File unreadable or locked: " + e.GetType().Name }; }
        // The probe above shares read, write and delete, so a file another program holds open can
        // still be measured. Past that probe, every exception becomes ERROR_KERNEL.
        try
        {
            // A rejected first-party store fails every remaining scan here, without falling back
            // to the signed bases.
            if (_definitionError is not null)
                throw new InvalidDataException(_definitionError);
            // The first-party session runs first; the result is null when no session is open.
            CyleTix.Detection.DetectionResult? first = _definitions?.Scan(path, DateTimeOffset.UtcNow);
            if (first?.Detected == true)
            {
                Log("first-party " + first.Display);
                // DetectionIds lists every hit, while PackageSequence is taken from the first hit.
                return new ScanResultDto { Path = path, Verdict = "DETECTED", RawCheckResult = 2, VirusName = first.Display,
                    VirusNameDisplay = first.Display, ModuleName = "CyleTix.PAV",
                    DetectionIds = first.Hits.Select(h => h.Id).ToList(), PackageSequence = first.Hits[0].PackageSequence };
            }
            // An ACE archive is reported as an error rather than clean, and the EICAR and PAV
            // checks are skipped for it.
            if (CyleTix.Detection.ArchiveSupport.IsUnsupportedAce(path))
            {
                Log("archive unsupported/skipped: ACE (unace.api is not shipped)");
                return new ScanResultDto { Path = path, Verdict = "ERROR_KERNEL", LastError = "Unsupported archive skipped: ACE" };
            }
            // Only an exact EICAR file matches here; other content is left to the signed bases.
            if (IsActualEicarFile(path))
            {
                return Hit(path, "EICAR-Test-File");
            }
            if (_pav is not null)
            {
                // A null name means no base matched.
                string? name = _pav.Scan(path);
                return name is null ? new ScanResultDto { Path = path, Verdict = "CLEAN", ModuleName = "CyleTix.PAV" } : Hit(path, name);
            }
            // Reached only when no signed set is loaded: the result is clean if a first-party
            // session is open, otherwise an error.
            if (_definitions is null) throw new InvalidDataException("PAV definitions not loaded");
            return new ScanResultDto { Path = path, Verdict = "CLEAN", ModuleName = "CyleTix.PAV" };
        }
        catch (Exception e)
        {
            // The HRESULT is printed as eight hex digits; for example, an HResult of -1 prints as
            // 0xFFFFFFFF.
            Log($"first-party scan incomplete: {e.GetType().Name} HRESULT=0x{e.HResult:X8}: {e.Message}");
            return new ScanResultDto { Path = path, Verdict = "ERROR_KERNEL",
                LastError = $"First-party scan incomplete: {e.GetType().Name} (0x{e.HResult:X8})" };
        }
    }

    /// <summary>
    /// Detection result with raw code 2, using the same name for both name fields.
    /// </summary>
    private static ScanResultDto Hit(string path, string name) => new()
    { Path = path, RawCheckResult = 2, Verdict = "DETECTED", VirusName = name, VirusNameDisplay = name, ModuleName = "CyleTix.PAV" };

    /// <summary>
    /// Walks every file under root recursively, checking the cancel flag before each file. A
    /// missing root returns an empty result that is not marked cancelled.
    /// </summary>
    private static FolderScanDto ScanFolder(string root)
    {
        _folderCancel = false;
        var res = new FolderScanDto { Root = root };
        if (!Directory.Exists(root)) return res;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Cancel is checked only between files, so a file already being scanned finishes
            // first.
            if (_folderCancel) { res.Cancelled = true; break; }
            var r = ScanOne(file);
            res.FilesScanned++;
            // Errors and detections are counted separately. Only the first 100 detections are
            // listed, as "name :: path", while Detected keeps counting past that.
            if (r.Verdict == "ERROR_KERNEL") res.Errors++;
            else if (r.Verdict is not ("CLEAN" or "ERROR_KERNEL"))
            { res.Detected++; if (res.Detections.Count < 100) res.Detections.Add(r.VirusNameDisplay + " :: " + file); }
        }
        return res;
    }

    // --selftest-queue: prove concurrent submitters are serialized onto the
    // engine thread. Tests exactly one process's queue (see Main()).
    private static int SelfTestQueue(string[] args)
    {
        string? dir = ArgVal(args, "--engine-dir");
        // Requires a pav.set file in the engine directory; otherwise the test exits with 2.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || !File.Exists(Path.Combine(dir, "pav.set")))
        {
            Console.Error.WriteLine("selftest-queue requires --engine-dir with an existing pav.set"); return 2;
        }

        // Appends a trailing separator, so C:\defs becomes C:\defs\.
        if (!dir.EndsWith(Path.DirectorySeparatorChar)) dir += Path.DirectorySeparatorChar;
        // Missing or non-integer arguments default to 100 jobs from 8 producers.
        int jobs = int.TryParse(ArgVal(args, "--jobs"), out int j) ? j : 100;
        int producers = int.TryParse(ArgVal(args, "--producers"), out int p) ? p : 8;
        Log($"selftest-queue: dir={dir} jobs={jobs} producers={producers}");

        // A fresh worker is created; this mode never starts the pipe server.
        _worker = new EngineWorker();
        // A small temporary text file that is expected to scan clean with raw result 0.
        string clean = Path.Combine(Path.GetTempPath(), "CyleTix-queue-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(clean, "harmless");
        int badResults = 0, submitted = 0, setupFail = 0;
        // The driver thread submits work while the main thread runs the consumer loop. The
        // driver's finally completes the queue on success, early return or exception, so
        // RunConsumerLoop can return.
        var driver = new Thread(() =>
        {
            try
            {
                LogStage("init", "start");
                _worker.Run(() =>
                {
                    LoadPav(dir);
                });
                LogStage("init", "pass");
                LogStage("loadbases", "start");
                // A load that leaves zero or fewer bases fails setup with exit code 3.
                if (_baseCount <= 0) { setupFail = 3; LogStage("loadbases", "fail"); return; }
                LogStage("loadbases", "pass");
                LogStage("scan", "start");
                var threads = new List<Thread>();
                // Jobs are split as evenly as possible: 100 jobs over 8 producers gives 13 each to
                // the first 4 and 12 to the rest (4×13 + 4×12 = 100).
                int per = jobs / producers, extra = jobs % producers;
                for (int i = 0; i < producers; i++)
                {
                    int mine = per + (i < extra ? 1 : 0);
                    var t = new Thread(() =>
                    {
                        for (int k = 0; k < mine; k++)
                        {
                            Interlocked.Increment(ref submitted);
                            // Any nonzero raw result counts as bad, including -1 for an unreadable
                            // file.
                            if (_worker.Run(() => ScanOne(clean).RawCheckResult) != 0)
                                Interlocked.Increment(ref badResults);
                        }
                    });
                    threads.Add(t); t.Start();
                }
                foreach (var t in threads) t.Join();
                LogStage("scan", "complete");
                LogStage("shutdown", "process-exit-deferred");
            }
            finally { _worker.Complete(); }
        }) { IsBackground = true, Name = "selftest-driver" };
        driver.Start();
        _worker.RunConsumerLoop();
        driver.Join();

        // This is the peak concurrency measured by the worker, and the test passes only if it is
        // exactly 1.
        int maxSeen = _worker.MaxObservedConcurrency;
        long processed = _worker.Processed;
        _worker.Dispose();
        // Only an IOException from the delete is ignored.
        try { File.Delete(clean); } catch (IOException) { }

        if (setupFail != 0)
        {
            Console.WriteLine($"FAIL setup step (code {setupFail})"); return setupFail;
        }
        // Passing needs no bad results, every job submitted and a peak of exactly 1, so a peak of
        // 0 (nothing ran) also fails.
        bool pass = badResults == 0 && submitted == jobs && maxSeen == 1;
        Console.WriteLine($"submitted={submitted} processed={processed} cleanScans_bad={badResults} maxConcurrency={maxSeen} (must be 1)");
        Console.WriteLine(pass ? "SELFTEST-QUEUE: PASS" : "SELFTEST-QUEUE: FAIL");
        _definitions?.Dispose();
        _pav?.Dispose();
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Opens the first-party store at root for the command-line modes. With required false and no
    /// installed.pavdefs it returns without changing anything. Any failure sets _definitionError
    /// and still tries to read freshness for reporting, falling back to an empty snapshot.
    /// </summary>
    private static void LoadDefinitions(string root, bool required, string? scratchRoot = null)
    {
        try
        {
            if (!File.Exists(Path.Combine(root, "installed.pavdefs")) && !required)
            {
                Log("first-party definitions not provisioned; PAV bases required");
                return;
            }
            var store = new CyleTix.Detection.DefinitionStore(root, CyleTix.Detection.PackageVerifier.TrustedPublicKey,
                Path.Combine(AppContext.BaseDirectory, "yara-tools"));
            // Freshness is read before the open, so a failed open still leaves a snapshot. After a
            // successful open it is replaced with the session's own view.
            _initialFreshness = store.ReadFreshness(DateTimeOffset.UtcNow);
            _definitions = store.Open(DateTimeOffset.UtcNow, scratchRoot);
            _initialFreshness = _definitions.Freshness(DateTimeOffset.UtcNow);
            // A non-empty rollback reason is logged together with the recovery state and time, and
            // is also sent to telemetry.
            if (_initialFreshness.RollbackReason.Length > 0)
            {
                Log($"definitions {_initialFreshness.RecoveryState}: {_initialFreshness.RollbackReason} at {_initialFreshness.RollbackTime}");
                CyleTix.Telemetry.SentryTelemetry.DefinitionRecovery(_initialFreshness.RecoveryState, _initialFreshness.RollbackReason);
            }
            Log("verified first-party definitions loaded");
        }
        catch (Exception e)
        {
            // The exception details go only to the log; ScanOne surfaces just this fixed message.
            _definitionError = "First-party definitions rejected";
            try { _initialFreshness = new CyleTix.Detection.DefinitionStore(root, CyleTix.Detection.PackageVerifier.TrustedPublicKey, Path.Combine(AppContext.BaseDirectory, "yara-tools")).ReadFreshness(DateTimeOffset.UtcNow); } catch { _initialFreshness = new(); }
            if (_initialFreshness.RollbackReason.Length > 0)
            {
                Log($"definitions {_initialFreshness.RecoveryState}: {_initialFreshness.RollbackReason} at {_initialFreshness.RollbackTime}");
                CyleTix.Telemetry.SentryTelemetry.DefinitionRecovery(_initialFreshness.RecoveryState, _initialFreshness.RollbackReason);
            }
            Log($"first-party definitions rejected: {e.GetType().Name} HRESULT=0x{e.HResult:X8}: {e.Message}");
        }
    }

    // The genuine EICAR test file: the 68-byte test text, followed only by
    // whitespace (tab, LF, CR, space), at most 128 bytes in total.
    private static bool IsActualEicarFile(string path)
    {
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Size bounds are checked before reading, so no more than 128 bytes are ever read into
            // memory. Any open or read error, including a locked file, counts as not EICAR.
            if (s.Length < 68 || s.Length > 128) return false;
            byte[] raw = new byte[(int)s.Length]; s.ReadExactly(raw);
            return IsActualEicarContent(raw);
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares the first pattern-length bytes with the test text one character at a time. After
    /// the text, only CR, LF, space and tab are allowed.
    /// </summary>
    private static bool IsActualEicarContent(ReadOnlySpan<byte> content)
    {
        if (content.Length < 68 || content.Length > 128) return false;
        string p = CyleTix.Canary.TestPattern.Text();
        for (int i = 0; i < p.Length; i++) if (content[i] != p[i]) return false;
        for (int i = p.Length; i < content.Length; i++) { byte b = content[i]; if (b is not (13 or 10 or 32 or 9)) return false; }
        return true;
    }

    /// <summary>
    /// Maps a raw native result: 0 is clean, while negatives and one specific low-16-bit value are
    /// errors. Otherwise the low byte 1, 2 or 3 selects INFECTED, DETECTED or SUSPICION. For
    /// example, 0x102 has low byte 2 and maps to DETECTED, while 7 maps to ERROR_KERNEL.
    /// </summary>
    private static string Verdict(int raw)
    {
        if (raw == 0) return "CLEAN";
        if (raw < 0 || (raw & 0xffff) == 0xee8e) return "ERROR_KERNEL";
        return (raw & 0xff) switch { 1 => "INFECTED", 2 => "DETECTED", 3 => "SUSPICION", _ => "ERROR_KERNEL" };
    }

    /// <summary>
    /// Self-test of ScanOne's empty-file and locked-file paths, Verdict and the EICAR matcher, run
    /// with no definitions loaded. It prints PASS or FAIL for each check and exits with 1 if any
    /// check failed.
    /// </summary>
    private static int SelfTestFileClassification(string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "classification-" + Guid.NewGuid().ToString("N") + ".txt");
        int passed = 0, failed = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) passed++; else failed++; }
        try
        {
            File.WriteAllBytes(path, []);
            Check("empty file is CLEAN before native initialization", ScanOne(path).Verdict == "CLEAN");
            // Holding a FileShare.None handle makes ScanOne's pre-open fail, which yields
            // ERROR_KERNEL.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Check("locked file is ERROR_KERNEL", ScanOne(path).Verdict == "ERROR_KERNEL");
            Check("raw 7 is ERROR_KERNEL", Verdict(7) == "ERROR_KERNEL");
            Check("raw 0 is CLEAN", Verdict(0) == "CLEAN");
            Check("raw 1/2/3 preserve native detection", Verdict(1) == "INFECTED" && Verdict(2) == "DETECTED" && Verdict(3) == "SUSPICION");
            byte[] eicar = CyleTix.Canary.TestPattern.Bytes();
            Check("exact 68-byte EICAR accepted", eicar.Length == 68 && IsActualEicarContent(eicar));
            Check("EICAR plus CRLF accepted", IsActualEicarContent(eicar.Concat(new byte[] { 13, 10 }).ToArray()));
            // 68 filler bytes followed by the marker text: the first bytes differ from the
            // pattern, so the content is rejected.
            Check("marker phrase alone rejected", !IsActualEicarContent(Encoding.ASCII.GetBytes(new string('x', 68) + CyleTix.Canary.TestPattern.MarkerText())));
            Check("arbitrary suffix rejected", !IsActualEicarContent(eicar.Concat(new byte[] { (byte)'A' }).ToArray()));
            // Changing the first byte makes the prefix comparison fail.
            eicar[0] = 0;
            Check("modified EICAR rejected", !IsActualEicarContent(eicar));
        }
        finally { File.Delete(path); }
        Console.WriteLine($"FILE-CLASSIFICATION: {passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Returns the value after the first exact, case-sensitive match of key, or null when key is
    /// absent or is the last argument. For example, ["--jobs","5"] gives "5" and ["--jobs"] gives
    /// null.
    /// </summary>
    private static string? ArgVal(string[] args, string key)
    {
        int i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// All diagnostics go to standard error, so standard output carries only the JSON and result
    /// lines of the command-line modes.
    /// </summary>
    private static void Log(string m) => Console.Error.WriteLine("[host] " + m);
    /// <summary>
    /// The "O" format writes a round-trip ISO 8601 timestamp.
    /// </summary>
    internal static void LogStage(string name, string status) => Log($"selftest-queue stage={name} status={status} utc={DateTimeOffset.UtcNow:O}");
}
