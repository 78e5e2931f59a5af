/*
 * Connects a user-mode service to a file-system minifilter communication port, switches the driver
 * into observe or enforce mode, and runs one background thread that receives fixed-size file-event
 * messages. Each event is checked for size, version and path length, and its NT path is turned
 * into a Win32 path. Opens by processes whose image sits under the product install roots are
 * allowed without a scan; other paths go through a verdict policy that caches clean results for a
 * short time. Where the driver waits, the verdict reply goes out first, and quarantine of detected
 * files is then queued to the thread pool. Counters and a last-event record form shared state that
 * the status properties read; Start must succeed before events flow, and Stop disarms the driver,
 * closes the port and joins the worker.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BrinoZo
{
    /// <summary>
    /// M4 R5 wait-capable consumer of the PAV R5 minifilter communication port.
    ///
    /// This class does not scan files itself: it consumes messages the driver sends
    /// and calls back into the supplied Scan delegate. Detected files are handed to
    /// the supplied quarantine delegate after the verdict reply.
    ///
    /// For file-backed events the driver waits for a reply: the broker returns Block
    /// only on Detected and Allow on Clean / NotScanned / Error / missing files.
    /// </summary>
    public sealed class PavFileObserveR5Broker : IDisposable
    {
        /// <summary>Optional process-wide error counter.</summary>
        internal static Action<string> ErrorCounter;

        private static void CountError(string code)
        {
            // The delegate is read into a local once, so a concurrent reset to null between the
            // check and the call cannot throw; any exception from the counter is swallowed so
            // diagnostics cannot end the receive loop.
            try { var a = ErrorCounter; if (a != null) a(code); } catch { }
        }

        public const string PortName = @"\CyleTixFileObservePort";
        public const uint ProtocolVersion = 3;
        public const int MaxPathChars = 260;
        public const uint ModeOff = 0;
        public const uint ModeObserve = 1;
        public const uint ModeEnforce = 2;

        /// <summary>
        /// A received message is this header plus the event payload, 16 + 552 = 568 bytes, and the
        /// receive buffer is sized to exactly that.
        /// </summary>
        private const int FilterMessageHeaderSize = 16;
        private const int FilterReplyHeaderSize = 16;
        /// <summary>
        /// The payload is 32 fixed bytes followed by up to MaxPathChars UTF-16 characters: 32 + 260
        /// * 2 = 552.
        /// </summary>
        private const int FileEventPayloadSize = 552;
        /// <summary>
        /// Verdict reply payload: size, protocol version, operation id and verdict, four u32
        /// values; with the reply header the buffer is 32 bytes.
        /// </summary>
        private const int VerdictPayloadSize = 16;

        private const uint CmdQueryCapabilities = 1;
        private const uint CmdSetR5Mode = 3;

        private const uint VerdictAllow = 0;
        private const uint VerdictBlock = 1;
        /// <summary>
        /// Computed once when the type initializes; an empty array means no process is treated as a
        /// product process.
        /// </summary>
        private static readonly string[] ProductRoots = BuildProductRoots();

        // Re-entrancy guard: the broker calls the (potentially blocking) scan from its
        // own receive thread. Any file IO performed inside the scan must never re-enter
        // the wait path on the same thread.
        [ThreadStatic]
        private static bool t_inWaitPath;

        /// <summary>True while the broker thread is inside a wait-path scan.</summary>
        public static bool IsInWaitPath { get { return t_inWaitPath; } }

        /// <summary>
        /// Guards only the four last-event fields so status readers see them as one consistent set;
        /// the counters use Interlocked instead.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Func<string, RealTimeShieldVerdict> _scan;
        private readonly Action<string> _log;
        private readonly Action<string, string> _quarantine;

        /// <summary>
        /// Handle from FilterConnectCommunicationPort; IntPtr.Zero means not connected.
        /// </summary>
        private IntPtr _port = IntPtr.Zero;
        private Thread _worker;
        /// <summary>
        /// Written by Start, Stop and the worker's finally block, and read by the worker loop and
        /// IsRunning across threads.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Stop sends the disarm command only when this is not ModeOff, so it must hold the mode
        /// the driver was actually set to.
        /// </summary>
        private uint _mode;

        private long _events;
        private long _blocks;
        private long _observeDetections;
        /// <summary>
        /// Counts events allowed without a confirmed verdict: malformed messages, missing files on
        /// the wait path, unknown scan results when waiting, and unconfirmed replies.
        /// </summary>
        private long _failOpen;
        private long _quarantineQueued;
        /// <summary>
        /// Bookkeeping after a wait-path reply. A nonzero HRESULT means the driver may not have
        /// applied the verdict, so it is counted as fail-open and logged, yet a Block verdict still
        /// queues quarantine because the scan found the file. A confirmed Block increments the
        /// block counter and queues quarantine; a confirmed Allow is only recorded.
        /// </summary>
        internal void ApplyWaitReplyOutcome(
            string path,
            uint processId,
            uint verdict,
            int replyHr,
            string name,
            bool qaFast = false)
        {
            if (replyHr != 0)
            {
                Interlocked.Increment(ref _failOpen);
                RecordLastResult(path, processId, "Reply unconfirmed");
                _log("PavR5: verdict reply unconfirmed hr=0x" + replyHr.ToString("X8"));
                CountError("reply_0x" + replyHr.ToString("X8"));
                if (verdict == VerdictBlock) QueueQuarantineDeferred(path, name);
                return;
            }

            RecordLast(path, processId, verdict);
            if (verdict == VerdictBlock)
            {
                Interlocked.Increment(ref _blocks);
                _log("PavR5: wait-path Block reply hr=0x00000000 qaFast=" + (qaFast ? "1" : "0") + " pid=" +
                     processId + " path=" + path);
                QueueQuarantineDeferred(path, name);
            }
        }

        /// <summary>
        /// Bookkeeping for events the driver does not wait on: no reply exists, so a Block verdict
        /// is counted as an observed detection and the file is still queued for quarantine.
        /// </summary>
        internal void ApplyObserveOutcome(string path, uint processId, uint verdict, string name)
        {
            RecordLastResult(path, processId, verdict == VerdictBlock ? "Detected (observe only)" : "Allow");
            if (verdict == VerdictBlock)
            {
                Interlocked.Increment(ref _observeDetections);
                QueueQuarantineDeferred(path, name);
            }
        }

        public PavFileObserveR5Broker(
            Func<string, RealTimeShieldVerdict> scan,
            Action<string> log,
            Action<string, string> quarantineAfterBlock)
        {
            _scan = scan;
            // Replacing a null log with a no-op lets every _log call skip null checks. scan may be
            // null (the policy then treats it as Error and allows), and a null quarantine delegate
            // makes QueueQuarantineDeferred do nothing.
            _log = log ?? delegate { };
            _quarantine = quarantineAfterBlock;
        }

        /// <summary>True while the broker thread is connected and running.</summary>
        public bool IsRunning
        {
            // All four conditions must hold; after the worker exits on a receive failure, _running
            // is false and this reports false even though the port handle is still open.
            get { return _running && _port != IntPtr.Zero && _worker != null && _worker.IsAlive; }
        }

        public uint Mode { get { return _mode; } }
        public long EventsReceived { get { return Interlocked.Read(ref _events); } }
        public long BlocksSent { get { return Interlocked.Read(ref _blocks); } }
        public long DetectionsObserved { get { return Interlocked.Read(ref _observeDetections); } }
        public long FailOpenCount { get { return Interlocked.Read(ref _failOpen); } }
        public long QuarantineQueued { get { return Interlocked.Read(ref _quarantineQueued); } }

        public string LastPath { get { lock (_gate) { return _lastPath; } } }
        public string LastVerdict { get { lock (_gate) { return _lastVerdict; } } }
        public uint LastProcessId { get { lock (_gate) { return _lastProcessId; } } }
        public DateTime LastEventUtc { get { lock (_gate) { return _lastUtc; } } }

        private string _lastPath = "";
        private string _lastVerdict = "";
        private uint _lastProcessId;
        private DateTime _lastUtc = DateTime.MinValue;

        /// <summary>
        /// Connect to the driver port and start the receive loop.
        /// mode must be ModeObserve (1) or ModeEnforce (2). Returns false if the port is absent
        /// (driver not loaded / older driver) — caller may continue without R5.
        /// </summary>
        public bool Start(uint mode)
        {
            // ModeOff and unknown values are rejected before the port is touched.
            if (mode != ModeObserve && mode != ModeEnforce)
            {
                return false;
            }
            // Re-Start must never leak a second running worker.
            if (_running)
            {
                // A second Start while running returns the current state instead of creating
                // another connection or thread.
                return IsRunning;
            }
            // A port or worker left behind by a loop that ended on its own is torn down first so
            // the new connection does not overwrite a live handle.
            if (_port != IntPtr.Zero || _worker != null)
            {
                Stop();
            }

            // The capability-query request travels as the connection context, which needs an
            // unmanaged buffer; it is freed in finally whether or not the connect succeeds.
            byte[] request = BuildRequest(CmdQueryCapabilities, 0);
            IntPtr buf = Marshal.AllocHGlobal(request.Length);
            try
            {
                Marshal.Copy(request, 0, buf, request.Length);
                int hr = Native.FilterConnectCommunicationPort(
                    PortName, 0, buf, (ushort)request.Length, IntPtr.Zero, out _port);
                // Either a nonzero HRESULT or a zero handle counts as failure, and _port is reset
                // so IsRunning and Stop see a disconnected broker.
                if (hr != 0 || _port == IntPtr.Zero)
                {
                    _log("PavR5: connect failed hr=0x" + hr.ToString("X8") +
                         " (driver port absent — R5 not loaded).");
                    _port = IntPtr.Zero;
                    return false;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }

            // The driver must accept the mode before the receive thread starts; on failure Stop
            // closes the port, and because _mode is not yet set, no disarm command is sent for a
            // mode the driver never took.
            if (!SendControl(CmdSetR5Mode, mode))
            {
                _log("PavR5: SetR5Mode failed; disconnecting.");
                Stop();
                return false;
            }

            _mode = mode;
            _running = true;
            // A background thread, so the broker does not keep the process alive on shutdown.
            _worker = new Thread(ReceiveLoop) { IsBackground = true, Name = "pav-r5-broker" };
            _worker.Start();
            _log("PavR5: broker started mode=" + mode + " waitScan=" +
                 (IsWaitScanEnabled() ? "1" : "0") + " (Block only on Detected; fail-open otherwise).");
            return true;
        }

        public void Stop()
        {
            // Cleared first so the worker treats the FilterGetMessage failure caused by closing
            // the handle as shutdown rather than as an error.
            _running = false;

            // Disarm the driver so it stops sending before we tear down.
            try { if (_mode != ModeOff) SendControl(CmdSetR5Mode, ModeOff); } catch { }
            _mode = ModeOff;

            if (_port != IntPtr.Zero)
            {
                try { Native.CloseHandle(_port); } catch { }
                _port = IntPtr.Zero;
            }
            if (_worker != null)
            {
                // The wait is limited to 2000 ms; the reference is dropped even if the thread is
                // still alive.
                try { _worker.Join(2000); } catch { }
                _worker = null;
            }
            _log("PavR5: broker stopped.");
        }

        public void Dispose()
        {
            Stop();
        }

        private void ReceiveLoop()
        {
            // One unmanaged buffer of 568 bytes is reused for every message and released in
            // finally.
            int messageSize = FilterMessageHeaderSize + FileEventPayloadSize;
            IntPtr recvBuf = Marshal.AllocHGlobal(messageSize);
            try
            {
                while (_running && _port != IntPtr.Zero)
                {
                    // SYNCHRONOUS FilterGetMessage (lpOverlapped = NULL).
                    // Stop() closes the port handle, which makes an in-flight
                    // FilterGetMessage return a failure and ends this loop.
                    int hrGet = Native.FilterGetMessage(_port, recvBuf, messageSize, IntPtr.Zero);
                    // A failure while stopping ends the loop quietly; any other failure is logged
                    // and ends the thread, and the finally block clears _running so a later Start
                    // cleans up and reconnects.
                    if (hrGet != 0)
                    {
                        if (!_running) break;
                        _log("PavR5: FilterGetMessage hr=0x" + hrGet.ToString("X8"));
                        CountError("getmessage_0x" + hrGet.ToString("X8"));
                        return;
                    }

                    // Copying into a managed array lets BitConverter read fields by offset; the
                    // message id at header offset 8 is echoed in the reply so the driver can match
                    // it to the waiting request.
                    byte[] message = new byte[messageSize];
                    Marshal.Copy(recvBuf, message, 0, messageSize);

                    // 16-byte FILTER_MESSAGE_HEADER, then the driver payload.
                    // u32 Size @+16 MUST be 552; u32 Version @+20 MUST be 3.
                    ulong messageId = BitConverter.ToUInt64(message, 8);
                    int payloadOff = FilterMessageHeaderSize;
                    uint size = BitConverter.ToUInt32(message, payloadOff + 0);
                    uint version = BitConverter.ToUInt32(message, payloadOff + 4);
                    uint operationId = BitConverter.ToUInt32(message, payloadOff + 8);
                    uint decidePhase = BitConverter.ToUInt32(message, payloadOff + 12);
                    uint processId = BitConverter.ToUInt32(message, payloadOff + 16);
                    uint pathChars = BitConverter.ToUInt32(message, payloadOff + 24);
                    uint flags = BitConverter.ToUInt32(message, payloadOff + 28);

                    // Bad size, wrong version or a path length outside 1..260 characters: the
                    // event is counted as fail-open and skipped without a reply or a scan.
                    if (size != FileEventPayloadSize || version != ProtocolVersion ||
                        pathChars == 0 || pathChars > MaxPathChars)
                    {
                        Interlocked.Increment(ref _failOpen);
                        continue;
                    }

                    // With 260 characters the path spans 520 bytes starting at offset 48 and ends
                    // at byte 567, the last byte of the 568-byte message.
                    string ntPath = Encoding.Unicode.GetString(message, payloadOff + 32, (int)pathChars * 2);
                    string win32Path = PomNtPathToWin32(ntPath);

                    // Bit 0 of the flags marks an event for which the driver waits for a verdict
                    // reply.
                    bool fileBacked = (flags & 0x00000001) != 0;
                    Interlocked.Increment(ref _events);

                    // Own-process exemption: an open by the product service itself must NEVER be
                    // blocked — blocking our own quarantine/restore file operations would deadlock
                    // the broker (it waits on a scan that needs the very open we just refused).
                    bool isProductProcess = IsProductProcess(processId);

                    // Product-process events skip scanning; only file-backed events get the Allow
                    // reply, since the driver expects no reply for the others.
                    if (isProductProcess)
                    {
                        if (fileBacked)
                        {
                            ReplyVerdict(messageId, operationId, VerdictAllow);
                        }
                        continue;
                    }

                    // File-backed events: the driver waits for a reply. Block ONLY on a confirmed
                    //   Detected verdict; every other path (Clean / NotScanned / Error) returns Allow.
                    // Other events: observe-only verdict, no reply.
                    // QA-only synthetic fast-block: CYLETIX_R5_QA_FAST_BLOCK=1, a marker file or
                    // the R5_QA_FAST_BLOCK setting, restricted to paths containing "synthetic-malicious".
                    bool qaFast = IsQaFastBlockPath(win32Path) || IsQaFastBlockPath(ntPath);
                    if (fileBacked)
                    {
                        // QA fast block replies Block without scanning and still goes through the
                        // normal outcome path, so the file is queued for quarantine.
                        if (qaFast)
                        {
                            uint verdict = VerdictBlock;
                            string name = "CyleTix.R5.QAFastBlock";
                            int hrReplyQa = ReplyVerdict(messageId, operationId, verdict);
                            ApplyWaitReplyOutcome(win32Path, processId, verdict, hrReplyQa, name, true);
                            continue;
                        }
                        // Checked on every event, so toggling the environment variable, marker
                        // file or setting takes effect without a restart.
                        if (IsWaitScanEnabled())
                        {
                            // Scans synchronously while the driver waits, with the re-entrancy
                            // guard set inside Decide.
                            uint verdictW = Decide(win32Path, true);
                            string nameW = "CyleTix.R5.Blocked";
                            int hrReplyW = ReplyVerdict(messageId, operationId, verdictW);
                            ApplyWaitReplyOutcome(
                                win32Path,
                                processId,
                                verdictW,
                                hrReplyW,
                                nameW,
                                qaFast);
                        }
                        else
                        {
                            // With wait scanning off, the waiting open is released with Allow at
                            // once and no scan runs.
                            int hrReplyA = ReplyVerdict(messageId, operationId, VerdictAllow);
                            ApplyWaitReplyOutcome(win32Path, processId, VerdictAllow, hrReplyA,
                                "CyleTix.R5.Blocked", qaFast);
                        }
                        continue;
                    }

                    {
                        // wait is false here, so a missing file or an unknown scan result is not
                        // counted as fail-open.
                        uint verdictO = Decide(win32Path, false);
                        ApplyObserveOutcome(win32Path, processId, verdictO, "CyleTix.R5.Blocked");
                    }
                }
            }
            finally
            {
                // Runs on every exit, including an unexpected exception, so IsRunning reports the
                // stopped thread.
                _running = false;
                Marshal.FreeHGlobal(recvBuf);
            }
        }

        private void RecordLast(string path, uint processId, uint verdict)
        {
            // A Block reaches this point only after a confirmed reply, hence the "Block reply
            // sent" text.
            RecordLastResult(path, processId, verdict == VerdictBlock ? "Block reply sent" : "Allow");
        }

        private void RecordLastResult(string path, uint processId, string verdict)
        {
            lock (_gate)
            {
                // A null path is stored as an empty string so LastPath never returns null.
                _lastPath = path ?? "";
                _lastProcessId = processId;
                _lastVerdict = verdict;
                _lastUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Quarantine AFTER the verdict reply, on the CLR thread pool, so the broker
        /// thread returns to FilterGetMessage immediately.
        /// </summary>
        private void QueueQuarantineDeferred(string path, string name)
        {
            // With no delegate or no path, nothing is queued and the queued counter is not
            // incremented.
            if (_quarantine == null || String.IsNullOrEmpty(path)) return;
            Interlocked.Increment(ref _quarantineQueued);
            // Local copies are captured by the work item; a null name falls back to the default
            // detection name.
            string p = path; string n = name ?? "CyleTix.R5.Blocked";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Quarantine failures are logged and counted by exception type instead of
                    // escaping onto a thread-pool thread.
                    _quarantine(p, n);
                }
                catch (Exception ex)
                {
                    _log("PavR5: quarantine after block failed: " + ex.GetType().Name);
                    CountError("quarantine_" + ex.GetType().Name);
                }
            });
        }

        private int ReplyVerdict(ulong messageId, uint operationId, uint verdict)
        {
            // Reply layout: ReplyStatus 0 at offset 0, bytes 4..7 left zero, the message id at
            // offset 8, then the 16-byte verdict payload from offset 16. The returned HRESULT is 0
            // on success.
            byte[] reply = new byte[FilterReplyHeaderSize + VerdictPayloadSize];
            BitConverter.GetBytes((int)0).CopyTo(reply, 0);                 // ReplyStatus
            BitConverter.GetBytes(messageId).CopyTo(reply, 8);              // MessageId

            int off = FilterReplyHeaderSize;
            BitConverter.GetBytes((uint)VerdictPayloadSize).CopyTo(reply, off + 0);
            BitConverter.GetBytes(ProtocolVersion).CopyTo(reply, off + 4);
            BitConverter.GetBytes(operationId).CopyTo(reply, off + 8);
            BitConverter.GetBytes(verdict).CopyTo(reply, off + 12);

            return Native.FilterReplyMessage(_port, reply, (uint)reply.Length);
        }

        /// <summary>
        /// Example: a base directory of C:\Program Files\X\service\ is trimmed, its last component
        /// "service" moves it up to C:\Program Files\X, which lies under the C:\Program Files root
        /// and is added as "C:\Program Files\X\". A fixed product folder under every distinct
        /// program-files root is also added. ProgramW6432 and ProgramFiles often name the same
        /// folder; the case-insensitive Contains check keeps one copy. An exception keeps whatever
        /// roots were collected before it.
        /// </summary>
        private static string[] BuildProductRoots()
        {
            var result = new System.Collections.Generic.List<string>();
            try
            {
                var serviceDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
                var parent = Path.GetDirectoryName(serviceDir);
                if (string.Equals(Path.GetFileName(serviceDir), "service", StringComparison.OrdinalIgnoreCase))
                    serviceDir = parent;

                var programRoots = new System.Collections.Generic.List<string>();
                foreach (var value in new[]
                {
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                })
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        var root = value.TrimEnd('\\');
                        if (!programRoots.Contains(root, StringComparer.OrdinalIgnoreCase))
                            programRoots.Add(root);
                    }
                }

                foreach (var programRoot in programRoots)
                {
                    if (serviceDir.StartsWith(programRoot + "\\", StringComparison.OrdinalIgnoreCase))
                        result.Add(serviceDir + "\\");

                    result.Add(Path.Combine(programRoot, "CyleTix") + "\\");
                }
            }
            catch { }
            return result.ToArray();
        }

        /// <summary>
        /// Roots end with a backslash, so a sibling folder whose name merely starts with the same
        /// text does not match.
        /// </summary>
        internal static bool IsUnderProductRoot(string image)
        {
            if (string.IsNullOrEmpty(image)) return false;
            foreach (var root in ProductRoots)
            {
                if (image.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsProductProcess(uint processId)
        {
            // PID 0 (idle) and PID 4 (System) are never exempt.
            if (processId == 0 || processId == 4) return false;

            const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
            IntPtr handle = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (handle == IntPtr.Zero) return false;

            try
            {
                // The 1024-character buffer size is passed in and QueryFullProcessImageName writes
                // the real length back; a failed query means not exempt.
                var buffer = new StringBuilder(1024);
                int size = buffer.Capacity;
                return Native.QueryFullProcessImageName(handle, 0, buffer, ref size) &&
                       IsUnderProductRoot(buffer.ToString());
            }
            catch
            {
                return false;
            }
            finally
            {
                Native.CloseHandle(handle);
            }
        }

        /// <summary>
        /// A missing file is allowed at once, counted as fail-open only when the driver is waiting.
        /// The guard's previous value is saved and restored so a nested call keeps the outer state,
        /// and it is set only on the wait path.
        /// </summary>
        private uint Decide(string win32Path, bool wait)
        {
            if (String.IsNullOrEmpty(win32Path) || !File.Exists(win32Path))
            {
                if (wait) Interlocked.Increment(ref _failOpen);
                return VerdictAllow;
            }

            bool savedGuard = t_inWaitPath;
            if (wait) t_inWaitPath = true;
            try
            {
                bool failOpen;
                bool cacheHit;
                uint verdict = PavR5VerdictPolicy.DecideWithCache(
                    win32Path, _scan, wait, out failOpen, out cacheHit);
                // The policy reports when it allowed on an unknown result while waiting; that is
                // added to the broker's fail-open counter here.
                if (failOpen) Interlocked.Increment(ref _failOpen);
                return verdict;
            }
            finally
            {
                t_inWaitPath = savedGuard;
            }
        }

        /// <summary>
        /// Three sources are tried in order: the environment variable equal to "1", a marker file
        /// under the common application data folder, and the settings value "1". A file-system
        /// error while checking the marker falls through to the settings check.
        /// </summary>
        internal static bool IsQaFastBlockEnabled()
        {
            if (Environment.GetEnvironmentVariable("CYLETIX_R5_QA_FAST_BLOCK") == "1") return true;
            try
            {
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             "CyleTix", "r5-qa-fast-block.on")))
                {
                    return true;
                }
            }
            catch { }
            if (TrySettingsEquals("R5_QA_FAST_BLOCK", "1")) return true;
            return false;
        }

        internal static bool IsQaFastBlockPath(string path)
        {
            // Both conditions are needed: QA fast block turned on, and the path contains the
            // fixture name in any letter case.
            if (String.IsNullOrEmpty(path) || !IsQaFastBlockEnabled()) return false;
            // Restricted to the synthetic-malicious fixture only — every other file in
            // the system still goes through the scan verdict.
            return path.IndexOf("synthetic-malicious", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The environment variable wins in both directions: "0" turns wait scanning off even if
        /// the marker file or setting says on; any other value falls through to the marker file and
        /// then the settings value.
        /// </summary>
        internal static bool IsWaitScanEnabled()
        {
            var env = Environment.GetEnvironmentVariable("CYLETIX_R5_WAIT_SCAN");
            if (env == "1") return true;
            if (env == "0") return false;
            try
            {
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             "CyleTix", "r5-wait-scan.on")))
                {
                    return true;
                }
            }
            catch { }
            if (TrySettingsEquals("R5_WAIT_SCAN", "1")) return true;
            return false;
        }

        /// <summary>
        /// Finds the settings type by reflection: first by assembly-qualified name, then by plain
        /// name, then by scanning loaded assemblies. It needs a public static getValue(string),
        /// compares its result to expected ordinally, and returns false on any failure.
        /// </summary>
        private static bool TrySettingsEquals(string key, string expected)
        {
            try
            {
                var type = Type.GetType("BrinoZo.CSSettings, BrinoZo", false)
                           ?? Type.GetType("BrinoZo.CSSettings", false);
                if (type == null)
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = asm.GetType("BrinoZo.CSSettings");
                        if (type != null) break;
                    }
                }
                if (type == null) return false;
                var method = type.GetMethod("getValue",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
                if (method == null) return false;
                return string.Equals(method.Invoke(null, new object[] { key }) as string, expected,
                                     StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convert an NT device path (\Device\HarddiskVolumeN\...) to a Win32 path by
        /// resolving the volume device through the logical-drive device map.
        /// Falls back to the original string if no device-map match is found.
        /// </summary>
        public static string PomNtPathToWin32(string ntPath)
        {
            // Paths that already start with a drive letter are returned as they are, and the \\?\
            // and \??\ prefixes are stripped.
            if (String.IsNullOrEmpty(ntPath)) return ntPath;
            if (ntPath.Length >= 2 && ntPath[1] == ':') return ntPath;
            if (ntPath.StartsWith(@"\\?\", StringComparison.Ordinal))
                return ntPath.Substring(4);
            if (ntPath.StartsWith(@"\??\", StringComparison.Ordinal))
                return ntPath.Substring(4);

            if (ntPath.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            {
                // Use the first drive whose device-map target prefixes the path.
                string[] drives = Environment.GetLogicalDrives();
                foreach (string drive in drives)
                {
                    string letter = drive.TrimEnd('\\');
                    var sb = new StringBuilder(512);
                    // QueryDosDevice returns 0 on failure, and that drive is skipped.
                    uint n = Native.QueryDosDevice(letter, sb, sb.Capacity);
                    if (n == 0) continue;
                    string target = sb.ToString();
                    // QueryDosDevice returns a double-null-terminated list.
                    int nul = target.IndexOf('\0');
                    if (nul >= 0) target = target.Substring(0, nul);
                    if (target.Length == 0) continue;
                    // Example: if C: maps to \Device\HarddiskVolume3, then
                    // \Device\HarddiskVolume3\Users\a.txt becomes C:\Users\a.txt. The trailing
                    // backslash in the test keeps HarddiskVolume1 from matching a path on
                    // HarddiskVolume10.
                    if (ntPath.StartsWith(target + @"\", StringComparison.OrdinalIgnoreCase))
                    {
                        return letter + ntPath.Substring(target.Length);
                    }
                    if (String.Equals(ntPath, target, StringComparison.OrdinalIgnoreCase))
                    {
                        // The volume device itself maps to the drive root, such as C:\.
                        return letter + @"\";
                    }
                }
            }
            return ntPath;
        }

        /// <summary>
        /// The second argument carries the mode for CmdSetR5Mode and 0 for the capability query.
        /// The 16-byte reply is discarded, success means HRESULT 0, and with no port it fails
        /// without sending.
        /// </summary>
        private bool SendControl(uint command, uint reserved)
        {
            if (_port == IntPtr.Zero) return false;

            byte[] request = BuildRequest(command, reserved);
            byte[] reply = new byte[16];
            uint returned = 0;
            // Deliberately SYNCHRONOUS-bounded: we do not pass an overlapped.
            int hr = Native.FilterSendMessage(_port, request, (uint)request.Length, reply,
                                              (uint)reply.Length, out returned);
            return hr == 0;
        }

        /// <summary>
        /// Builds a 16-byte little-endian request: size 16, protocol version, command and argument
        /// as four u32 values.
        /// </summary>
        private static byte[] BuildRequest(uint command, uint reserved)
        {
            using (var ms = new MemoryStream(16))
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((uint)16); // ControlRequestSize
                bw.Write((uint)ProtocolVersion);
                bw.Write(command);
                bw.Write(reserved);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// P/Invoke declarations; the fltlib functions return HRESULTs as int, where 0 is success.
        /// </summary>
        private static class Native
        {
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern uint QueryDosDevice(
                string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

            [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
            public static extern int FilterConnectCommunicationPort(
                string portName, uint options, IntPtr context, ushort sizeOfContext,
                IntPtr securityAttributes, out IntPtr portHandle);

            [DllImport("fltlib.dll")]
            public static extern int FilterGetMessage(
                IntPtr hPort, IntPtr messageBuffer, int messageBufferSize, IntPtr overlapped);

            [DllImport("fltlib.dll")]
            public static extern int FilterReplyMessage(
                IntPtr hPort, byte[] replyBuffer, uint replyLength);

            [DllImport("fltlib.dll")]
            public static extern int FilterSendMessage(
                IntPtr hPort, byte[] inBuffer, uint inBufferSize,
                byte[] outBuffer, uint outBufferSize, out uint bytesReturned);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr hObject);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool QueryFullProcessImageName(
                IntPtr process, uint flags, StringBuilder name, ref int size);
        }
    }

    /// <summary>R5 verdict policy + clean-path cache.</summary>
    public static class PavR5VerdictPolicy
    {
        /// <summary>
        /// Same numeric values as the broker's reply verdicts, so a policy result can be sent to
        /// the driver unchanged.
        /// </summary>
        public const uint Allow = 0;
        public const uint Block = 1;

        private static readonly object CacheGate = new object();
        /// <summary>
        /// Holds clean results only, keyed by path without regard to letter case; Detected and
        /// unknown results are never cached.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CacheEntry> CleanCache =
            new System.Collections.Generic.Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the cache reaches 256 entries, the whole cache is cleared before the next insert
        /// instead of evicting single entries.
        /// </summary>
        private const int MaxCacheEntries = 256;
        private static readonly TimeSpan CleanTtl = TimeSpan.FromSeconds(30);

        private struct CacheEntry
        {
            public DateTime ExpiresUtc;
            public string Stamp;
        }

        /// <summary>
        /// Stamp is the last-write time in ticks plus the file length. It is null when the file is
        /// missing or cannot be read, and a null stamp never produces a cache hit.
        /// </summary>
        private static string FileStamp(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists ? fi.LastWriteTimeUtc.Ticks + ":" + fi.Length : null;
            }
            catch { return null; }
        }

        /// <summary>Detected→Block; all else→Allow (fail-open, never deny on unknown).</summary>
        public static uint Decide(RealTimeShieldVerdict scan, bool waitForReply, out bool countedFailOpen)
        {
            countedFailOpen = false;
            if (scan == RealTimeShieldVerdict.Detected) return Block;
            if (scan != RealTimeShieldVerdict.Clean && waitForReply) countedFailOpen = true;
            return Allow;
        }

        /// <summary>Decide with a clean-path cache. scan may be null (tests / QA stub).</summary>
        public static uint DecideWithCache(
            string path,
            System.Func<string, RealTimeShieldVerdict> scan,
            bool waitForReply,
            out bool countedFailOpen,
            out bool cacheHit)
        {
            countedFailOpen = false;
            cacheHit = false;
            if (string.IsNullOrEmpty(path))
            {
                if (waitForReply) countedFailOpen = true;
                return Allow;
            }

            // The stamp is taken before the scan, so a Clean result is cached with the state the
            // file had when scanning began.
            string stamp = FileStamp(path);
            lock (CacheGate)
            {
                CacheEntry e;
                if (CleanCache.TryGetValue(path, out e) && e.ExpiresUtc > DateTime.UtcNow &&
                    stamp != null && e.Stamp == stamp)
                {
                    cacheHit = true;
                    return Allow;
                }
            }

            // The cache lock is not held during the scan, so a slow scan does not block lookups
            // for other paths.
            RealTimeShieldVerdict verdict;
            try
            {
                verdict = scan != null ? scan(path) : RealTimeShieldVerdict.Error;
            }
            catch
            {
                verdict = RealTimeShieldVerdict.Error;
            }

            uint policy = Decide(verdict, waitForReply, out countedFailOpen);
            if (policy == Allow && verdict == RealTimeShieldVerdict.Clean)
                RememberClean(path, stamp);

            return policy;
        }

        /// <summary>
        /// An existing entry for the same path is replaced and its 30-second lifetime restarts; a
        /// null stamp can be stored but never matches.
        /// </summary>
        public static void RememberClean(string path, string stamp)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (CacheGate)
            {
                if (CleanCache.Count >= MaxCacheEntries)
                    CleanCache.Clear();
                CleanCache[path] = new CacheEntry { ExpiresUtc = DateTime.UtcNow.Add(CleanTtl), Stamp = stamp };
            }
        }

        public static void ClearCache()
        {
            lock (CacheGate) { CleanCache.Clear(); }
        }

        public static int CacheCount
        {
            get { lock (CacheGate) { return CleanCache.Count; } }
        }
    }
}
