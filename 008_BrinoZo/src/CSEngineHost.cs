/*
 * Drives a separate scanning host process over a line-based JSON named pipe. It finds or starts
 * the host, connects, and sends init then loadbases to load definitions. After that it forwards
 * scan, cancel, freshness, update and shutdown requests. Each request writes one JSON object with
 * cmd and arg as a line and reads exactly one JSON reply line, so all traffic shares a single
 * pipe, reader and writer behind the static _gate lock. Writes and reads run on helper threads so
 * each call can be bounded; definition loading is bounded instead by watching the host's CPU time
 * and bytes read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

using CyleTix.Detection;
using CyleTix.Telemetry;


namespace BrinoZo
{
    /// <summary>
    /// Named-pipe client for the CyleTixEngineHost process, which loads the
    /// definitions and scans files on behalf of the service.
    /// </summary>
    class CSEngineHost
    {
        /// <summary>
        /// Used both as the client pipe name and as the --pipe argument given to a directly spawned
        /// host, so both sides agree on it; being a mutable static, changing it before initEngine
        /// affects every later call.
        /// </summary>
        public static string PipeName = "CyleTix.EngineHost";
        /// <summary>
        /// Sent as the argument of every loadbases request, including the replay after a reconnect
        /// in Send.
        /// </summary>
        public static string SetFile = "pav.set";

        /// <summary>
        /// Bounds pipe connection and is also the reply bound for commands with no specific timeout
        /// in SendLocked, and the fallback when a non-positive bound reaches SendLockedBounded.
        /// </summary>
        private const int ConnectTimeoutMs = 15000;
        private const int IoTimeoutMs = 15000;
        // Upper bound used only when the host's process cannot be observed.
        private const int LoadBasesTimeoutMs = 120000;
        // Loading is abandoned only after the host has made no CPU or read
        // progress for this long.
        private const int LoadNoProgressMs = 90000;
        /// <summary>
        /// Consecutive failed initEngine attempts; picks the definition set passed to init and is
        /// reset to zero only after a load that reports bases and records.
        /// </summary>
        private static int _failedLoads;
        /// <summary>
        /// Written by the loading thread inside the gate and read through LoadPercent without the
        /// gate, hence volatile; set to 0 at the start of each initEngine and only raised
        /// afterwards.
        /// </summary>
        private static volatile int _loadPercent;
        private const int ScanTimeoutMs = 60000;
        private const int ShutdownWaitMs = 10000;
        /// <summary>
        /// Serializes all pipe traffic: the protocol is strict request/reply on one stream, so
        /// interleaved requests would read each other's replies. Monitor is reentrant, so
        /// reloadEngine can call freeEngine and initEngine while already holding it.
        /// </summary>
        private static readonly object _gate = new object();
        private static readonly JavaScriptSerializer _jss = new JavaScriptSerializer();

        /// <summary>
        /// Matches the Win32 IO_COUNTERS layout field for field, six 64-bit values in the order
        /// GetProcessIoCounters fills them; only ReadBytes is used, to detect load progress.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperations;
            public ulong WriteOperations;
            public ulong OtherOperations;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
        }

        /// <summary>
        /// Resolves the process id of the pipe's server so a load can be watched through that
        /// process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(
            IntPtr pipe, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(
            IntPtr process, out IoCounters counters);

        /// <summary>
        /// Used only as the probe in PipeExists.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);
        private static string _engineVersion = "";
        /// <summary>
        /// -1 means no count has been received yet; getSignatureCount reports that as 0.
        /// </summary>
        private static int _totalRecords = -1;
        /// <summary>
        /// Reports 100 once the engine is ready, otherwise the estimate from the current or last
        /// load.
        /// </summary>
        public static int LoadPercent { get { return _ready ? 100 : _loadPercent; } }

        /// <summary>
        /// Returns an empty string once the pipe is found, or a string starting with ERROR. It
        /// first tries to start the installed host service and waits up to 8 s for Running; if the
        /// service controller throws, or the service path ends with no pipe, it spawns the host
        /// directly. It then polls every 250 ms for up to 12 s, which is 48 polls.
        /// </summary>
        public static string EnsureHostProcess()
        {
            try
            {
                if (PipeExists())
                    return "";

                bool launchedByService = false;
                try
                {
                    // Prefer the installed host service when it is available.
                    using (var sc = new System.ServiceProcess.ServiceController("CyleTixEngineHost"))
                    {
                        if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            CSLog.addInfoLog("CSEngineHost: starting CyleTixEngineHost service...");
                            sc.Start();
                            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(8));
                        }
                    }
                }
                catch (Exception esvc)
                {
                    CSLog.addInfoLog("CSEngineHost: CyleTixEngineHost service unavailable (" + esvc.Message + "); trying direct spawn");
                    SpawnHostDirect();
                    // Records that a direct spawn already happened so the check below does not
                    // spawn a second host.
                    launchedByService = true;
                }

                // Service path did not bring up the pipe → spawn host directly.
                if (!launchedByService && !PipeExists())
                {
                    CSLog.addInfoLog("CSEngineHost: pipe still absent after service path; direct spawn");
                    SpawnHostDirect();
                }

                // Wait for pipe listen (up to 12s).
                for (int i = 0; i < 12000; i += 250)
                {
                    if (PipeExists())
                        return "";
                    Thread.Sleep(250);
                }
                return "ERROR: ENGINEHOST_PIPE_TIMEOUT waiting for pipe '" + PipeName + "'";
            }
            catch (Exception ex)
            {
                return "ERROR: EnsureHostProcess: " + ex.Message;
            }
        }

        /// <summary>
        /// Any exception from the probe counts as no pipe.
        /// </summary>
        private static bool PipeExists()
        {
            try
            {
                return WaitNamedPipe(@"\\.\pipe\" + PipeName, 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the host with --pipe and the current pipe name, unless no executable exists or a
        /// same-named host already serves the pipe. Same-named hosts without a pipe are killed
        /// first, waiting up to 3 s each, because a second instance with the same pipe name would
        /// compete for it.
        /// </summary>
        private static void SpawnHostDirect()
        {
            string exe = FindHostExe();
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                CSLog.addErrorLog("CSEngineHost: ENGINEHOST_EXE_MISSING");
                return;
            }

            // Reap any leftover host (service with no pipe, crashed mid-load, etc.)
            // before spawning — otherwise a second instance with the same pipe name
            // competes and one side starves waiting on CreateNamedPipe.
            Process[] existing = Process.GetProcessesByName("CyleTixEngineHost");
            if (existing != null && existing.Length > 0)
            {
                if (PipeExists())
                {
                    CSLog.addInfoLog("CSEngineHost: CyleTixEngineHost already running (pid=" + existing[0].Id + ")");
                    return;
                }
                CSLog.addWarningLog("CSEngineHost: stale CyleTixEngineHost without pipe — killing before respawn");
                foreach (Process p in existing)
                {
                    try { p.Kill(); }
                    catch
                    {
                        // The process may exit between enumeration and this call.
                    }
                    try { p.WaitForExit(3000); }
                    catch
                    {
                        // The process may disappear between enumeration and this call.
                    }
                }
            }

            Process child = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                Arguments = "--pipe " + PipeName,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            CSLog.addInfoLog("CSEngineHost: spawned CyleTixEngineHost pid=" + (child == null ? "?" : child.Id.ToString()) + " exe=" + exe);
        }

        /// <summary>
        /// Checks the environment variable below first, then the four candidate paths in order,
        /// returning the first that exists as a full path. When none exist it still returns the
        /// first candidate, which SpawnHostDirect then rejects through File.Exists.
        /// </summary>
        private static string FindHostExe()
        {
            string env = Environment.GetEnvironmentVariable("CYLETIX_ENGINEHOST_EXE");
            if (!string.IsNullOrEmpty(env) && File.Exists(env))
                return env;

            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] candidates =
            {
                Path.Combine(pf, "CyleTix", "engine-host", "CyleTixEngineHost.exe"),
                Path.Combine(pf, "CyleTix", "service", "CyleTixEngineHost.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "CyleTixEngineHost.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "..", "engine-host", "CyleTixEngineHost.exe"),
            };
            foreach (string c in candidates)
            {
                try
                {
                    string full = Path.GetFullPath(c);
                    if (File.Exists(full))
                        return full;
                }
                catch
                {
                    // Ignore invalid candidate paths; the next candidate may be the host.
                }
            }
            return candidates[0];
        }

        // ------------------------------------------------------------------
        // Public engine API
        // ------------------------------------------------------------------

        /// <summary>Trigger an out-of-band signed database update via the host.</summary>
        public static string UpdatePavDefinitions()
        {
            // Asks the host to apply a definition update, allowing 600000 ms (10 minutes) for the
            // reply. Connect first disposes any current pipe and opens a new one. Throws
            // IOException when the host is unreachable or the reply lacks ok true; otherwise
            // stores totalRecords and returns the reported engine version, or an empty string.
            lock (_gate)
            {
                if (!Connect()) throw new IOException("PAV host unavailable");
                var resp = SendLockedBounded("updatepav", null, 600000);
                if (!Bool(resp, "ok")) throw new IOException("Signed PAV update rejected");
                _totalRecords = Int(resp, "totalRecords", -1);
                return Str(resp, "engineVersion");
            }
        }

        public static string initEngine(string sEngineDir)
        {
            // Runs the full startup: ensure the host, connect, init, loadbases. Returns the engine
            // version, asOK when the host reported none, or an ERROR string. _ready is cleared
            // first and set only after loadbases reports ok, at least one base and a positive
            // record count. Every failure increments _failedLoads so the next attempt may choose
            // another definition set; exceptions also drop the pipe.
            lock (_gate)
            {
                try
                {
                    _engineDir = sEngineDir;
                    _ready = false;

                    string eh = EnsureHostProcess();
                    if (!string.IsNullOrEmpty(eh) && eh.StartsWith("ERROR:"))
                        return eh;
                    if (!Connect())
                        return "ERROR: cannot connect to CyleTixEngineHost (pipe '" + PipeName + "')";

                    _loadPercent = 0;
                    string definitionSet = ProtectionStatePolicy.DefinitionSetForAttempt(_failedLoads);
                    if (definitionSet.Length != 0)
                    {
                        CSLog.addWarningLog(
                            "Engine load failed " + _failedLoads +
                            " times; trying definition set: " + definitionSet);
                    }
                    // With a definition set chosen the argument becomes set:<set>|<dir>, e.g. set
                    // B and directory C:\eng give set:B|C:\eng; otherwise it is just the
                    // directory. These go through SendLocked, so a pipe error here is not retried
                    // and the reply wait follows load progress.
                    var init = SendLocked(
                        "init", definitionSet.Length == 0
                            ? sEngineDir : "set:" + definitionSet + "|" + sEngineDir);
                    _engineVersion = Str(init, "engineVersion");
                    if (!Bool(init, "ok"))
                    {
                        _failedLoads++;
                        return "ERROR: EngineHost init failed: " + Str(init, "error");
                    }

                    var loaded = SendLocked("loadbases", SetFile);
                    _totalRecords = Int(loaded, "totalRecords", -1);
                    if (!Bool(loaded, "ok") || Int(loaded, "baseCount", 0) <= 0 || _totalRecords <= 0)
                    {
                        _failedLoads++;
                        return "ERROR: EngineHost loaded no valid definitions";
                    }
                    _failedLoads = 0;

                    _ready = true;
                    // Resets the three date fields to MinValue.
                    refreshDBDate();
                    return string.IsNullOrEmpty(_engineVersion) ? "asOK" : _engineVersion;
                }
                catch (Exception ex)
                {
                    _failedLoads++;
                    CSLog.addErrorLog("CSEngineHost.initEngine: " + ex.Message);
                    Cleanup();
                    _ready = false;
                    return "ERROR: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Tears down host and pipe, returning OK, NOT_INITIALIZED, TIMEOUT_GATE or an ERROR
        /// string, with _ready false on every path. It waits at most 10 s for the gate and, if a
        /// scan still holds it, kills the host without a handshake. Otherwise it sends shutdown
        /// bounded at 10 s, only logs a failure, and then always force closes, killing every
        /// process with the host's name.
        /// </summary>
        public static string freeEngine()
        {
            // Never block behind a scan stuck in native host code. Give a short
            // bounded shutdown attempt, then tear down the pipe/process so the
            // caller (e.g. updateEngine) can proceed.
            const int gateWaitMs = ShutdownWaitMs;
            bool gateHeld = false;
            try
            {
                // Succeeds at once when the caller already holds _gate, as reloadEngine does.
                Monitor.TryEnter(_gate, gateWaitMs, ref gateHeld);
                if (!gateHeld)
                {
                    CSLog.addWarningLog("CSEngineHost.freeEngine: gate busy; forcing Cleanup without shutdown handshake");
                    ForceCloseHost();
                    _ready = false;
                    return "TIMEOUT_GATE";
                }

                try
                {
                    if (_pipe == null)
                    {
                        ForceCloseHost();
                        _ready = false;
                        return "NOT_INITIALIZED";
                    }

                    try
                    {
                        // Bound the OS-level send/receive as well: managed
                        // Dispose can still wait while the native host is busy.
                        try
                        {
                            if (_pipe != null)
                            {
                                // Setting these can throw on pipe streams that do not support
                                // timeouts; that is ignored, and the thread-based bound in
                                // SendLockedBounded still applies.
                                _pipe.ReadTimeout = ShutdownWaitMs;
                                _pipe.WriteTimeout = ShutdownWaitMs;
                            }
                        }
                        catch
                        {
                            // Some pipe stream attributes are advisory.
                        }
                        SendLockedBounded("shutdown", null, ShutdownWaitMs);
                    }
                    catch (Exception ex)
                    {
                        CSLog.addWarningLog("CSEngineHost.freeEngine shutdown: " + ex.Message);
                    }

                    ForceCloseHost();
                    _ready = false;
                    return "OK";
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("CSEngineHost.freeEngine: " + ex.Message);
                    ForceCloseHost();
                    _ready = false;
                    return "ERROR: " + ex.Message;
                }
            }
            finally
            {
                if (gateHeld) Monitor.Exit(_gate);
            }
        }

        /// <summary>
        /// Drops the pipe, then kills and disposes every process with the host's name, waiting up
        /// to 3 s for each and ignoring all errors so callers can always continue.
        /// </summary>
        private static void ForceCloseHost()
        {
            try
            {
                Cleanup();
            }
            catch
            {
                // Cleanup has already handled any partially initialized pipe stream.
            }
            try
            {
                Process[] procs = Process.GetProcessesByName("CyleTixEngineHost");
                foreach (Process p in procs)
                {
                    try { p.Kill(); }
                    catch
                    {
                        // The process may exit before the kill request arrives.
                    }
                    try { p.WaitForExit(3000); }
                    catch
                    {
                        // The process kill handle may be invalid after natural exit.
                    }
                    try { p.Dispose(); }
                    catch
                    {
                        // Process disposal after a failed enumeration is safe to ignore.
                    }
                }
            }
            catch
            {
                // Process enumeration can fail after the host exits naturally.
            }
        }

        /// <summary>
        /// Returns the host's freshness value passed through FromWire and ToWire, or the wire form
        /// of an empty snapshot when the gate is not free within 50 ms, the engine is not ready, or
        /// the request fails. The request is bounded at 500 ms; any failure, including that
        /// timeout, drops the pipe and clears _ready, so scans then report not initialized until
        /// initEngine runs again.
        /// </summary>
        public static string GetDefinitionFreshness()
        {
            // The native host may be busy loading or scanning.  Never turn a
            // compatibility status query into an unbounded control-pipe wait.
            FreshnessSnapshot none = new FreshnessSnapshot();
            string inactive = DefinitionFreshness.ToWire(none);
            if (!Monitor.TryEnter(_gate, 50))
                return inactive;
            try
            {
                if (!_ready || _pipe == null)
                    return inactive;

                var r = SendLockedBounded("getfreshness", null, 500);
                return DefinitionFreshness.ToWire(
                    DefinitionFreshness.FromWire(Str(r, "definitionFreshness")));
            }
            catch
            {
                Cleanup();
                _ready = false;
                return inactive;
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Returns whatever EngineVerdictPolicy.Map makes of the verdict, the display virus name
        /// (or the plain one when that is empty) and the last error. Going through Send, one pipe
        /// IOException leads to a reconnect, a replay of init and loadbases, and one more scan; a
        /// timeout is not an IOException and comes back as an ERROR string.
        /// </summary>
        public static string scanFile(string sFile)
        {
            lock (_gate)
            {
                try
                {
                    if (!_ready) return "ERROR: Engine not initialized";
                    // The scan result must arrive as a nested object under scan; any other reply
                    // gives the no scan result error.
                    var result = Obj(Send("scan", sFile), "scan");
                    if (result == null) return "ERROR: no scan result";

                    string verdict = Str(result, "verdict");
                    string virusName = Str(result, "virusNameDisplay");
                    if (string.IsNullOrEmpty(virusName)) virusName = Str(result, "virusName");
                    string lastError = Str(result, "lastError");

                    return EngineVerdictPolicy.Map(verdict, virusName, lastError);
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("CSEngineHost.scanFile [" + sFile + "]: " + ex.Message);
                    return "ERROR: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Restarts the engine with the directory of the last initEngine call. A shutdown result
        /// other than OK or NOT_INITIALIZED aborts; otherwise initEngine runs, and if it fails or
        /// leaves _ready false, all host processes are killed and initEngine runs once more after
        /// 250 ms. Returns OK or an ERROR string.
        /// </summary>
        public static string reloadEngine()
        {
            lock (_gate)
            {
                try
                {
                    if (string.IsNullOrEmpty(_engineDir)) return "ERROR: NOT_INITIALIZED";
                    string dir = _engineDir;
                    string freeRes = freeEngine();
                    if (freeRes != "OK" && freeRes != "NOT_INITIALIZED")
                        return "ERROR: engine shutdown failed during reload";
                    string r = initEngine(dir);
                    if (!_ready || r.StartsWith("ERROR", StringComparison.Ordinal))
                    {
                        // Give the loader one fresh host attempt before the
                        // caller treats the reload as failed.
                        CSLog.addWarningLog("CSEngineHost.reloadEngine: first reinitialization failed; retrying one fresh host");
                        ForceCloseHost();
                        Thread.Sleep(250);
                        r = initEngine(dir);
                    }
                    if (!_ready || r.StartsWith("ERROR", StringComparison.Ordinal))
                        return "ERROR: engine reinitialization failed: " + r;
                    return "OK";
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("CSEngineHost.reloadEngine: " + ex.Message);
                    return "ERROR: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Sends cancel through Send under the gate; failures are only logged.
        /// </summary>
        public static void requestCancel()
        {
            lock (_gate)
            {
                try { Send("cancel", null); }
                catch (Exception ex) { CSLog.addErrorLog("CSEngineHost.requestCancel: " + ex.Message); }
            }
        }

        /// <summary>
        /// Any negative value, including the -1 that means unknown, becomes 0.
        /// </summary>
        public static int getSignatureCount()
        {
            return _totalRecords >= 0 ? _totalRecords : 0;
        }

        public static short getStatus()
        {
            return _ready ? (short)1 : (short)0;
        }

        // Signature database dates; reset whenever the engine is initialized.
        public static DateTime dMainDbDate;
        public static DateTime dDailyDBDate;
        public static DateTime dDBDate;

        /// <summary>
        /// Called by initEngine after a successful load; nothing is read from the host here, so all
        /// three dates stay at MinValue.
        /// </summary>
        public static void refreshDBDate()
        {
            dMainDbDate = DateTime.MinValue;
            dDailyDBDate = DateTime.MinValue;
            dDBDate = DateTime.MinValue;
        }

        // ------------------------------------------------------------------
        // Named-pipe transport
        // ------------------------------------------------------------------

        private static NamedPipeClientStream _pipe;
        /// <summary>
        /// The reader and writer wrap _pipe and are created and disposed together with it;
        /// SendLockedBounded treats a null reader or writer as a closed pipe.
        /// </summary>
        private static StreamReader _r;
        private static StreamWriter _w;
        /// <summary>
        /// Set by initEngine and kept across teardown; Send replays init and loadbases with it
        /// after reconnecting, and reloadEngine reuses it.
        /// </summary>
        private static string _engineDir;
        /// <summary>
        /// True only between a successful load and the next teardown, failed replay or failed
        /// initEngine.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Disposes any existing pipe first, so each call replaces the current connection;
        /// connecting times out after 15 s. The UTF-8 encodings emit no byte order mark, so the
        /// first JSON line is not prefixed with one, and AutoFlush pushes each request line to the
        /// host at once. Any failure is logged and returns false.
        /// </summary>
        private static bool Connect()
        {
            try
            {
                Cleanup();
                _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                _pipe.Connect(ConnectTimeoutMs);
                _r = new StreamReader(_pipe, new UTF8Encoding(false));
                _w = new StreamWriter(_pipe, new UTF8Encoding(false));
                _w.AutoFlush = true;
                return true;
            }
            catch (Exception ex)
            {
                CSLog.addErrorLog("CSEngineHost.Connect: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// On IOException it reconnects once; when an engine directory is known it replays init and
        /// loadbases first, clearing _ready and throwing if that reload lacks ok, bases or records,
        /// then resends the command. Other exceptions, and any failure of the second attempt, reach
        /// the caller.
        /// </summary>
        private static Dictionary<string, object> Send(string cmd, string arg)
        {
            try
            {
                return SendLocked(cmd, arg);
            }
            catch (IOException)
            {
                if (!Connect()) throw;
                if (!string.IsNullOrEmpty(_engineDir))
                {
                    var init = SendLocked("init", _engineDir);
                    var loaded = SendLocked("loadbases", SetFile);
                    if (!Bool(init, "ok") || !Bool(loaded, "ok") ||
                        Int(loaded, "baseCount", 0) <= 0 || Int(loaded, "totalRecords", -1) <= 0)
                    {
                        _ready = false;
                        throw new IOException("engine host not initialized after reconnect");
                    }
                }
                return SendLocked(cmd, arg);
            }
        }

        /// <summary>
        /// Picks the bound from the command name, ignoring case: scan 60000 ms, shutdown 10000 ms,
        /// anything else 15000 ms. For init and loadbases the 120000 ms value bounds only the
        /// write, because SendLockedBounded waits for their reply by watching load progress.
        /// </summary>
        private static Dictionary<string, object> SendLocked(string cmd, string arg)
        {
            int timeoutMs = ConnectTimeoutMs;
            if (!string.IsNullOrEmpty(cmd))
            {
                if (string.Equals(cmd, "loadbases", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(cmd, "init", StringComparison.OrdinalIgnoreCase))
                    timeoutMs = LoadBasesTimeoutMs;
                else if (string.Equals(cmd, "scan", StringComparison.OrdinalIgnoreCase))
                    timeoutMs = ScanTimeoutMs;
                else if (string.Equals(cmd, "shutdown", StringComparison.OrdinalIgnoreCase))
                    timeoutMs = ShutdownWaitMs;
            }
            return SendLockedBounded(cmd, arg, timeoutMs);
        }

        /// <summary>
        /// Serializes cmd and arg as one JSON line, writes it, then reads one reply line, each on a
        /// background thread joined with the bound so a stuck host cannot block the caller; a
        /// timed-out thread keeps running but does not keep the process alive. For example scan
        /// with C:\a.exe is sent as {"cmd":"scan","arg":"C:\\a.exe"}. Returns null when the reply
        /// parses to something other than a JSON object.
        /// </summary>
        private static Dictionary<string, object> SendLockedBounded(string cmd, string arg, int timeoutMs)
        {
            if (_w == null || _r == null) throw new IOException("pipe not open");
            // A bound below 1 ms falls back to 15000 ms.
            int ioTimeout = timeoutMs < 1 ? ConnectTimeoutMs : timeoutMs;

            var payload = new Dictionary<string, object>();
            payload["cmd"] = cmd;
            payload["arg"] = arg;
            string json = _jss.Serialize(payload);

            Exception writeEx = null;
            var wt = new Thread(delegate()
            {
                try { _w.WriteLine(json); }
                catch (Exception ex) { writeEx = ex; }
            });
            wt.IsBackground = true;
            wt.Start();
            if (!wt.Join(ioTimeout))
                throw new TimeoutException("engine host IPC write timed out after " + ioTimeout + "ms for '" + cmd + "'");
            if (writeEx != null) throw writeEx;

            string line = null;
            Exception readEx = null;
            var rt = new Thread(delegate()
            {
                try { line = _r.ReadLine(); }
                catch (Exception ex) { readEx = ex; }
            });
            rt.IsBackground = true;
            rt.Start();
            if (string.Equals(cmd, "loadbases", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cmd, "init", StringComparison.OrdinalIgnoreCase))
            {
                WaitWhileLoadProgresses(rt, cmd);
            }
            else if (!rt.Join(ioTimeout))
            {
                // Dropping the pipe means a late reply to this request can never be read as the
                // answer to the next one; the next Send then reconnects.
                Cleanup();
                throw new TimeoutException("engine host IPC timed out after " + ioTimeout + "ms waiting for '" + cmd + "'");
            }
            if (readEx != null) throw readEx;
            // A null line means the stream ended, i.e. the host closed its end.
            if (line == null) throw new IOException("engine host closed the pipe");
            return _jss.DeserializeObject(line) as Dictionary<string, object>;
        }

        /// <summary>
        /// Waits for the init or loadbases reply while the host shows progress; without a pipe or
        /// server process id it falls back to a fixed 120 s wait. Otherwise it polls every 5 s,
        /// estimates load percent from bytes read against the total size of .pav files in the
        /// engine directory, and restarts a stopwatch whenever LoadProgressed reports CPU or read
        /// progress. After 90 s without progress it kills the host and throws IOException; if the
        /// host exits, the reader gets 5 more seconds.
        /// </summary>
        private static void WaitWhileLoadProgresses(Thread reader, string cmd)
        {
            uint hostPid;
            if (_pipe == null ||
                !GetNamedPipeServerProcessId(_pipe.SafePipeHandle.DangerousGetHandle(), out hostPid))
            {
                if (!reader.Join(LoadBasesTimeoutMs))
                    throw new TimeoutException("engine host IPC timed out waiting for '" + cmd + "'");
                return;
            }

            using (var host = Process.GetProcessById((int)hostPid))
            {
                long signatureBytes = 0;
                try
                {
                    foreach (string file in Directory.GetFiles(_engineDir ?? "", "*.pav"))
                        signatureBytes += new FileInfo(file).Length;
                }
                catch
                {
                    // Progress estimation is best-effort; the IO counter below
                    // still distinguishes a live load from a wedged host.
                }
                TimeSpan lastCpu = host.TotalProcessorTime;
                IoCounters counters;
                // Baseline so the estimate counts only bytes read during this load.
                long initialReadBytes = GetProcessIoCounters(host.Handle, out counters)
                    ? (long)counters.ReadBytes : 0;
                long lastReadBytes = initialReadBytes;
                Stopwatch noProgress = Stopwatch.StartNew();

                while (!reader.Join(5000))
                {
                    if (host.HasExited)
                    {
                        reader.Join(5000);
                        // The caller then sees the closed pipe as a null line or read error.
                        return;
                    }

                    host.Refresh();
                    TimeSpan cpu = host.TotalProcessorTime;
                    // When the counters cannot be read the previous value is reused, so this poll
                    // shows no read progress.
                    long readBytes = GetProcessIoCounters(host.Handle, out counters)
                        ? (long)counters.ReadBytes : lastReadBytes;
                    // Math.Max keeps the reported percentage from moving backwards between polls.
                    _loadPercent = Math.Max(
                        _loadPercent,
                        ProtectionStatePolicy.LoadPercent(
                            readBytes - initialReadBytes, signatureBytes));
                    if (ProtectionStatePolicy.LoadProgressed(lastCpu, cpu, lastReadBytes, readBytes))
                    {
                        lastCpu = cpu;
                        lastReadBytes = readBytes;
                        noProgress.Restart();
                    }
                    else if (noProgress.ElapsedMilliseconds >= LoadNoProgressMs)
                    {
                        CSLog.addWarningLog(
                            "Engine host made no load progress for " +
                            (LoadNoProgressMs / 1000) + " s; restarting it");
                        try { host.Kill(); }
                        catch
                        {
                            // The host may already have exited.
                        }
                        throw new IOException("engine host stopped making load progress");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes writer, reader and pipe in that order, ignoring errors, and nulls all three so
        /// later sends fail with pipe not open, which Send answers by reconnecting. It can be
        /// called when nothing is open.
        /// </summary>
        private static void Cleanup()
        {
            try { if (_w != null) _w.Dispose(); } catch
            {
                // Cleanup intentionally ignores partially closed pipe resources.
            }
            try { if (_r != null) _r.Dispose(); } catch
            {
                // Cleanup intentionally ignores partially closed pipe resources.
            }
            try { if (_pipe != null) _pipe.Dispose(); } catch
            {
                // Cleanup intentionally ignores partially closed pipe resources.
            }
            _w = null;
            _r = null;
            _pipe = null;
        }

        /// <summary>
        /// A null dictionary, missing key or null value gives an empty string.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return (d != null && d.TryGetValue(key, out v) && v != null) ? v.ToString() : "";
        }

        /// <summary>
        /// Convert.ToInt32 accepts the numeric types the serializer produces; a value such as abc,
        /// or a number outside the Int32 range, gives the fallback.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
            try { return Convert.ToInt32(v); } catch { return fallback; }
        }

        /// <summary>
        /// Only a real boolean true counts; the string true or the number 1 gives false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v))
                return v as Dictionary<string, object>;
            return null;
        }
    }
}
