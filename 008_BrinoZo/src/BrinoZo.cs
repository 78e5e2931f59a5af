/*
 * Runs the antivirus protection loop as a Windows service. Start-up loads settings, arms the
 * timers and returns; a 200 ms one-shot timer then brings up the named-pipe server, the scan
 * engine host, the folder watcher, the real-time shield and the kernel broker. A GUI client sends
 * four-letter verbs over the pipe and gets back "event|params" strings whose fields are joined by
 * "¤". Watcher files, manual path, process and registry scans, and scheduled scans each get a
 * verdict from the QA magic line, the hash rules and the engine host, and a detection goes to
 * virusFound and the quarantine vault. All state sits in static fields that timer callbacks, pipe
 * handlers and worker threads share, and Interlocked gates keep updates and scheduled scans
 * single-flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using CyleTix;
using CyleTix.Telemetry;
using CyleTix.Detection;

namespace BrinoZo
{
    /// <summary>
    /// The instance members only forward to static start and stop routines; everything else is
    /// static, so timer callbacks and worker threads reach the state without holding a service
    /// instance.
    /// </summary>
    public class BrinoZo : ServiceBase
    {
        /// <summary>
        /// Root folder the file guard watches, copied from settings by initApp. startWatcher
        /// rejects it through isValidGuardRoot when it is empty, a bare drive or missing.
        /// </summary>
        private static string sRootPath = "";
        /// <summary>
        /// Extension pattern handed to the directory watcher as its filter, copied from settings by
        /// initApp.
        /// </summary>
        private static string sFileFilterType = "";
        /// <summary>
        /// Cooperative cancel flag, set by CANS and polled between files or keys by the path,
        /// process, registry and scheduled scan loops. Each of those scans clears it again when it
        /// finishes, so one cancel affects only the scan that is running.
        /// </summary>
        private static bool bCancelScan = false;

        /// <summary>
        /// Folder watcher for the file guard. It exists only while the guard is active with a valid
        /// root, and its FileAddedEvent feeds the guard queue.
        /// </summary>
        private static CSDirWatcher mFWatcher = null;
        private static RealTimeShieldController mRtShield = null; // PF-0 kill-switch controller (prod-off)
        /// <summary>
        /// Kernel-port broker. Null while the configured mode is 0 or the last Start failed;
        /// RealTimeProtectionRunning and publishR5State read its IsRunning and Mode.
        /// </summary>
        private static PavFileObserveR5Broker mR5Broker = null; // PF-1 R5 port client (mode set per cycle)
        /// <summary>
        /// Named-pipe server that carries GUI commands in and events out. Built by
        /// createPipeServer, torn down and nulled by stopPipeServer.
        /// </summary>
        private static CSIpcServer mPipeServer = null;
        /// <summary>
        /// Pipe of the client that last sent a message. sendToHost answers on it while it is still
        /// connected and otherwise falls back to the server's default send.
        /// </summary>
        private static PipeStream mLocalPipe = null;

        /// <summary>
        /// One-shot start-up timer. It ticks every 200 ms, but the first tick runs startAVEngine,
        /// which calls stopTimer before doing anything else, so the engine start runs once.
        /// </summary>
        private static System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Periodic status timer (IdleMainTimer seconds). Each tick sends evtInfoIdle only when the
        /// status string has changed since the last send.
        /// </summary>
        private static System.Timers.Timer tmrIdle = new System.Timers.Timer();
        /// <summary>
        /// Guard-queue drain timer. queueChanged enables it only while fileQueue holds entries, and
        /// each tick scans one file.
        /// </summary>
        private static System.Timers.Timer tmrQueue = new System.Timers.Timer();
        /// <summary>
        /// Definition-update timer. It ticks whether or not updates are enabled;
        /// OnElapsedUpdateCheck decides on each tick whether to run.
        /// </summary>
        private static System.Timers.Timer tmrUpdate = new System.Timers.Timer();
        /// <summary>
        /// Scan-schedule timer that ticks every 30 s and asks ScanSchedulePolicy whether a
        /// scheduled scan is due.
        /// </summary>
        private static System.Timers.Timer tmrScanSched = new System.Timers.Timer();
        /// <summary>
        /// Last scan-schedule outcome key. It is appended to GSCH replies so the GUI can show idle,
        /// deferred, run, catch-up, skipped or disabled.
        /// </summary>
        private static volatile string sLastScanScheduleKey = "scan.sched.idle";
        /// <summary>
        /// Single-flight gate for scheduled scans: 0 free, 1 busy. It is set with CompareExchange
        /// in OnElapsedScanSchedule and released in scheduledScanThread's finally.
        /// </summary>
        private static int iScanSchedGate = 0;
        // After service load/restart, run one scheduled-scan evaluation shortly
        // after start (catch-up if the daily clock time was missed while the
        // service was down/disabled). Gated because it rides the existing timer.
        private static bool bScanSchedCatchUpPending = true;
        /// <summary>
        /// Set by the STSV verb and by stopService. The recovery tick, the protection-state policy
        /// and the application update scheduler's busy predicate all read it.
        /// </summary>
        public static bool bServiceStopRequest = false;
        /// <summary>
        /// sendToHost drops every event while this is false, so nothing queues up for a client that
        /// has not connected.
        /// </summary>
        private static bool bPipeConnected = false;
        /// <summary>
        /// Last evtInfoIdle payload. Ticks compare against it to suppress repeat sends, and ACKN
        /// resends it unchanged.
        /// </summary>
        private static string sLastIdleParameters = "";
        /// <summary>
        /// Cached copy of the auto-update setting, refreshed by initApp and SUAE. prepareInfoIdle
        /// only refreshes sNextUpdateCheck while it is true.
        /// </summary>
        private static bool bUpdateEnabled = false;
        /// <summary>
        /// True from cmdUpdate's acceptance until updateThread's finally. Recovery, the scan
        /// scheduler and the update policy read it to defer their own work.
        /// </summary>
        private static volatile bool bUpdateInProgress = false;
        /// <summary>
        /// Only a 0→1 CompareExchange wins; the loser reports busy instead of starting a second
        /// update thread.
        /// </summary>
        private static int iUpdateGate = 0; // 0=idle, 1=running; Interlocked (Pav updater runs off-thread)
        /// <summary>
        /// Set by scanStarted and cleared by scanEnded or scanCancelled. The update and scan
        /// schedulers and the recovery tick defer while it is set.
        /// </summary>
        private static volatile bool bScanInProgress = false;
        /// <summary>
        /// Latest update status key. When it is empty, sendUpdateStatus falls back to idle or
        /// up-to-date depending on whether a base version is stored.
        /// </summary>
        private static volatile string sLastUpdateStatusKey = "";
        private static volatile int iLastUpdateSucceeded = -1; // -1 unknown, 0 no, 1 yes
        /// <summary>
        /// Last update-scheduler outcome key, reported as the seventh field of evtUpdateInfo.
        /// </summary>
        private static volatile string sLastScheduleKey = "update.sched.idle";
        /// <summary>
        /// Time of the next expected update check. It is set when the scheduler starts, on SUCI,
        /// and after each update, where it is floored at 5 minutes.
        /// </summary>
        private static DateTime dNextUpdateCheck;

        /// <summary>
        /// Engine readiness. It is true only after an init whose status call returned nonzero, and
        /// it gates manual scans and guard queueing.
        /// </summary>
        private static bool bEngineRunning = false;
        /// <summary>
        /// This flag and the three after it become the 0/1 fields one to four of the idle status
        /// payload.
        /// </summary>
        private static bool bPipeRunning = false;
        private static bool bFileGuard = false;
        private static bool bFirewall = false;
        /// <summary>
        /// Detection counter, incremented only by virusFound. Scheduled scans compare it before and
        /// after each file to count threats.
        /// </summary>
        private static int lVirusCount = 0;
        /// <summary>
        /// Name of the last detection, shown in the idle payload.
        /// </summary>
        private static string sLastVirusName = "";
        private static DateTime dLastVirusDate;
        private static string sLastFileNameInfected = "";
        private static DateTime dSince;
        /// <summary>
        /// Formatted next-check time. It keeps its last value once updates are disabled, because
        /// prepareInfoIdle only rewrites it while enabled.
        /// </summary>
        private static string sNextUpdateCheck = "";
        private static int lStackSpace = 0;
        /// <summary>
        /// Files drained from the guard queue since start, sent with evtGuardScanning.
        /// </summary>
        private static int lGuardFileScanned = 0;

        /// <summary>
        /// Pipe verbs. messageFromPipe compares the first four characters of each message against
        /// these values, case-sensitively.
        /// </summary>
        private const string pcCREQ = "CREQ";
        private const string pcSVUS = "SVUS";
        private const string pcSTRT = "STRT";
        private const string pcUPDT = "UPDT";
        private const string pcSTOP = "STOP";
        private const string pcCANS = "CANS";
        private const string pcSCNP = "SCNP";
        private const string pcSCNM = "SCNM";
        private const string pcSCNC = "SCNC";
        private const string pcSCND = "SCND";
        private const string pcSFTE = "SFTE";
        private const string pcACKN = "ACKN";
        private const string pcGSCH = "GSCH";
        private const string pcSSCH = "SSCH";
        private const string pcDSCH = "DSCH";
        private const string pcFRWR = "FRWR";
        private const string pcFRWC = "FRWC";
        private const string pcQRTC = "QRTC";
        private const string pcSTSV = "STSV";
        private const string pcSCNR = "SCNR";
        private const string pcGUST = "GUST";
        // Persisted-setting verbs. These change stored update settings.
        private const string pcSUAE = "SUAE"; // set automatic-update enabled (0/1)
        private const string pcSUCI = "SUCI"; // set update check interval (minutes)

        private static string sMessageBuffer = "";
        /// <summary>
        /// Non-generic queue of guard file paths. The watcher callback writes it and the queue
        /// timer reads it, and every access goes through SyncRoot.
        /// </summary>
        private static System.Collections.Queue fileQueue = new System.Collections.Queue();
        /// <summary>
        /// Suppresses only back-to-back repeats of one path. Events A, A, B enqueue A and B; events
        /// A, B, A enqueue all three.
        /// </summary>
        private static string sLastQueueElement = "";

        // Engine runtime/definition health (observe-only; never fail-opens protection).
        // ENGINE_HEALTH = ENGINE_HEALTHY | ENGINE_DEGRADED | ENGINE_FAILED | ENGINE_STARTING
        // + ENGINE_HEALTH_REASON token.
        private static string sEngineHealth = "ENGINE_FAILED";
        private static string sEngineHealthReason = "NOT_STARTED";
        // Persists independently of 15s ticks so pre-installed definitions keep counting.
        private static readonly Stopwatch mSinceEngineReady = new Stopwatch();
        /// <summary>
        /// Publishes protection state every 15 s. startAVEngine creates it once, and it starts at
        /// once so that definition-load progress appears while the engine is still loading.
        /// </summary>
        private static System.Threading.Timer mProtectionStateTimer = null;
        /// <summary>
        /// The recovery tick takes this lock with TryEnter, so a tick that overlaps a slow earlier
        /// one is skipped. stopCommand holds it while disposing the timer.
        /// </summary>
        private static readonly object mEngineRecoveryLock = new object();
        /// <summary>
        /// Recovery timer: first tick after 20 s, then every 60 s.
        /// </summary>
        private static System.Threading.Timer mEngineRecovery = null;
        private static int mEngineRecoveryTick = 0; // count service checks, not integrity relaunches
        /// <summary>
        /// Serialises the monitor tick with the start and stop of the monitor, and with them the
        /// broker restarts made from the tick.
        /// </summary>
        private static readonly object mR5Lock = new object();
        private static System.Threading.Timer mR5Monitor = null; // kernel transport health only
        /// <summary>
        /// Keeps the "broker not started" warning to one log entry per failure streak; a successful
        /// start clears it.
        /// </summary>
        private static bool mR5ConnectWarned = false;
        private static int mR5Tick = 0; // number of real connect attempts
        // Persisted roughly every 5 min unless the reported mode changes.
        private static int mR5PublishedMode = -1;
        /// <summary>
        /// Time of the last KernelBrokerMode write. Together with mR5PublishedMode it throttles
        /// publishR5State.
        /// </summary>
        private static DateTime mR5PublishedUtc = DateTime.MinValue;

        /// <summary>
        /// Designer container, disposed in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Actual live protection state surfaced to SYSTEM/GUI/diagnostics.
        // EngineRunning is a handshake result; on-disk definitions + a running
        // kernel broker can still provide real-time protection afterwards.
        internal static bool RealTimeProtectionRunning
        {
            // True when the broker runs in any mode or the shield controller is in any state other
            // than Off. A failed engine handshake with a running broker still reports true.
            get
            {
                return (mR5Broker != null && mR5Broker.IsRunning) ||
                       (mRtShield != null && mRtShield.State != RealTimeShieldState.Off);
            }
        }

        // QA test signature: a magic first line, honored only for files under the
        // public CyleTix-QA folder while the QA setting is enabled.
        private const string QaSyntheticMagic = "PAV_QA_SYNTHETIC_DETECT_V1";
        /// <summary>
        /// Verdict returned for a QA match. virusFound compares against it to tag the detection
        /// source as QA_SYNTHETIC.
        /// </summary>
        private const string QaSyntheticVerdict = "TEST_DETECTION";

        /// <summary>
        /// Only sets up the designer container; no service state is touched until OnStart.
        /// </summary>
        public BrinoZo()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Start-up traces bracket startService. The heavy engine start is deferred to the 200 ms
        /// timer, so OnStart returns quickly.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Program.StartupTrace("onstart");
            startService();
            Program.StartupTrace("onstart-complete");
        }

        /// <summary>
        /// Asks the service control manager for 30 s more before the teardown. A refused request is
        /// ignored, and exceptions from stopService are logged, not rethrown.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // stopProtectionEngine alone can wait 15 s, so the extra time covers it plus the
                // other teardown steps.
                try { this.RequestAdditionalTime(30000); } catch { }
                stopService();
            }
            catch (Exception exp)
            {
                CSLog.addErrorLog("OnStop: " + exp.Message);
            }
        }

        /// <summary>
        /// Public wrappers that run the same start and stop path as OnStart and OnStop without
        /// going through the service control manager.
        /// </summary>
        public void Start()
        {
            startService();
        }

        public void Stop()
        {
            stopService();
        }

        /// <summary>
        /// Order matters: settings paths and ACLs first, then the settings read, then initApp's
        /// cached copies and the engine seed, then the timers. The engine itself starts only when
        /// the start-up timer fires.
        /// </summary>
        public static void startService()
        {
            initStaticComponents();

            CSLog.addInfoLog("Read settings ");
            CSSettings.refreshSettings();

            CSLog.addInfoLog("Init app ");
            dSince = System.DateTime.Now;
            initApp();
            seedEngineRuntime();

            initTimer();
            initIdleTimer();
            // The application updater receives a predicate it can poll; it reports busy while a
            // scan, an update or a stop request is active.
            ApplicationUpdateScheduler.Start(() =>
                bScanInProgress || bUpdateInProgress || bServiceStopRequest);
            NetworkPolicyScheduler.Start();
            initUpdateScheduler();
            initScanScheduler();

            writeEventLog("CyleTix service started.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Builds the settings and log paths under CommonApplicationData. It attaches the queue
        /// handler but leaves the queue timer disabled, because queueChanged enables it on the
        /// first enqueue.
        /// </summary>
        private static void initStaticComponents()
        {
            string sIni = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "Settings.xml");
            string sLog = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyleTix", "CyleTix.log");

            // Normalize ProgramData ACLs + backfill any missing defaults BEFORE
            // the settings file path is set and read.
            CSSettings.ProtectMachineSettings(Path.GetDirectoryName(sIni));
            // The settings path is set only after ProtectMachineSettings, so the first read sees
            // normalised ACLs and backfilled defaults.
            CSSettings.setSettingsFilePath(sIni);
            CSLog.setLogFile(sLog);
            foreach (string warn in CSSettings.ProtectWarnings)
                CSLog.addWarningLog(warn);

            // disposeAllObject nulls this timer on stop, so a restart within the same process
            // creates a fresh one here.
            if (tmrQueue == null) tmrQueue = new System.Timers.Timer();
            tmrQueue.Elapsed += new System.Timers.ElapsedEventHandler(OnElapsedQueueTime);
            CSLog.addLog("Queue Timer initialized");
            tmrQueue.Interval = CSSettings.IdleQueueTimerMillisec;
        }

        /// <summary>
        /// Stops the background schedulers and monitors first, so no tick can restart a component
        /// during teardown. Then it stops the pipe, the shield and watcher, and the engine, raises
        /// the stop flag, and disposes the remaining System.Timers instances.
        /// </summary>
        public static void stopService()
        {
            // Disposed without taking mEngineRecoveryLock. A tick already running sees the field
            // become null, or the stop flag, on its next check.
            if (mEngineRecovery != null) { mEngineRecovery.Dispose(); mEngineRecovery = null; }
            stopR5Monitor();
            ApplicationUpdateScheduler.Stop();
            NetworkPolicyScheduler.Stop();
            stopUpdateScheduler();
            stopScanScheduler();

            CSLog.addInfoLog("stopping PipeServer...");
            CSLog.addInfoLog("PipeServer stopped.");
            stopPipeServer();

            CSLog.addInfoLog("stopping Watcher...");
            stopRealTimeShield();
            stopWatcher();
            CSLog.addInfoLog("Watcher stopped.");

            CSLog.addInfoLog("stopping AV Engine... ");
            stopProtectionEngine();
            CSLog.addInfoLog("AV Engine stopped.");

            CSLog.addInfoLog("CyleTix stopped");

            // The flag is raised only after the components are down. Ticks that were already
            // queued then see it and bail out.
            bServiceStopRequest = true;
            disposeAllObject();

            writeEventLog("CyleTix service stopped.", EventLogEntryType.Information);
        }

        /// <summary>
        /// The -= works with a new delegate because delegates compare equal by target and method.
        /// Nulling the field turns any tick still in flight into a no-op in OnElapsedTime.
        /// </summary>
        private static void stopTimer()
        {
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedTime);
                timer = null;
            }
        }

        /// <summary>
        /// Copies the guard root, the extension filter and the update flag out of CSSettings.
        /// startWatcher and prepareInfoIdle read these copies, not the settings.
        /// </summary>
        private static void initApp()
        {
            sRootPath = CSSettings.FileGuardRootPath;
            sFileFilterType = CSSettings.ExtensionPattern;
            bUpdateEnabled = CSSettings.UpdateEnabled;
        }

        /// <summary>
        /// The null check lets a tick that fires after stopTimer skip the engine start.
        /// </summary>
        private static void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            if (timer != null)
                startAVEngine();
        }

        private static void OnElapsedIdleTime(object source, ElapsedEventArgs e)
        {
            infoIdleParameters();
        }

        /// <summary>
        /// Drains one file per tick. It dequeues under the lock but scans outside it, so watcher
        /// events can keep enqueuing during a slow scan; at the end it re-checks the queue so the
        /// timer stops once the queue is empty.
        /// </summary>
        private static void OnElapsedQueueTime(object source, ElapsedEventArgs e)
        {
            string sFileToScan = null;
            lock (fileQueue.SyncRoot)
            {
                if (fileQueue.Count > 0)
                    sFileToScan = fileQueue.Dequeue().ToString();
            }
            if (sFileToScan != null)
            {
                // scanFile (not raw EngineScan) also honors the QA_SYNTHETIC test
                // signature so queued guard files can exercise the sandbox flow.
                string verdict = EngineVerdictPolicy.ScanWithRetry(
                    () => scanFile(sFileToScan));
                // Detection goes to virusFound. An error verdict is only logged, so an incomplete
                // scan never moves a file.
                if (EngineVerdictPolicy.IsDetection(verdict))
                {
                    CSLog.addWarningLog(sFileToScan + " > " + verdict);
                    virusFound(sFileToScan, verdict);
                }
                else if (EngineVerdictPolicy.IsError(verdict))
                    CSLog.addWarningLog("File guard scan incomplete; no threat action: " +
                        sFileToScan + " > " + verdict);

                lGuardFileScanned++;
                // Payload "remaining¤scanned", for example "3¤17". Count is read outside the lock,
                // so it is a snapshot.
                addAVEvent("evtGuardScanning", fileQueue.Count.ToString() + "¤" + lGuardFileScanned.ToString());
            }
            lock (fileQueue.SyncRoot)
                queueChanged();
        }

        /// <summary>
        /// Change-only send used by the idle tick and at timer init; equal payloads are swallowed.
        /// </summary>
        private static void infoIdleParameters()
        {
            string idleParameter = prepareInfoIdle();
            if (idleParameter != sLastIdleParameters)
            {
                sLastIdleParameters = idleParameter;
                addAVEvent("evtInfoIdle", idleParameter);
            }
        }

        /// <summary>
        /// The bool only selects this overload, whose value is never read. It always sends and also
        /// refreshes the cache that ACKN replays.
        /// </summary>
        private static void infoIdleParameters(bool bForceSend)
        {
            string idleParameter = prepareInfoIdle();
            sLastIdleParameters = idleParameter;
            addAVEvent("evtInfoIdle", idleParameter);
        }

        /// <summary>
        /// Thirteen "¤"-separated fields in a fixed order: engine, pipe, guard and firewall flags
        /// as 0/1, virus count, last virus name, last file, last virus time, service start time,
        /// engine DB date, last update, next check and lStackSpace. The GUI splits by position, so
        /// reordering breaks it.
        /// </summary>
        private static string prepareInfoIdle()
        {
            if (bUpdateEnabled)
                sNextUpdateCheck = dNextUpdateCheck.ToString();

            return (Convert.ToInt32(bEngineRunning)).ToString() + "¤" +
                (Convert.ToInt32(bPipeRunning)).ToString() + "¤" +
                (Convert.ToInt32(bFileGuard)).ToString() + "¤" +
                (Convert.ToInt32(bFirewall)).ToString() + "¤" +
                lVirusCount.ToString() + "¤" +
                sLastVirusName + "¤" +
                sLastFileNameInfected + "¤" +
                dLastVirusDate.ToString() + "¤" +
                dSince.ToString() + "¤" +
                EngineDBDate().ToString() + "¤" +
                getLastUpdate().ToString() + "¤" +
                sNextUpdateCheck + "¤" +
                lStackSpace.ToString();
        }

        private static void sendMessageReceived()
        {
            addAVEvent("evtMsgRcv", pcACKN);
        }

        /// <summary>
        /// An empty UpdateLast yields now minus one year, so a fresh install shows an old update
        /// rather than a blank. Stored text that is not parseable makes Convert.ToDateTime throw.
        /// </summary>
        private static DateTime getLastUpdate()
        {
            DateTime dtLastUpdate;
            if (!(CSSettings.UpdateLast.Equals("")))
                dtLastUpdate = Convert.ToDateTime(CSSettings.UpdateLast);
            else
                dtLastUpdate = DateTime.Now.AddYears(-1);

            return dtLastUpdate;
        }

        /// <summary>
        /// Builds the ten-field evtUpdateInfo reply used by GUST, SUAE and SUCI. The values are raw
        /// tokens and numbers, with no localised text.
        /// </summary>
        private static void sendUpdateStatus()
        {
            // Payload (stable token + raw values; the GUI localizes):
            //   pStatusKey | pBaseVersion | pLastUpdateTime | pUpdateSucceeded(""|0|1)
            //   | pUpdatesEnabled(0/1) | pNextUpdateCheck | pScheduleKey
            //   | pCheckIntervalMin | pAsset | pDefinitionFreshness
            string status = sLastUpdateStatusKey;
            if (string.IsNullOrEmpty(status))
                status = string.IsNullOrEmpty(CSSettings.PavBaseVersion)
                    ? "update.status.idle"
                    : "update.status.uptodate";
            string baseVer = CSSettings.PavBaseVersion;
            string last = CSSettings.UpdateLast;
            // The tri-state maps -1 to an empty field, 1 to "1" and 0 to "0", so the GUI can tell
            // "never ran" apart from "failed".
            string succ = iLastUpdateSucceeded < 0 ? "" : (iLastUpdateSucceeded == 1 ? "1" : "0");
            bool en = CSSettings.UpdateEnabled;
            string enStr = en ? "1" : "0";
            // The next-check time is left blank while updates are disabled, because the timer
            // would skip anyway.
            string next = en ? dNextUpdateCheck.ToString() : "";
            string schedKey = string.IsNullOrEmpty(sLastScheduleKey)
                ? "update.sched.idle" : sLastScheduleKey;
            string interval = CSSettings.UpdateCheckIntervalMin.ToString();
            string asset = File.Exists(Path.Combine(getEngineDir(), "cyletix-hashes-v1.txt"))
                ? "cyletix-pav"
                : "cyletix-pav";
            addAVEvent("evtUpdateInfo", status + "¤" + baseVer + "¤" +
                last + "¤" + succ + "¤" + enStr + "¤" +
                next + "¤" + schedKey + "¤" + interval + "¤" +
                asset + "¤" + CSEngineHost.GetDefinitionFreshness());
        }

        // SUAE <0|1>: persist only; never triggers an update, never re-arms
        // implicitly (the timer re-evaluates the flag each tick).
        private static void cmdSetAutoUpdate(string sParameters)
        {
            // Trimming lets " 1 " through; anything other than exactly "0" or "1", such as "true"
            // or "2", is rejected before any state changes.
            string p = (sParameters ?? "").Trim();
            if (p != "0" && p != "1")
            {
                CSLog.addWarningLog("SUAE ignored: invalid value '" + p + "' (expected 0/1)");
                return;
            }
            bool en = p == "1";
            // Persisted first, then the cached flag is updated. The timer reads CSSettings
            // directly, so the next tick already obeys the change.
            CSSettings.UpdateEnabled = en;
            bUpdateEnabled = en;
            CSLog.addInfoLog("Automatic updates set to " + (en ? "ON" : "OFF") + " (no update triggered)");
            sendUpdateStatus();
        }

        // SUCI <60|240|720|1440>: persists + re-arms the timer once; no update
        // is triggered.
        private static void cmdSetCheckInterval(string sParameters)
        {
            string raw = (sParameters ?? "").Trim();
            int minutes;
            // Both checks must pass. "90" parses but is rejected by IsAllowedInterval; "1h" fails
            // to parse.
            if (!int.TryParse(raw, out minutes) || !PavUpdateScheduler.IsAllowedInterval(minutes))
            {
                CSLog.addWarningLog("SUCI ignored: invalid interval '" + raw + "' (allowed: 60/240/720/1440)");
                return;
            }
            // The raw minutes are stored, while the timer and the next-check time use the
            // normalised value.
            CSSettings.UpdateCheckIntervalMin = minutes;
            int normalized = PavUpdateScheduler.NormalizeIntervalMinutes(minutes);
            if (tmrUpdate != null)
                tmrUpdate.Interval = normalized * 60.0 * 1000.0; // timer resets its own next-due
            // Recomputed to match the timer's restarted countdown. For example, a 240 minute
            // interval set at 09:00 shows 13:00.
            dNextUpdateCheck = System.DateTime.Now.AddMinutes(normalized);
            CSLog.addInfoLog("Update check interval set to " + minutes + " min; timer re-armed (no update triggered)");
            sendUpdateStatus();
        }

        // ---- Engine runtime/definition health (observe-only) ----
        private static void setEngineHealth(string health, string reason)
        {
            sEngineHealth = health ?? "ENGINE_FAILED";
            sEngineHealthReason = reason ?? "";
            CSLog.addInfoLog("ENGINE_HEALTH=" + sEngineHealth + " reason=" + sEngineHealthReason);
            SentryHealth.SetEngineState(sEngineHealth);
        }

        public static string EngineHealth { get { return sEngineHealth; } }
        public static string EngineHealthReason { get { return sEngineHealthReason; } }

        /// <summary>
        /// Runs on a thread-pool timer every 15 s. The stopwatch resets whenever the engine is not
        /// ready, so its Elapsed value is continuous ready time; ProtectionStatePolicy combines
        /// that with the kernel and stop flags into a state and reason, and all four values go to
        /// the 64-bit HKLM software key.
        /// </summary>
        private static void publishProtectionState()
        {
            try
            {
                bool engineReady = bEngineRunning;
                // A restart of the engine therefore restarts the ready clock instead of carrying
                // old ready time over.
                if (!engineReady) mSinceEngineReady.Reset();
                else if (!mSinceEngineReady.IsRunning) mSinceEngineReady.Start();

                // Kernel protection counts only for a running broker in mode 2; other modes are
                // treated as not protected here.
                bool kernelProtected = mR5Broker != null && mR5Broker.IsRunning &&
                                       mR5Broker.Mode == 2u;
                string reason;
                string state = ProtectionStatePolicy.Decide(
                    bServiceStopRequest,
                    engineReady,
                    kernelProtected,
                    CSSettings.KernelR5Mode == 0,
                    mSinceEngineReady.Elapsed,
                    out reason);
                using (var root = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.CreateSubKey(@"SOFTWARE\CyleTix"))
                {
                    key.SetValue("ProtectionState", state, RegistryValueKind.String);
                    key.SetValue("ProtectionStateReason", reason, RegistryValueKind.String);
                    // Forced to 100 once the engine is ready, so the progress value never falls
                    // back to a host-reported partial load afterwards.
                    key.SetValue("DefinitionsLoadPercent", engineReady ? 100 : CSEngineHost.LoadPercent, RegistryValueKind.DWord);
                    // The "O" format writes an ISO-8601 round-trip UTC timestamp that readers can
                    // parse regardless of culture.
                    key.SetValue("ProtectionStateHeartbeatUtc",
                        DateTime.UtcNow.ToString("O"), RegistryValueKind.String);
                }
            }
            catch (Exception exp)
            {
                // A missing progress bar is display-only; never weaken protection.
                CSLog.addWarningLog("Protection state publish failed: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// Runs once from the start-up timer. The pipe comes up before the engine so the GUI can
        /// connect and see ENGINE_STARTING; the watcher follows the engine; the shield and broker
        /// follow the watcher; recovery and the monitor come last so they find the components
        /// already built.
        /// </summary>
        private static void startAVEngine()
        {
            // Stops the 200 ms timer first so a second tick cannot re-enter this method.
            stopTimer();
            if (mProtectionStateTimer == null)
                mProtectionStateTimer = new System.Threading.Timer(
                    _ => publishProtectionState(), null, 0, 15000);
            CSLog.addInfoLog("Checking AV Folders... ");
            checkFolders();

            setEngineHealth("ENGINE_STARTING", "BEGIN");
            CSLog.addInfoLog("Starting PipeServer...");
            createPipeServer();
            startPipeServer();
            CSLog.addInfoLog("PipeServer started.");

            // Forced status send so a client that is already connected learns that the pipe is up
            // before the engine has loaded.
            infoIdleParameters(true);

            CSLog.addInfoLog("Starting AV Engine... ");
            if (startProtectionEngine())
                CSLog.addInfoLog("AV Engine started.");
            else
                CSLog.addErrorLog("AV Engine NOT started (" + sEngineHealthReason + ").");

            CSLog.addInfoLog("Starting Watcher...");
            startWatcher();
            CSLog.addInfoLog("Watcher started.");

            // PF-0 real-time shield controller, only after engine init and watcher
            // setup. Prod default OFF (RT_SHIELD_ENABLED=0): shield no-op unless an
            // explicit pilot flips the flag. Watcher isolation preserved: on
            // controller failure we log and continue without the shield.
            startRealTimeShield();
            // Kernel defaults are backfilled before the broker reads KernelR5Mode, so a missing
            // value does not leave the broker off on first run.
            CSSettings.ApplyMissingKernelDefaults();
            startR5FileShieldBroker();

            startEngineRecovery();
            startR5Monitor();
            CSLog.addInfoLog("CyleTix started");
            infoIdleParameters(true);
        }

        /// <summary>
        /// Handlers are added with +=, and AutoReset keeps its default true, so the timer would
        /// repeat at 200 ms until the first tick's stopTimer disables it.
        /// </summary>
        private static void initTimer()
        {
            if (timer == null)
                timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnElapsedTime);
            CSLog.addLog("Timer started");
            timer.Interval = 200;
            timer.Enabled = true;
        }

        private static void startQueueTimer()
        {
            CSLog.addLog("Queue Timer started");
            tmrQueue.Enabled = true;
        }

        private static void stopQueueTimer()
        {
            CSLog.addLog("Queue Timer stopped");
            tmrQueue.Enabled = false;
        }

        /// <summary>
        /// IdleMainTimer is in seconds; for example 5 gives a 5000 ms interval. The first status
        /// goes out immediately through the change-only path.
        /// </summary>
        private static void initIdleTimer()
        {
            if (tmrIdle == null)
                tmrIdle = new System.Timers.Timer();

            tmrIdle.Elapsed += new System.Timers.ElapsedEventHandler(OnElapsedIdleTime);
            CSLog.addLog("IdleTimer started");
            tmrIdle.Interval = CSSettings.IdleMainTimer * 1000;
            tmrIdle.Enabled = true;

            infoIdleParameters();
        }

        /// <summary>
        /// Both early returns leave bFileGuard false, so the idle payload reports the guard as off
        /// and watcher events stay dropped.
        /// </summary>
        private static void startWatcher()
        {
            // Master guard kill-switch off -> no directory watcher, clean "guard disabled".
            if (!CSSettings.FileGuardActive)
            {
                bFileGuard = false;
                CSLog.addInfoLog("File guard disabled (FILE_GUARD_ACTIVE=0); watcher not started.");
                return;
            }
            // No whole-drive standalone guard (SR-4): an invalid/empty root disables
            // the watcher instead of silently falling back to C:\.
            if (!isValidGuardRoot(sRootPath))
            {
                bFileGuard = false;
                CSLog.addWarningLog("File guard NOT started: invalid/empty FILE_GUARD_ROOT_PATH ('" + sRootPath + "') — refusing whole-drive/C:\\ fallback.");
                return;
            }

            mFWatcher = new CSDirWatcher(sRootPath);
            mFWatcher.fileFilterType = sFileFilterType;
            mFWatcher.FileAddedEvent += new CSDirWatcher.CSDirWatcherEventHandler(mFWatcher_FileAddedEvent);

            bFileGuard = true;
            CSLog.addInfoLog("File guard enabled: " + sRootPath);
        }

        // Refuse empty, filesystem roots/drives on the standalone guard path.
        private static bool isValidGuardRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                string full = Path.GetFullPath(root).TrimEnd('\\');
                if (full.Length <= 2) return false; // "C:" / "C:\"
                if (!Directory.Exists(root)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unhooks before Dispose so a late event cannot reach the handler. The guard flag is
        /// cleared even when no watcher existed.
        /// </summary>
        private static void stopWatcher()
        {
            if (mFWatcher != null)
            {
                mFWatcher.FileAddedEvent -= new CSDirWatcher.CSDirWatcherEventHandler(mFWatcher_FileAddedEvent);
                mFWatcher.Dispose();
                mFWatcher = null;
            }
            bFileGuard = false;
        }

        // PF-0 real-time shield controller: start/stop driven by the pure
        // RealTimeShieldController. Prod default OFF (RT_SHIELD_ENABLED=0) =>
        // no-op. Failures are logged and swallowed (watcher isolation): a
        // shield fault never degrades on-access monitoring.
        private static void startRealTimeShield()
        {
            try
            {
                if (!CSSettings.RTShieldEnabled)
                {
                    CSLog.addInfoLog("Real-time shield disabled (RT_SHIELD_ENABLED=0); not started.");
                    return;
                }

                string root = CSSettings.FileGuardRootPath;
                if (!isValidGuardRoot(root))
                {
                    CSLog.addWarningLog("Real-time shield NOT started: invalid/empty root ('" + root + "') — refusing whole-drive.");
                    return;
                }

                var policy = new RealTimeShieldPolicy();
                policy.ObserveOnly = CSSettings.RTShieldObserveOnly;
                policy.MaxBytes = CSSettings.RTShieldMaxFileSizeMB * 1024L * 1024L;
                policy.TimeoutSec = CSSettings.RTShieldScanTimeoutSec;
                policy.ExtensionInclude = CSSettings.ExtensionPattern;
                string sx = CSSettings.RTShieldExclusionPaths;
                // Split keeps empty entries, so "A;;B" yields three exclusions, one of them empty.
                if (!string.IsNullOrEmpty(sx))
                    policy.ExclusionPaths = sx.Split(';');

                mRtShield = new RealTimeShieldController(
                    path =>
                    {
                        string verdict = scanFileWithEngineRecovery(path);
                        if (verdict == "CLEAN") return RealTimeShieldVerdict.Clean;
                        if (string.IsNullOrEmpty(verdict) || verdict.StartsWith("ERROR"))
                            return RealTimeShieldVerdict.Error;
                        return RealTimeShieldVerdict.Detected;
                    },
                    (string m) => { CSLog.addInfoLog(m); } // observe-only log channel
                );
                mRtShield.Start(policy, root);
                CSLog.addInfoLog("Real-time shield started (observe-only) on: " + root);
            }
            catch (Exception exp)
            {
                CSLog.addWarningLog("Real-time shield start failed (continuing without it): " + exp.Message);
            }
        }

        /// <summary>
        /// Stops the broker as well, so callers that stop the shield also release the kernel port.
        /// </summary>
        private static void stopRealTimeShield()
        {
            stopR5FileShieldBroker();
            if (mRtShield != null)
            {
                // A Stop exception is ignored so teardown always nulls the field.
                try { mRtShield.Stop(); } catch { }
                mRtShield = null;
            }
        }

        // Mode is live state; legacy RT_SHIELD_ENABLED is not a writer authority.
        private static void startR5FileShieldBroker()
        {
            try
            {
                uint mode = CSSettings.KernelR5Mode;
                if (mode == 0u)
                {
                    if (mR5Broker != null)
                    {
                        stopR5FileShieldBroker();
                        CSLog.addInfoLog("PF-1 R5 broker disabled (RT_KERNEL_R5_MODE=0).");
                    }
                    return;
                }
                if (mR5Broker != null && mR5Broker.IsRunning && mR5Broker.Mode == mode)
                    return; // already running with the same effective mode

                stopR5FileShieldBroker(); // mode change: drain old broker first
                PavFileObserveR5Broker.ErrorCounter = SentryHealth.CountRealtimeError;
                mR5Broker = new PavFileObserveR5Broker(
                    path =>
                    {
                        // After a 6245 frame, only the QA carve-out and hash-rule
                        // matcher may run in broker context; the legacy engine can wait.
                        if (PavFileObserveR5Broker.IsInWaitPath)
                            return tryQaSyntheticVerdict(path) != null || CyleTixHashRules.MatchFile(path, getEngineDir(), CSLog.addInfoLog) != null
                                ? RealTimeShieldVerdict.Detected
                                : RealTimeShieldVerdict.Error;
                        string verdict = scanFileWithEngineRecovery(path);
                        if (verdict == "CLEAN") return RealTimeShieldVerdict.Clean;
                        if (string.IsNullOrEmpty(verdict) || verdict.StartsWith("ERROR"))
                            return RealTimeShieldVerdict.Error;
                        return RealTimeShieldVerdict.Detected;
                    },
                    (string m) => { CSLog.addInfoLog(m); }, // verdict/telemetry channel
                    (path, name) =>
                    {
                        // Broker user mode performs native quarantine from 6245 frames.
                        try
                        {
                            CSLog.addWarningLog("PavR5 block quarantine: " + name + " path=" + path);
                            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                bool moved = moveToVault(path, "CYLETIX_R5|" + (name ?? "Blocked"));
                                CSLog.addInfoLog(moved
                                    ? "PavR5 quarantine PASS: " + path
                                    : "PavR5 quarantine FAIL (file may remain blocked on disk): " + path);
                            }
                        }
                        catch (Exception qex)
                        {
                            CSLog.addErrorLog("PavR5 quarantine exception: " + qex.Message);
                        }
                    }
                );
                // On failure the warning is logged only once per streak, and the null field marks
                // the broker as absent for RealTimeProtectionRunning and publishR5State.
                if (!mR5Broker.Start(mode))
                {
                    if (!mR5ConnectWarned)
                        CSLog.addWarningLog("PF-1 R5 broker not started (port absent or mode rejected). File Shield remains Off; retrying.");
                    mR5ConnectWarned = true;
                    mR5Broker = null;
                }
                else
                {
                    mR5ConnectWarned = false;
                }
            }
            catch (Exception exp)
            {
                CSLog.addWarningLog("PF-1 R5 broker start failed: " + exp.Message);
                mR5Broker = null;
            }
        }

        /// <summary>
        /// Created once. Repeated calls from startCommand keep the existing timer: first tick at 20
        /// s, then every 60 s.
        /// </summary>
        private static void startEngineRecovery()
        {
            if (mEngineRecovery == null)
                mEngineRecovery = new System.Threading.Timer(engineRecoveryTick, null, 20000, 60000);
        }
        /// <summary>
        /// Each tick is skipped while another is running, and also while stopping, updating or
        /// scanning. With the engine up it only checks definition freshness and may request an
        /// update for stale definitions. With the engine down it tries a restart, and on failure it
        /// requests an update on counter values 1, 6, 11 and so on, that is, every fifth tick.
        /// </summary>
        private static void engineRecoveryTick(object state)
        {
            if (!Monitor.TryEnter(mEngineRecoveryLock)) return;
            try
            {
                // A tick queued before the timer was disposed sees the null field here and does
                // nothing.
                if (mEngineRecovery == null || bServiceStopRequest || bUpdateInProgress || bScanInProgress) return;
                if (bEngineRunning)
                {
                    // Engine is up: only stale definitions trigger an update request.
                    var fresh = DefinitionFreshness.FromWire(CSEngineHost.GetDefinitionFreshness());
                    // Any state other than Stale resets the counter, so a later stale streak
                    // starts counting from 1 again.
                    if (fresh.State != "Stale") { mEngineRecoveryTick = 0; return; }
                    if (KernelPolicyMigration.ShouldRetryConnect(++mEngineRecoveryTick) && CSSettings.UpdateEnabled)
                    {
                        CSLog.addInfoLog("Definitions are old; requesting verified definition update.");
                        cmdUpdate("stale");
                    }
                    return;
                }
                if (startProtectionEngine())
                {
                    CSLog.addInfoLog("Engine recovered after definitions became available.");
                    return;
                }
                // Example: ticks with counter 1 and 6 request an update when updates are enabled,
                // and counters 2–5 only retry the engine start.
                if (++mEngineRecoveryTick % 5 == 1 && CSSettings.UpdateEnabled)
                {
                    CSLog.addInfoLog("Engine unavailable; requesting verified definition update.");
                    cmdUpdate("recovery");
                }
            }
            catch (Exception exp) { CSLog.addWarningLog("Engine recovery failed: " + exp.GetType().Name); }
            finally { Monitor.Exit(mEngineRecoveryLock); }
        }

        // Periodically retries the kernel broker connection and publishes its state.
        private static void startR5Monitor()
        {
            lock (mR5Lock)
            {
                publishR5State();
                if (mR5Monitor == null)
                    mR5Monitor = new System.Threading.Timer(r5MonitorTick, null, 30000, 30000);
            }
        }
        /// <summary>
        /// Besides the monitor, it stops the broker and the protection-state timer, then writes
        /// both states one last time so the registry reflects the stopped service.
        /// </summary>
        private static void stopR5Monitor()
        {
            lock (mR5Lock)
            {
                if (mR5Monitor != null) mR5Monitor.Dispose();
                mR5Monitor = null;
                stopR5FileShieldBroker();
                publishR5State();
                if (mProtectionStateTimer != null) mProtectionStateTimer.Dispose();
                mProtectionStateTimer = null;
                publishProtectionState();
            }
        }
        /// <summary>
        /// A running broker resets the counter. Otherwise the counter grows and is handed to the
        /// retry policy, which decides whether to attempt a start. From the tenth consecutive
        /// non-running tick on, about five minutes at 30 s, a health report goes out on every tick
        /// while the mode is nonzero.
        /// </summary>
        private static void r5MonitorTick(object state)
        {
            lock (mR5Lock)
            {
                try
                {
                    if (mR5Monitor == null) return;
                    bool running = mR5Broker != null && mR5Broker.IsRunning;
                    if (running) mR5Tick = 0;
                    else if (KernelPolicyMigration.ShouldRetryConnect(++mR5Tick))
                        startR5FileShieldBroker();
                    publishR5State();

                    // Publish the machine-level health component (observe-only).
                    if (!running && mR5Tick >= 10 && CSSettings.KernelR5Mode != 0u)
                        SentryHealth.Report("realtime_protection_off", "kernel_broker_not_running");
                }
                catch (Exception exp) { CSLog.addWarningLog("PF-1 R5 monitor failed: " + exp.GetType().Name); }
            }
        }

        /// <summary>
        /// Writes only when the mode changed or five minutes have passed. Example: mode 2 written,
        /// a tick two minutes later is skipped, a tick at five minutes rewrites, and a drop to 0
        /// writes at once.
        /// </summary>
        private static void publishR5State()
        {
            try
            {
                int mode = mR5Broker != null && mR5Broker.IsRunning ? (int)mR5Broker.Mode : 0;
                if (mode == mR5PublishedMode &&
                    DateTime.UtcNow - mR5PublishedUtc < TimeSpan.FromMinutes(5)) return;
                using (var root = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = root.CreateSubKey(@"SOFTWARE\CyleTix"))
                {
                    k.SetValue("KernelBrokerMode", mode, RegistryValueKind.DWord);
                    k.SetValue("KernelBrokerHeartbeatUtc",
                        DateTime.UtcNow.ToString("O"));
                }
                // The cache is updated only after a successful write, so a failed write is retried
                // on the next call.
                mR5PublishedMode = mode;
                mR5PublishedUtc = DateTime.UtcNow;
            }
            catch (Exception exp) { CSLog.addWarningLog("PF-1 R5 state publish failed: " + exp.GetType().Name); }
        }

        private static void stopR5FileShieldBroker()
        {
            if (mR5Broker != null)
            {
                try { mR5Broker.Stop(); } catch { }
                mR5Broker = null;
            }
        }

        /// <summary>
        /// Creates the server on pipe "BrinoZoPipe" and wires all four events; stopPipeServer later
        /// unhooks the same handlers.
        /// </summary>
        private static void createPipeServer()
        {
            mPipeServer = new CSIpcServer("BrinoZoPipe");

            mPipeServer.Connected += new CSIpcServer.IpcOnConnectEventHaldler(
                mPipeServer_Connected);
            mPipeServer.Disconnected += new CSIpcServer.IpcOnDisconnectEventHaldler(
                mPipeServer_Disconnected);
            mPipeServer.Message += new CSIpcServer.IpcOnMessageEventHaldler(
                mPipeServer_Message);
            mPipeServer.Error += new CSIpcServer.IpcOnErrorEventHaldler(
                mPipeServer_Error);
        }

        /// <summary>
        /// Idempotent start. bPipeRunning is set true even when the server was already running.
        /// </summary>
        private static void startPipeServer()
        {
            if (!mPipeServer.Running)
                mPipeServer.IpcServerStart();
            bPipeRunning = true;
        }

        /// <summary>
        /// A null server returns at once, so a second stop is harmless. Otherwise it clears the
        /// reply pipe and unhooks every handler before dropping the server.
        /// </summary>
        private static void stopPipeServer()
        {
            if (mPipeServer == null) return;

            if (mPipeServer.Running)
                mPipeServer.IpcServerStop();
            mLocalPipe = null;
            bPipeRunning = false;
            mPipeServer.Connected -= new CSIpcServer.IpcOnConnectEventHaldler(
                mPipeServer_Connected);
            mPipeServer.Disconnected -= new CSIpcServer.IpcOnDisconnectEventHaldler(
                mPipeServer_Disconnected);
            mPipeServer.Message -= new CSIpcServer.IpcOnMessageEventHaldler(
                mPipeServer_Message);
            mPipeServer.Error -= new CSIpcServer.IpcOnErrorEventHaldler(
                mPipeServer_Error);
            mPipeServer = null;
        }

        /// <summary>
        /// The environment variable takes precedence over the configured runtime folder.
        /// </summary>
        private static string getEngineDir()
        {
            string sEnv = Environment.GetEnvironmentVariable("CYLETIX_ENGINE_DIR");
            if (!string.IsNullOrEmpty(sEnv)) return sEnv;
            return CSSettings.EngineRuntimeDir;
        }

        // First-run seed: if the writable engine dir lacks pav.set, copy the signed
        // runtime from the bundled ..\engine folder (ProgramFiles requires admin to write).
        private static void seedEngineRuntime()
        {
            try
            {
                string dst = getEngineDir();
                if (File.Exists(Path.Combine(dst, "pav.set"))) return;
                string src = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "..", "engine"));
                if (!Directory.Exists(src) || !File.Exists(Path.Combine(src, "pav.set")))
                {
                    CSLog.addInfoLog("Engine seed skipped (no bundled runtime at " + src + ")");
                    return;
                }
                Directory.CreateDirectory(dst);
                foreach (string f in Directory.GetFiles(src))
                    File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false);
                CSLog.addInfoLog("Seeded engine runtime into " + dst);
            }
            catch (Exception exp) { CSLog.addWarningLog("Engine seed error: " + exp.Message); }
        }

        /// <summary>
        /// One-line wrappers over the engine host; the engine directory is resolved on every init.
        /// </summary>
        private static string EngineInit() { return CSEngineHost.initEngine(getEngineDir()); }
        private static string EngineFree() { return CSEngineHost.freeEngine(); }
        private static string EngineScan(string sFile) { return CSEngineHost.scanFile(sFile); }
        private static string EngineReload() { return CSEngineHost.reloadEngine(); }
        private static int EngineSignatureCount() { return CSEngineHost.getSignatureCount(); }
        private static short EngineStatus() { return CSEngineHost.getStatus(); }
        private static void EngineCancel() { CSEngineHost.requestCancel(); }
        private static DateTime EngineDBDate() { return CSEngineHost.dDBDate; }

        // Report the definition version and its age in days to health telemetry
        // (observe-only).
        private static void refreshHealthDefinitions(string version)
        {
            try
            {
                int ageDays = -1;
                DateTimeOffset releaseTime;
                if (DateTimeOffset.TryParse(
                        DefinitionFreshness.FromWire(CSEngineHost.GetDefinitionFreshness()).ReleaseTime,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out releaseTime))
                    ageDays = DefinitionFreshness.AgeDays(releaseTime, DateTimeOffset.UtcNow);
                SentryHealth.SetDefinitions(version, ageDays);
            }
            catch { }
        }

        // If the engine remains unready after the service loop, report the same
        // component token used in support bundles.
        private static System.Threading.Timer engineStartFailureTimer = null;

        /// <summary>
        /// Schedules a one-shot check ten minutes out that reports only if the engine is still not
        /// running then. The local named timer shadows the static start-up timer field and has
        /// nothing to do with it.
        /// </summary>
        private static void ReportEngineStartFailureIfItPersists(string reason)
        {
            var timer = new System.Threading.Timer(_ =>
            {
                if (!bEngineRunning)
                    SentryHealth.Report("engine_start_failed", reason);
            }, null, TimeSpan.FromMinutes(10), System.Threading.Timeout.InfiniteTimeSpan);
            // Exchange plus Dispose of the previous timer means only the most recent failure
            // reason can be reported.
            var previous = Interlocked.Exchange(ref engineStartFailureTimer, timer);
            if (previous != null) previous.Dispose();
        }

        // Single ensure+init path for the engine host.
        private static bool startProtectionEngine()
        {
            string ensure = CSEngineHost.EnsureHostProcess();
            if (!string.IsNullOrEmpty(ensure) && ensure.StartsWith("ERROR:"))
            {
                CSLog.addErrorLog("startEngine failed: " + ensure);
                bEngineRunning = false;
                // Matching is in this order. "ERROR: access timeout" maps to PIPE_TIMEOUT; "ERROR:
                // spawn failed" maps to ENSURE_FAILED.
                string d = ensure.ToLowerInvariant();
                setEngineHealth("ENGINE_FAILED",
                    d.Contains("timeout") ? "ENGINEHOST_PIPE_TIMEOUT"
                    : d.Contains("access") ? "ENGINEHOST_PIPE_ACCESS_DENIED"
                    : "ENGINEHOST_ENSURE_FAILED");
                ReportEngineStartFailureIfItPersists(sEngineHealthReason);
                return false;
            }
            string sRet = EngineInit();
            if (EngineVerdictPolicy.IsError(sRet))
            {
                CSLog.addErrorLog("startEngine failed: " + sRet);
                bEngineRunning = false;
                string reason = "ENGINEHOST_INIT_FAILED";
                string s = sRet.ToLowerInvariant();
                // Init failures treat "cannot connect" like a timeout, so "ERROR: cannot connect
                // to host" gives ENGINEHOST_PIPE_TIMEOUT.
                if (s.Contains("cannot connect") || s.Contains("timed out") || s.Contains("timeout"))
                    reason = "ENGINEHOST_PIPE_TIMEOUT";
                else if (s.Contains("access"))
                    reason = "ENGINEHOST_PIPE_ACCESS_DENIED";
                setEngineHealth("ENGINE_FAILED", reason);
                ReportEngineStartFailureIfItPersists(reason);
                return false;
            }

            int iSignAmount = EngineSignatureCount();
            CSLog.addLog(sRet + " " + iSignAmount.ToString() + " signatures loaded.");

            // Status 0 means not ready; the engine is then DEGRADED, not FAILED, and a delayed
            // report is still scheduled.
            bEngineRunning = EngineStatus() != 0;
            if (!bEngineRunning)
            {
                CSLog.addErrorLog("engine reported not-ready after init");
                setEngineHealth("ENGINE_DEGRADED", "ENGINE_NOT_READY_AFTER_INIT");
                ReportEngineStartFailureIfItPersists("ENGINE_NOT_READY_AFTER_INIT");
                return false;
            }
            setEngineHealth("ENGINE_HEALTHY", "OK version=" + sRet + " signatures=" + iSignAmount.ToString());
            refreshHealthDefinitions(sRet);
            return true;
        }

        // DLL call can block in native scan/load; isolate with a bounded wait so
        // OnStop never sits past the service-control timeout.
        private static bool stopProtectionEngine()
        {
            string sRet = "TIMEOUT";
            try
            {
                // sRet is captured by the closure; after a timeout, the late worker's write lands
                // in the local but is no longer read.
                Thread t = new Thread(() =>
                {
                    try { sRet = EngineFree(); }
                    catch (Exception ex) { sRet = "ERROR: " + ex.Message; }
                })
                { IsBackground = true };
                t.Start();
                if (!t.Join(15000))
                {
                    CSLog.addWarningLog("EngineFree exceeded 15s; abandoning handshake and continuing OnStop");
                    sRet = "TIMEOUT_WALL";
                    try
                    {
                        foreach (Process p in Process.GetProcessesByName("CyleTixEngineHost"))
                        {
                            try { p.Kill(); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                sRet = "ERROR: " + ex.Message;
                CSLog.addErrorLog("stopProtectionEngine: " + ex.Message);
            }
            bEngineRunning = false;
            CSLog.addLog(sRet);
            return true;
        }

        /// <summary>
        /// Events arriving while the engine is not ready or the guard is off are dropped, not
        /// queued for later.
        /// </summary>
        private static void mFWatcher_FileAddedEvent(object sender, CSDirWatcherEventArgs e)
        {
            if (bEngineRunning && bFileGuard)
            {
                if (!checkFolderToSkip(e.FilePath))
                    addFileToQueue(e.FilePath);
            }
        }

        /// <summary>
        /// Holds the queue lock across the repeat check, the enqueue and queueChanged, so the timer
        /// state always matches the queue.
        /// </summary>
        private static void addFileToQueue(string sFileName)
        {
            lock (fileQueue.SyncRoot)
            {
                if (sFileName != sLastQueueElement)
                {
                    sLastQueueElement = sFileName;
                    fileQueue.Enqueue(sFileName);
                    queueChanged();
                }
            }
        }

        /// <summary>
        /// The caller must hold fileQueue.SyncRoot. A nonempty queue enables the timer, and an
        /// empty one disables it.
        /// </summary>
        private static void queueChanged()
        {
            if (fileQueue.Count > 0)
            {
                if (!tmrQueue.Enabled)
                    startQueueTimer();
            }
            else
                stopQueueTimer();
        }

        // QA and hash-rule checks first, then the engine host with one bounded
        // reconnect attempt on transport loss.
        private static string scanFileWithEngineRecovery(string sFilePath)
        {
            string verdict = tryQaSyntheticVerdict(sFilePath);
            if (verdict != null) return verdict;
            verdict = CyleTixHashRules.MatchFile(sFilePath, getEngineDir(), CSLog.addInfoLog);
            if (verdict != null) return verdict;
            string first = CSEngineHost.scanFile(sFilePath);
            if (!isEngineHostTransportError(first))
                return first;

            setEngineHealth("ENGINE_DEGRADED", classifyEngineTransportError(first));
            CSLog.addWarningLog("EngineHost transport loss during scan; attempting bounded reconnect");
            // When the reconnect fails, the first error verdict is returned unchanged, so callers
            // see an error, not a clean result.
            if (!tryRecoverEngineHost())
                return first;

            string second = CSEngineHost.scanFile(sFilePath);
            if (isEngineHostTransportError(second))
            {
                setEngineHealth("ENGINE_FAILED", classifyEngineTransportError(second));
                SentryHealth.Report("engine_stopped_unexpectedly", sEngineHealthReason);
                return second;
            }
            return second;
        }

        /// <summary>
        /// The verdict must start with "ERROR", ignoring case, and contain one of the listed
        /// markers. "ERROR: pipe broken" qualifies; "ERROR: file locked" does not; a virus name
        /// that contains "pipe" does not.
        /// </summary>
        private static bool isEngineHostTransportError(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            if (!v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return false;
            string s = v.ToLowerInvariant();
            return s.Contains("not initialized") ||
                   s.Contains("cannot connect") ||
                   s.Contains("timed out") ||
                   s.Contains("timeout") ||
                   s.Contains("pipe") ||
                   s.Contains("engine host closed") ||
                   s.Contains("ensurehost");
        }

        /// <summary>
        /// Checked in order: access, then timeout, then exited or closed, else PIPE_LOST. "ERROR:
        /// engine host closed" gives PROCESS_EXITED; "ERROR: cannot connect" gives PIPE_LOST.
        /// </summary>
        private static string classifyEngineTransportError(string v)
        {
            string s = (v ?? "").ToLowerInvariant();
            if (s.Contains("access")) return "ENGINEHOST_PIPE_ACCESS_DENIED";
            if (s.Contains("timeout") || s.Contains("timed out")) return "ENGINEHOST_PIPE_TIMEOUT";
            if (s.Contains("exited") || s.Contains("closed")) return "ENGINEHOST_PROCESS_EXITED";
            return "ENGINEHOST_PIPE_LOST";
        }

        /// <summary>
        /// Repeats the ensure, init and status steps of startProtectionEngine, but with
        /// transport-based reason tokens and immediate health reports instead of the delayed
        /// report. Any exception ends in FAILED with the engine marked down.
        /// </summary>
        private static bool tryRecoverEngineHost()
        {
            try
            {
                setEngineHealth("ENGINE_STARTING", "RECONNECT");
                string ensure = CSEngineHost.EnsureHostProcess();
                if (!string.IsNullOrEmpty(ensure) && ensure.StartsWith("ERROR:"))
                {
                    setEngineHealth("ENGINE_FAILED", classifyEngineTransportError(ensure));
                    SentryHealth.Report("engine_stopped_unexpectedly", sEngineHealthReason);
                    bEngineRunning = false;
                    return false;
                }
                string ret = EngineInit();
                if (ret.StartsWith("ERROR:"))
                {
                    setEngineHealth("ENGINE_FAILED", classifyEngineTransportError(ret));
                    SentryHealth.Report("engine_stopped_unexpectedly", sEngineHealthReason);
                    bEngineRunning = false;
                    return false;
                }
                int sigs = EngineSignatureCount();
                bEngineRunning = EngineStatus() != 0;
                if (!bEngineRunning)
                {
                    setEngineHealth("ENGINE_DEGRADED", "ENGINE_NOT_READY_AFTER_RECONNECT");
                    return false;
                }
                setEngineHealth("ENGINE_HEALTHY", "OK reconnect version=" + ret + " signatures=" + sigs.ToString());
                return true;
            }
            catch (Exception ex)
            {
                setEngineHealth("ENGINE_FAILED", "ENGINEHOST_RECONNECT_EXCEPTION");
                CSLog.addErrorLog("tryRecoverEngineHost: " + ex.Message);
                bEngineRunning = false;
                return false;
            }
        }

        /// <summary>
        /// Only when the QA setting is on, the file exists and its full path sits inside the QA
        /// folder under PUBLIC. Only the first line is read, as ASCII; a match returns the test
        /// verdict and anything else returns null, including errors.
        /// </summary>
        private static string tryQaSyntheticVerdict(string sFilePath)
        {
            try
            {
                if (!CSSettings.QaSyntheticVaultEnabled) return null;
                if (string.IsNullOrWhiteSpace(sFilePath) || !File.Exists(sFilePath)) return null;
                string full = Path.GetFullPath(sFilePath);
                // Falls back to the default public profile path when PUBLIC is unset, as it can be
                // in some service contexts.
                string pub = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
                string qaRoot = Path.GetFullPath(Path.Combine(pub, "CyleTix-QA"));
                // Prefix test includes the separator so a sibling such as "CyleTix-QA2" does not
                // match; the magic line is honored only inside the QA folder.
                if (!full.StartsWith(qaRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !full.Equals(qaRoot, StringComparison.OrdinalIgnoreCase))
                {
                    CSLog.addWarningLog("QA_SYNTHETIC ignored (outside CyleTix-QA): " + full);
                    return null;
                }
                // FileShare.ReadWrite lets the check open a file that another process still has
                // open for writing.
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.ASCII, false, 128))
                {
                    string first = sr.ReadLine() ?? "";
                    if (first.StartsWith(QaSyntheticMagic, StringComparison.Ordinal))
                    {
                        CSLog.addInfoLog("QA_SYNTHETIC match path=" + full +
                            " DetectionSource=QA_SYNTHETIC TEST_ONLY=1");
                        return QaSyntheticVerdict;
                    }
                }
            }
            catch (Exception ex)
            {
                CSLog.addErrorLog("tryQaSyntheticVerdict: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Sends evtAVScanFile before any check, then tries QA, hash rules and the engine. Unlike
        /// scanFileWithEngineRecovery it makes no reconnect attempt on transport loss.
        /// </summary>
        private static string scanFile(string sFilePath)
        {
            addAVEvent("evtAVScanFile", sFilePath);

            // QA harness synthetic test signature (magic first line, local QA path only).
            string qa = tryQaSyntheticVerdict(sFilePath);
            if (qa != null) return qa;

            string hashRule = CyleTixHashRules.MatchFile(sFilePath, getEngineDir(), CSLog.addInfoLog);
            if (hashRule != null) return hashRule;

            return EngineScan(sFilePath);
        }

        /// <summary>
        /// A new client gets a forced full status at once instead of waiting for the idle timer.
        /// </summary>
        private static void mPipeServer_Connected(object sender, IpcOnConnectEventArgs e)
        {
            bPipeConnected = true;
            infoIdleParameters(true);
        }

        /// <summary>
        /// Clears the reply pipe only if it is the one that disconnected. The connected flag
        /// afterwards follows whether the server is still running, not how many clients remain.
        /// </summary>
        private static void mPipeServer_Disconnected(object sender, IpcOnDisconnectEventArgs e)
        {
            if (ReferenceEquals(mLocalPipe, e.pipe))
                mLocalPipe = null;
            bPipeConnected = mPipeServer != null && mPipeServer.Running;
        }

        /// <summary>
        /// Remembers the sender so replies go back to that client, then decodes only the e.bytes
        /// that were received, as UTF-8.
        /// </summary>
        private static void mPipeServer_Message(object sender, IpcOnMessageEventArgs e)
        {
            mLocalPipe = e.pipe;
            messageFromPipe(Encoding.UTF8.GetString(e.data, 0, e.bytes));
        }

        private static void mPipeServer_Error(object sender, IpcOnErrorEventArgs e)
        {
            CSLog.addErrorLog(e.ex.Message.ToString());
        }

        /// <summary>
        /// The first four characters are the verb and the rest are parameters, for example
        /// "SCNCD:\Temp" gives SCNC with "D:\Temp". Messages shorter than four characters and
        /// unknown verbs are ignored without any reply.
        /// </summary>
        private static void messageFromPipe(string message)
        {
            string sCommand = "";
            string sParameters = "";

            if (message.Length >= 4)
            {
                sCommand = message.Substring(0, 4);
                if (message.Length > 4)
                    sParameters = message.Substring(4, (message.Length - 4));
                switch (sCommand)
                {
                    case pcGSCH: // scan schedule query
                        sendScanSchedule();
                        break;

                    case pcDSCH: // scan schedule disable
                        disableScanSchedule();
                        break;

                    case pcACKN:
                        sendLastInfoIdle();
                        break;

                    case pcSVUS: // deprecated (no-op)
                        CSLog.addLog("SVUS is deprecated/no-op; use SUAE/SUCI");
                        break;

                    case pcQRTC:
                        cmdQuarantine(sParameters);
                        break;

                    // Literal verb with no constant; its parameter string goes straight to the
                    // network policy scheduler.
                    case "SNFW":
                        NetworkPolicyScheduler.Set(sParameters);
                        break;

                    case pcSUAE:
                        cmdSetAutoUpdate(sParameters);
                        break;

                    case pcSUCI:
                        cmdSetCheckInterval(sParameters);
                        break;

                    case pcCANS:
                        cmdCancelScan();
                        break;

                    // Only raises the stop flag. Recovery ticks then skip and the protection state
                    // sees a stop, but no component is torn down here.
                    case pcSTSV:
                        bServiceStopRequest = true;
                        break;

                    case pcSCNM:
                        scanProcessMod();
                        break;

                    case pcSSCH:
                        saveScanSchedule(sParameters);
                        break;

                    case pcSCNC:
                        cmdScanPath(sParameters);
                        break;

                    // The acknowledgement is sent before the start, so the GUI hears back even
                    // when the engine start takes long or fails.
                    case pcSTRT:
                        sendMessageReceived();
                        startCommand();
                        break;

                    case pcUPDT:
                        cmdUpdate("pipe");
                        break;

                    case pcGUST:
                        sendUpdateStatus();
                        break;

                    case pcSTOP:
                        sendMessageReceived();
                        stopCommand();
                        break;

                    case pcSCNR:
                        cmdScanRegistry();
                        break;

                    case pcSCNP:
                        scanProcess();
                        break;
                }
            }
        }

        /// <summary>
        /// These three set the scan-busy flag that both schedulers and the recovery tick read, and
        /// tell the GUI.
        /// </summary>
        private static void scanStarted()
        {
            bScanInProgress = true;
            addAVEvent("evtAVStartScanning", "");
        }

        private static void scanEnded()
        {
            bScanInProgress = false;
            addAVEvent("evtAVEndScanning", "");
        }

        private static void scanCancelled()
        {
            bScanInProgress = false;
            addAVEvent("evtAVScanCancelled", "");
        }

        /// <summary>
        /// Raises the loop flag for the managed scan loops and asks the engine to abort a native
        /// scan that is already in progress.
        /// </summary>
        private static void cmdCancelScan()
        {
            bCancelScan = true;
            EngineCancel();
        }

        private static void sendLastInfoIdle()
        {
            addAVEvent("evtInfoIdle", sLastIdleParameters);
        }

        /// <summary>
        /// Every outgoing event is "name|params"; params use "¤" between their own fields.
        /// </summary>
        private static void addAVEvent(string sEventName, string sParams)
        {
            sendToHost(sEventName + "|" + sParams);
        }

        /// <summary>
        /// Best effort: an event is dropped when no client is connected, and a disconnect mid-send
        /// clears the reply pipe. Nothing is queued or retried.
        /// </summary>
        private static void sendToHost(string message)
        {
            if (!bPipeConnected || mPipeServer == null)
                return;

            try
            {
                if (mLocalPipe != null && mLocalPipe.IsConnected)
                    mPipeServer.IpcSendMessage(message, mLocalPipe);
                else
                    mPipeServer.IpcSendMessage(message);
            }
            catch (System.IO.IOException)
            {
                // Client disconnected mid-send — drop silently.
                mLocalPipe = null;
            }
            catch (ObjectDisposedException)
            {
                mLocalPipe = null;
            }
        }

        /// <summary>
        /// Stops only the protection parts: recovery, the monitor, the shield, the broker, the
        /// watcher and the engine. The pipe server, the schedulers and the protection-state timer
        /// keep running so the GUI can send STRT later.
        /// </summary>
        private static void stopCommand()
        {
            lock (mEngineRecoveryLock)
            {
                if (mEngineRecovery != null) { mEngineRecovery.Dispose(); mEngineRecovery = null; }
            }
            lock (mR5Lock)
            {
                if (mR5Monitor != null) mR5Monitor.Dispose();
                mR5Monitor = null;
            }
            CSLog.addInfoLog("stopping Watcher...");
            stopRealTimeShield();
            stopWatcher();
            CSLog.addInfoLog("Watcher stopped.");

            CSLog.addInfoLog("stopping AV Engine... ");
            stopProtectionEngine();
            CSLog.addInfoLog("AV Engine stopped.");

            CSLog.addInfoLog("CyleTix stopped");
            infoIdleParameters(true);
        }

        /// <summary>
        /// Restarts the engine and watcher, then re-arms recovery and the monitor. The shield and
        /// broker are not started directly; the monitor's ticks may bring the broker back.
        /// </summary>
        private static void startCommand()
        {
            CSLog.addInfoLog("Checking AV Folders... ");
            checkFolders();

            CSLog.addInfoLog("starting AV Engine... ");
            setEngineHealth("ENGINE_STARTING", "BEGIN_CMD");
            if (startProtectionEngine())
                CSLog.addInfoLog("CyleTix Engine started.");
            else
                CSLog.addErrorLog("CyleTix Engine NOT started (" + sEngineHealthReason + ").");

            CSLog.addInfoLog("starting Watcher...");
            startWatcher();
            CSLog.addInfoLog("Watcher started.");

            startEngineRecovery();
            startR5Monitor();
            CSLog.addInfoLog("CyleTix started");
            CSLog.addInfoLog("... idle ...");
            infoIdleParameters(true);
        }

        /// <summary>
        /// Creates the data and DB folders when they are missing, before any engine start.
        /// </summary>
        private static void checkFolders()
        {
            checkFolder(CSSettings.N360DataFolder);
            checkFolder(CSSettings.N360DBPath);
        }

        private static void checkFolder(string sFolderName)
        {
            if (!Directory.Exists(sFolderName))
                Directory.CreateDirectory(sFolderName);
        }

        private static string getFolderFromFilePath(string sFilePath)
        {
            return Path.GetDirectoryName(sFilePath);
        }

        /// <summary>
        /// Both process scans are ignored while the engine is down; otherwise they run on a
        /// background thread.
        /// </summary>
        private static void scanProcess()
        {
            if (bEngineRunning)
                checkProcessThread(false);
        }

        private static void scanProcessMod()
        {
            if (bEngineRunning)
            {
                CSLog.addInfoLog("Checking Process and Modules...");
                checkProcessThread(true);
            }
        }

        /// <summary>
        /// An empty path or a stopped engine is ignored without a reply; otherwise the walk runs on
        /// a background thread.
        /// </summary>
        private static void cmdScanPath(string sParameters)
        {
            if (bEngineRunning && sParameters != "")
                scanPathThread(sParameters);
        }

        /// <summary>
        /// Thread entry for SCNC. It sends a start event, walks the tree and sends an end event;
        /// after a cancel the GUI gets the cancelled event first, then this end event.
        /// </summary>
        public static void scanPath(object sPathToScan)
        {
            scanStarted();
            recursiveScanPath(sPathToScan.ToString());
            scanEnded();
            bCancelScan = false;
        }

        private static void scanPathThread(string sPathToScan)
        {
            Thread scanThread = new Thread(scanPath);
            scanThread.IsBackground = true;
            scanThread.Start(sPathToScan);
        }

        /// <summary>
        /// The flag is passed as boxed 0 or 1, and checkProcess parses it back from its string
        /// form.
        /// </summary>
        private static void checkProcessThread(bool bAllmodules)
        {
            int iAll = 0;
            if (bAllmodules)
                iAll = 1;
            Thread checkProcessThreads = new Thread(checkProcess);
            checkProcessThreads.IsBackground = true;
            checkProcessThreads.Start(iAll);
        }

        /// <summary>
        /// Joins the data folder with FolderToSkip into a ';' list and tests each non-empty entry
        /// as a plain prefix. A skip entry "C:\Data" therefore also matches "C:\DataX\file".
        /// </summary>
        private static bool checkFolderToSkip(string sPath)
        {
            bool bSkipped = false;
            string[] f2skip;

            string s2skip = CSSettings.N360DataFolder + ";" + CSSettings.FolderToSkip;
            // Guarantees a trailing separator; the split then yields one empty last entry, which
            // the loop ignores.
            if (s2skip.Substring(s2skip.Length - 1) != ";")
                s2skip = s2skip + ";";

            f2skip = s2skip.Split(';');
            for (int i = 0; i < f2skip.Length; ++i)
            {
                if (f2skip[i] != "")
                {
                    bSkipped = sPath.StartsWith(f2skip[i]);
                    if (bSkipped)
                        break;
                }
            }

            return bSkipped;
        }

        /// <summary>
        /// Scans files before subfolders. Skip-listed subfolders are pruned, but the starting path
        /// itself is not checked. An exception aborts only the folder it happened in; the caller's
        /// loop goes on with the next sibling.
        /// </summary>
        private static void recursiveScanPath(string sPath)
        {
            try
            {
                string[] files = Directory.GetFiles(sPath);
                foreach (string file in files)
                {
                    if (bCancelScan)
                    {
                        CSLog.addInfoLog("Scan cancelled.");
                        scanCancelled();
                        return;
                    }
                    else
                        singleFileScan(file);
                }

                string[] sdirs = Directory.GetDirectories(sPath);
                foreach (string sdir in sdirs)
                {
                    if (!bCancelScan)
                    {
                        if (!checkFolderToSkip(sdir.ToString()))
                            recursiveScanPath(sdir);
                    }
                    else
                    {
                        CSLog.addInfoLog("Scan cancelled.");
                        scanCancelled();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CSLog.addErrorLog(ex.Message.ToString());
            }
        }

        private static void cancelScan()
        {
            CSLog.addInfoLog("Cancel scan requested...");
            bCancelScan = true;
            EngineCancel();
        }

        /// <summary>
        /// Errors with the "ERROR:" prefix are logged, detections go to virusFound, and clean
        /// results do nothing.
        /// </summary>
        private static void singleFileScan(string sFileToScan)
        {
            string r = scanFileWithEngineRecovery(sFileToScan);
            if (r.StartsWith("ERROR:"))
                CSLog.addErrorLog("singleFileScan [" + sFileToScan + "]: " + r);
            else if (EngineVerdictPolicy.IsDetection(r))
            {
                CSLog.addWarningLog(sFileToScan + " > " + r);
                virusFound(sFileToScan, r);
            }
        }

        /// <summary>
        /// A flag of 1 also enumerates loaded modules. The NT "\??\" prefix is stripped so the path
        /// opens normally, and a 15 ms pause between files throttles the load. A cancel sends the
        /// cancelled event, then the end event.
        /// </summary>
        private static void checkProcess(object oAllModules)
        {
            scanStarted();
            bCancelScan = false;

            foreach (string s in CSProcessWatcher.enumerateProcess(int.Parse(oAllModules.ToString()) == 1))
            {
                if (!bCancelScan)
                {
                    if (s != "")
                    {
                        string sFileToScan = s.Replace(@"\??\", "");
                        Thread.Sleep(15);
                        singleFileScan(sFileToScan);
                    }
                }
                else
                {
                    CSLog.addInfoLog("Scan cancelled.");
                    scanCancelled();
                    bCancelScan = false;
                    break;
                }
            }

            scanEnded();
        }

        /// <summary>
        /// Refuses anything that is not a detection verdict, so errors never count or move files.
        /// Otherwise it updates the last-threat fields, tags the source as QA, hash rule or engine,
        /// vaults the file, and notifies the event log and the GUI with a 0/1 action flag.
        /// </summary>
        private static void virusFound(string sFileName, string sVirusName)
        {
            if (!EngineVerdictPolicy.IsDetection(sVirusName))
            {
                CSLog.addWarningLog("Refused threat action for incomplete scan: " + sVirusName);
                return;
            }
            lVirusCount++;
            sLastFileNameInfected = sFileName;
            sLastVirusName = sVirusName;
            dLastVirusDate = System.DateTime.Now;

            string detectionSource = "CYLETIX_ENGINE";
            if (string.Equals(sVirusName, QaSyntheticVerdict, StringComparison.Ordinal))
                detectionSource = "QA_SYNTHETIC";
            else if (CyleTixHashRules.IsHashRuleVerdict(sVirusName))
                detectionSource = "CYLETIX_HASH_RULE";
            string logSuffix = detectionSource == "QA_SYNTHETIC"
                ? " TEST_ONLY=1" : "";
            CSLog.addWarningLog("Virus detected: " + sVirusName + " in " + sFileName +
                " DetectionSource=" + detectionSource + logSuffix);

            bool bActionTaken = moveToVault(sFileName, detectionSource);

            writeEventLog("Virus detected: " + sVirusName + " in " + sFileName,
                EventLogEntryType.Warning);

            // Payload "name¤path¤action", where action is 1 only if moveToVault succeeded.
            addAVEvent("evtAVFound", sVirusName + "¤" + sFileName +
                "¤" + Convert.ToInt32(bActionTaken).ToString());

            infoIdleParameters(true);
        }

        private static bool moveToVault(string sFileName)
        {
            return moveToVault(sFileName, "CYLETIX_ENGINE");
        }

        /// <summary>
        /// Protected locations are refused before any attempt. Capture moves the file into the
        /// Quarantine folder under the data folder. Any exception returns false, with a hint
        /// appended when the message mentions virus or unwanted-software wording, as another
        /// scanner's interference would produce.
        /// </summary>
        private static bool moveToVault(string sFileName, string detectionSource)
        {
            if (isProtectedPath(sFileName))
            {
                CSLog.addWarningLog("Quarantine BLOCKED (protected path): " + sFileName);
                return false;
            }

            bool bActionTaken = false;
            try
            {
                string sQuarantineDir = Path.Combine(
                    CSSettings.N360DataFolder, "Quarantine");
                string captured = QuarantineFileBoundary.Capture(
                    sFileName, sQuarantineDir, detectionSource);
                CSLog.addInfoLog("Captured to private quarantine: " + captured +
                    " DetectionSource=" + detectionSource + " Action=VAULT");
                bActionTaken = true;
            }
            catch (Exception exp)
            {
                string interference = "";
                string em = exp.Message ?? "";
                if (em.IndexOf("virus", StringComparison.OrdinalIgnoreCase) >= 0
                    || em.IndexOf("potentially unwanted", StringComparison.OrdinalIgnoreCase) >= 0)
                    interference = " InterferenceHint=MICROSOFT_DEFENDER_OR_OS";
                CSLog.addErrorLog("moveToVault [" + sFileName + "]: " + em +
                    " DetectionSource=" + detectionSource + " Action=VAULT_FAILED" + interference);
            }
            return bActionTaken;
        }

        // Refuse quarantine/restore under the OS, Program Files or our own
        // install folder.
        private static bool isProtectedPath(string sFileName)
        {
            try
            {
                string full = Path.GetFullPath(sFileName).TrimEnd('\\');
                List<string> roots = new List<string>();
                void add(string p)
                {
                    if (string.IsNullOrWhiteSpace(p)) return;
                    try { roots.Add(Path.GetFullPath(p).TrimEnd('\\')); } catch { }
                }
                add(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                add(Environment.GetEnvironmentVariable("ProgramW6432"));
                string asmDir = AppDomain.CurrentDomain.BaseDirectory;
                add(asmDir);
                add(Path.Combine(asmDir, ".."));

                foreach (string r in roots)
                {
                    if (r.Length == 0) continue;
                    if (full.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                        full.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return true; // fail safe: deny on ambiguity
            }
        }

        /// <summary>
        /// Runs the registry scan on a background thread, only while the engine is up.
        /// </summary>
        private static void cmdScanRegistry()
        {
            if (bEngineRunning)
            {
                Thread registryThread = new Thread(registryScanThread);
                registryThread.IsBackground = true;
                registryThread.Start();
            }
        }

        /// <summary>
        /// Walks a fixed list of nine autostart locations and checks for a cancel before each. A
        /// cancel sends the cancelled event, then the end event, and clears the flag.
        /// </summary>
        private static void registryScanThread()
        {
            scanStarted();
            bCancelScan = false;
            CSLog.addInfoLog("Registry scan started.");

            string[][] keys = new string[][]
            {
                new string[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" },
                new string[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" },
                new string[] { "HKLM", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run" },
                new string[] { "HKLM", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce" },
                new string[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" },
                new string[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" },
                new string[] { "HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon" },
                new string[] { "HKLM", @"SYSTEM\CurrentControlSet\Services" },
                new string[] { "HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options" }
            };

            foreach (string[] kv in keys)
            {
                if (bCancelScan)
                {
                    scanCancelled();
                    scanEnded();
                    bCancelScan = false;
                    return;
                }

                // In a service, CurrentUser resolves to the hive of the account the service runs
                // as, not to the interactive user's hive.
                RegistryKey hive = kv[0] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                scanRegistryPath(hive, kv[1]);
            }

            CSLog.addInfoLog("Registry scan complete.");
            scanEnded();
            bCancelScan = false;
        }

        private static void scanRegistryPath(RegistryKey hive, string path)
        {
            try
            {
                using (RegistryKey key = hive.OpenSubKey(path, false))
                {
                    if (key == null) return;
                    scanRegistryKey(key, true);
                }
            }
            catch (Exception ex)
            {
                CSLog.addErrorLog("scanRegistryPath [" + path + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks only string and expandable-string values. Recursion goes exactly one level deep:
        /// for a service key, the values of Services\X are read, but Services\X\Parameters is not.
        /// </summary>
        private static void scanRegistryKey(RegistryKey key, bool recurse)
        {
            if (bCancelScan) return;

            string[] valueNames = key.GetValueNames();
            foreach (string valueName in valueNames)
            {
                if (bCancelScan) return;
                try
                {
                    RegistryValueKind kind = key.GetValueKind(valueName);
                    if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                        continue;

                    // Read unexpanded because extractFilePathFromRegValue does its own expansion
                    // after rewriting \SystemRoot\.
                    string value = key.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                    string filePath = extractFilePathFromRegValue(value);
                    if (filePath == "") continue;

                    addAVEvent("evtAVScanReg", key.Name + " -> " + valueName);

                    string r = scanFile(filePath);
                    if (r.StartsWith("ERROR:"))
                        CSLog.addErrorLog("registryScan [" + filePath + "]: " + r);
                    else if (r != "CLEAN")
                    {
                        CSLog.addWarningLog("Registry scan: " + filePath + " > " + r);
                        virusFound(filePath, r);
                    }
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("scanRegistryKey value [" + key.Name + "\\" + valueName + "]: " + ex.Message);
                }
            }

            if (!recurse) return;

            string[] subKeyNames = key.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                if (bCancelScan) return;
                try
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName, false))
                    {
                        if (subKey != null)
                            scanRegistryKey(subKey, false);
                    }
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("scanRegistryKey subkey [" + subKeyName + "]: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns a command-line style registry value into an existing file path with an executable
        /// or script extension, or returns "". A quoted path is tried first; otherwise tokens are
        /// joined until one forms an existing file, so "C:\Program Files\App\app.exe /min" yields
        /// the .exe. A ".sys" driver path yields "".
        /// </summary>
        private static string extractFilePathFromRegValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            // Kernel-style \SystemRoot\ prefix: rewrite to %SystemRoot% so it expands.
            string candidate = value;
            if (candidate.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                candidate = "%SystemRoot%" + candidate.Substring(@"\SystemRoot".Length);

            // Expand before extension detection — registry paths are commonly %SystemRoot%\...
            string expanded = candidate;
            try { expanded = Environment.ExpandEnvironmentVariables(candidate); } catch { }

            string[] fileExtensions = { ".exe", ".dll", ".scr", ".bat", ".cmd", ".com", ".pif" };

            // Quoted path first — already a complete filename; no need to scan tokens.
            if (expanded.StartsWith("\""))
            {
                int endQuote = expanded.IndexOf('"', 1);
                if (endQuote > 1)
                {
                    // Trailing commas or semicolons inside the quotes are trimmed before the
                    // extension and existence checks.
                    string path = expanded.Substring(1, endQuote - 1).TrimEnd(',', ';');
                    foreach (string ext in fileExtensions)
                    {
                        if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                            return path;
                    }
                }
            }

            // Unquoted: builds up token-by-token until we hit an existing file with
            // a known executable/script extension (typical Run entries are
            // "C:\path\to\exe.exe argument1 argument2").
            string[] tokens = expanded.Split(' ');
            string builder = "";
            foreach (string token in tokens)
            {
                builder = (builder == "") ? token : (builder + " " + token);
                string trimmed = builder.TrimEnd(',', ';');
                foreach (string ext in fileExtensions)
                {
                    if (trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(trimmed))
                    {
                        return trimmed;
                    }
                }
            }

            return "";
        }

        // Definition-update scheduler. The timer requests a single-flight gated update.
        private static void initUpdateScheduler()
        {
            if (tmrUpdate == null)
                tmrUpdate = new System.Timers.Timer();

            double intervalMs = PavUpdateScheduler.NormalizeIntervalMinutes(
                CSSettings.UpdateCheckIntervalMin) * 60.0 * 1000.0;

            // QA-only override: UPDATE_CHECK_INTERVAL_SEC setting or the
            // CYLETIX_QA_UPDATE_INTERVAL_SEC environment variable (30..300 s).
            try
            {
                int qaSec = 0;
                string qa = CSXml.readElementDefault("UPDATE_CHECK_INTERVAL_SEC", "");
                if (string.IsNullOrEmpty(qa))
                    qa = Environment.GetEnvironmentVariable("CYLETIX_QA_UPDATE_INTERVAL_SEC") ?? "";
                if (!string.IsNullOrEmpty(qa) && int.TryParse(qa, out qaSec)
                    && qaSec >= 30 && qaSec <= 300)
                {
                    intervalMs = qaSec * 1000.0;
                    CSLog.addInfoLog("Update scheduler QA override interval=" + qaSec +
                        " sec (production GUI intervals unchanged)");
                }
            }
            catch { }

            tmrUpdate.Interval = intervalMs;
            tmrUpdate.AutoReset = true;
            tmrUpdate.Elapsed += new System.Timers.ElapsedEventHandler(OnElapsedUpdateCheck);
            tmrUpdate.Enabled = true;
            dNextUpdateCheck = System.DateTime.Now.AddMilliseconds(intervalMs);

            CSLog.addInfoLog("Update scheduler started; intervalMs=" + ((long)intervalMs) +
                ", enabled=" + CSSettings.UpdateEnabled);
        }

        /// <summary>
        /// Disables the timer and unhooks the handler; the object is kept, so initUpdateScheduler
        /// can reuse it.
        /// </summary>
        private static void stopUpdateScheduler()
        {
            if (tmrUpdate != null)
            {
                tmrUpdate.Enabled = false;
                tmrUpdate.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedUpdateCheck);
            }
        }

        // Scheduled System/Custom scanner. Timer ticks every 30s; when the schedule
        // policy says run (or catch up) and the gate is free, scheduledScanThread
        // runs on a background thread. Verdict + quarantine paths are unchanged
        // (checkFolderToSkip + singleFileScan + virusFound).
        private static void initScanScheduler()
        {
            if (tmrScanSched == null)
                tmrScanSched = new System.Timers.Timer();
            // Consider one catch-up evaluation shortly after load (before the first
            // wall tick). OnElapsedScanSchedule clears this after its first pass so
            // steady state only reacts to the configured daily clock minute.
            bScanSchedCatchUpPending = true;
            tmrScanSched.Interval = 30.0 * 1000.0;
            tmrScanSched.AutoReset = true;
            tmrScanSched.Elapsed += new System.Timers.ElapsedEventHandler(OnElapsedScanSchedule);
            tmrScanSched.Enabled = true;
            try
            {
                if (!Directory.Exists(ScanScheduleStore.InboxPath))
                    Directory.CreateDirectory(ScanScheduleStore.InboxPath);
            }
            catch { }
            CSLog.addInfoLog("Scan scheduler started; tickSec=" + 30);
        }

        private static void stopScanScheduler()
        {
            if (tmrScanSched != null)
            {
                tmrScanSched.Enabled = false;
                tmrScanSched.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedScanSchedule);
            }
        }

        /// <summary>
        /// Replies with the stored schedule in pipe form followed by the last outcome key.
        /// </summary>
        private static void sendScanSchedule()
        {
            ScanScheduleConfig cfg = ScanScheduleStore.Load();
            string pipe = ScanScheduleStore.FormatPipePayload(cfg);
            addAVEvent("evtScanSchedule", pipe + "|" + sLastScanScheduleKey);
        }

        // SSCH v6 — persist schedule only; does NOT run a scan.
        private static void saveScanSchedule(string sParameters)
        {
            ScanScheduleConfig cfg = ScanScheduleStore.ParsePipePayload(sParameters);
            if (ScanScheduleStore.Save(cfg))
            {
                CSLog.addInfoLog("SSCH saved enabled=" + cfg.Enabled + " type=" + cfg.ScanType +
                    " at=" + cfg.Hour.ToString("00") + ":" + cfg.Minute.ToString("00"));
                addAVEvent("evtMsgRcv", "SSCH:ok");
                sendScanSchedule();
            }
            else
            {
                addAVEvent("evtMsgRcv", "SSCH:fail");
            }
        }

        /// <summary>
        /// The save result is not checked; the reply reports "DSCH:ok" and the disabled key either
        /// way.
        /// </summary>
        private static void disableScanSchedule()
        {
            ScanScheduleConfig cfg = ScanScheduleStore.Load();
            cfg.Enabled = false;
            ScanScheduleStore.Save(cfg);
            sLastScanScheduleKey = "scan.sched.disabled";
            addAVEvent("evtMsgRcv", "DSCH:ok");
            sendScanSchedule();
        }

        /// <summary>
        /// Reloads the schedule on each tick, so saved changes apply without a restart. The policy
        /// sees scan and update state plus the last run; only Run and CatchUpMissed go on to the
        /// gate and start a background scan thread carrying the loaded config.
        /// </summary>
        private static void OnElapsedScanSchedule(object source, ElapsedEventArgs e)
        {
            try
            {
                ScanScheduleConfig cfg = ScanScheduleStore.Load();
                DateTime zone = ScanSchedulePolicy.NowInZone(cfg);
                DateTime lastRun = ScanScheduleStore.GetLastRunLocal();
                bool catchUp = bScanSchedCatchUpPending;
                ScanScheduleDecision decision = ScanSchedulePolicy.Decide(
                    cfg, zone, bScanInProgress, bUpdateInProgress, lastRun, catchUp);
                // The startup catch-up pass is a one-shot; consume it even when the
                // decision is "skip" so we don't re-evaluate catch-up every 30s.
                bScanSchedCatchUpPending = false;

                switch (decision)
                {
                    case ScanScheduleDecision.SkipDisabled:
                        sLastScanScheduleKey = "scan.sched.disabled";
                        return;
                    case ScanScheduleDecision.SkipWrongDay:
                    case ScanScheduleDecision.SkipWrongMinute:
                        sLastScanScheduleKey = "scan.sched.idle";
                        return;
                    case ScanScheduleDecision.SkipInProgress:
                        sLastScanScheduleKey = "scan.sched.deferred";
                        CSLog.addLog("Scheduled scan deferred: scan already in progress");
                        return;
                    case ScanScheduleDecision.SkipUpdateInProgress:
                        sLastScanScheduleKey = "scan.sched.deferred";
                        CSLog.addLog("Scheduled scan deferred: definition update in progress");
                        return;
                    case ScanScheduleDecision.CatchUpMissed:
                        sLastScanScheduleKey = "scan.sched.catchup";
                        CSLog.addInfoLog("Scheduled scan catch-up after missed window");
                        break;
                    case ScanScheduleDecision.Run:
                        sLastScanScheduleKey = "scan.sched.run";
                        break;
                    default:
                        return;
                }

                // A scan still running from an earlier run keeps the gate at 1, so an overlapping
                // due tick is recorded as skipped, not queued.
                if (Interlocked.CompareExchange(ref iScanSchedGate, 1, 0) != 0)
                {
                    sLastScanScheduleKey = "scan.sched.skipped";
                    CSLog.addLog("Scheduled scan skipped: gate busy");
                    return;
                }

                Thread t = new Thread(scheduledScanThread) { IsBackground = true, Name = "CyleTix-Scheduled-Scan" };
                t.Start(cfg);
            }
            catch (Exception exp)
            {
                CSLog.addWarningLog("OnElapsedScanSchedule: " + exp.Message);
            }
        }

        /// <summary>
        /// Records "starting" before any work, starts the engine if needed, resolves roots and
        /// walks them with one shared file and threat count. Every exit, including early failures,
        /// writes the final result in finally and releases the gate.
        /// </summary>
        private static void scheduledScanThread(object state)
        {
            ScanScheduleConfig cfg = state as ScanScheduleConfig;
            int filesScanned = 0;
            int threats = 0;
            string result = "error";
            try
            {
                if (cfg == null) cfg = ScanScheduleStore.Load();
                ScanScheduleStore.SetLastRunLocal(ScanSchedulePolicy.NowInZone(cfg),
                    "starting", 0, 0);

                // One start attempt; a failure aborts the run with "engine_not_ready" rather than
                // scanning with a down engine.
                if (!bEngineRunning) startProtectionEngine();
                if (!bEngineRunning)
                {
                    result = "engine_not_ready";
                    CSLog.addWarningLog("Scheduled scan aborted: engine not ready");
                    addAVEvent("evtScheduledScan", "fail|engine_not_ready");
                    return;
                }

                List<string> roots = ResolveScheduledRoots(cfg);
                if (roots.Count == 0)
                {
                    result = "no_roots";
                    CSLog.addWarningLog("Scheduled scan: no roots resolved for type=" + cfg.ScanType);
                    addAVEvent("evtScheduledScan", "fail|no_roots");
                    return;
                }

                scanStarted();
                int maxFiles = StringComparer.OrdinalIgnoreCase.Equals(cfg.ScanType, "Quick") ? int.MaxValue : int.MaxValue;
                try
                {
                    for (int ri = 0; ri < roots.Count && !bCancelScan; ri++)
                    {
                        scheduledRecursiveScan(roots[ri], ref filesScanned, ref threats, maxFiles);
                        if (filesScanned >= maxFiles) break;
                    }
                    result = bCancelScan ? "cancelled" : "ok";
                }
                finally
                {
                    // Exactly one of the cancelled or ended events is sent, and the cancel flag is
                    // cleared for the next scan.
                    if (bCancelScan) scanCancelled();
                    else scanEnded();
                    bCancelScan = false;
                }

                CSLog.addInfoLog("Scheduled scan done result=" + result + " files=" + filesScanned +
                    " threats=" + threats);
                addAVEvent("evtScheduledScan", result + "|" + filesScanned + "|" + threats + "|" + cfg.ScanType);
            }
            catch (Exception exp)
            {
                result = "exception";
                CSLog.addErrorLog("scheduledScanThread: " + exp.Message);
                try { bScanInProgress = false; } catch { }
            }
            finally
            {
                try
                {
                    ScanScheduleStore.SetLastRunLocal(ScanSchedulePolicy.NowInZone(cfg ?? ScanScheduleStore.Load()),
                        result, filesScanned, threats);
                }
                catch { }
                Interlocked.Exchange(ref iScanSchedGate, 0);
            }
        }

        // Full root set for scheduled scans; Scan Inbox is always included for
        // any non-Custom type. Quick and System also walk user download/desktop dirs.
        private static List<string> ResolveScheduledRoots(ScanScheduleConfig cfg)
        {
            List<string> roots = new List<string>();
            string qaOverride = Environment.GetEnvironmentVariable("CYLETIX_SCHEDULED_SCAN_ROOT");
            if (!string.IsNullOrEmpty(qaOverride) && Directory.Exists(qaOverride))
            {
                roots.Add(qaOverride);
            }
            string t = cfg != null && cfg.ScanType != null ? cfg.ScanType : "Quick";
            if (string.Equals(t, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                if (cfg != null && !string.IsNullOrEmpty(cfg.CustomPath) && Directory.Exists(cfg.CustomPath))
                    roots.Add(cfg.CustomPath);
                return roots;
            }

            // Any non-Custom scheduled scan picks up manual-scan drops.
            try
            {
                if (!Directory.Exists(ScanScheduleStore.InboxPath))
                    Directory.CreateDirectory(ScanScheduleStore.InboxPath);
                roots.Add(ScanScheduleStore.InboxPath);
            }
            catch { }

            if (StringComparer.OrdinalIgnoreCase.Equals(t, "Quick") ||
                StringComparer.OrdinalIgnoreCase.Equals(t, "System"))
            {
                try
                {
                    string users = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "Users");
                    if (Directory.Exists(users))
                    {
                        foreach (string ud in Directory.GetDirectories(users))
                        {
                            string name = Path.GetFileName(ud);
                            // Shared and template profiles are skipped, so only real user profiles
                            // add Downloads and Desktop.
                            if (StringComparer.OrdinalIgnoreCase.Equals(name, "Public") ||
                                StringComparer.OrdinalIgnoreCase.Equals(name, "Default") ||
                                StringComparer.OrdinalIgnoreCase.Equals(name, "Default User") ||
                                StringComparer.OrdinalIgnoreCase.Equals(name, "All Users"))
                                continue;
                            string dl = Path.Combine(ud, "Downloads");
                            string dt = Path.Combine(ud, "Desktop");
                            if (Directory.Exists(dl)) roots.Add(dl);
                            if (Directory.Exists(dt)) roots.Add(dt);
                        }
                    }
                }
                catch { }
            }

            if (StringComparer.OrdinalIgnoreCase.Equals(t, "Full"))
            {
                try
                {
                    foreach (DriveInfo di in DriveInfo.GetDrives())
                    {
                        if (di.IsReady && di.DriveType == DriveType.Fixed)
                            roots.Add(di.RootDirectory.FullName);
                    }
                }
                catch { }
            }

            return roots;
        }

        // recursiveScanPath clone with the scheduled exclusion list.
        private static void scheduledRecursiveScan(string sPath, ref int files, ref int threats, int maxFiles)
        {
            try
            {
                if (string.IsNullOrEmpty(sPath) || !Directory.Exists(sPath)) return;
                if (checkFolderToSkip(sPath)) return;

                foreach (string file in Directory.GetFiles(sPath))
                {
                    if (bCancelScan || files >= maxFiles) return;
                    if (IsScheduledExcluded(file)) continue;
                    files++;
                    int pv = lVirusCount;
                    singleFileScan(file);
                    if (lVirusCount > pv) threats++;
                }

                foreach (string sdir in Directory.GetDirectories(sPath))
                {
                    if (bCancelScan || files >= maxFiles) return;
                    if (checkFolderToSkip(sdir)) continue;
                    if (IsScheduledExcluded(sdir)) continue;
                    scheduledRecursiveScan(sdir, ref files, ref threats, maxFiles);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (Exception exp)
            {
                CSLog.addWarningLog("scheduledRecursiveScan " + sPath + ": " + exp.Message);
            }
        }

        /// <summary>
        /// Reads the exclusions file on every call and pulls each "Path" string out of the
        /// JSON-like text. A "Kind" within about 120 characters after it selects Folder, Extension
        /// or file matching. Missing file, empty text or any exception means not excluded.
        /// </summary>
        private static bool IsScheduledExcluded(string path)
        {
            try
            {
                if (!File.Exists(ScanScheduleStore.ExclusionsPath)) return false;
                string raw = File.ReadAllText(ScanScheduleStore.ExclusionsPath);
                if (string.IsNullOrEmpty(raw)) return false;
                string full = path;
                try { full = Path.GetFullPath(path); } catch { }
                string ext = Path.GetExtension(full) ?? "";
                int idx = 0;
                while (idx < raw.Length)
                {
                    int p = raw.IndexOf("\"Path\"", idx, StringComparison.OrdinalIgnoreCase);
                    if (p < 0) p = raw.IndexOf("\"path\"", idx, StringComparison.OrdinalIgnoreCase);
                    if (p < 0) break;
                    // Stops parsing when the key has no value pair after it, so a truncated file
                    // ends the scan of entries instead of looping.
                    int nextQuote = raw.IndexOf('"', p + 6);
                    if (nextQuote < 0 || raw.IndexOf('"', nextQuote + 1) < 0) break;
                    int colon = raw.IndexOf(':', p);
                    int q1 = raw.IndexOf('"', colon + 1);
                    int q2 = raw.IndexOf('"', q1 + 1);
                    // A key without a quoted value is skipped by moving past the key, so the loop
                    // still advances.
                    if (q1 < 0 || q2 < 0) { idx = p + 6; continue; }
                    string value = raw.Substring(q1 + 1, q2 - q1 - 1);
                    idx = q2 + 1;
                    if (string.IsNullOrEmpty(value)) continue;
                    // optional Kind near the Path entry
                    string kind = "File";
                    int pk = raw.IndexOf("\"Kind\"", q2, StringComparison.OrdinalIgnoreCase);
                    if (pk < 0 || pk > q2 + 80) pk = raw.IndexOf("\"kind\"", q2, StringComparison.OrdinalIgnoreCase);
                    if (pk >= 0 && pk < q2 + 120)
                    {
                        int kc = raw.IndexOf(':', pk);
                        int kq1 = raw.IndexOf('"', kc + 1);
                        int kq2 = raw.IndexOf('"', kq1 + 1);
                        if (kq1 >= 0 && kq2 > kq1) kind = raw.Substring(kq1 + 1, kq2 - kq1 - 1);
                    }
                    if (StringComparer.OrdinalIgnoreCase.Equals(kind, "Folder"))
                    {
                        string prefix = value.TrimEnd('\\', '/') + "\\";
                        // Folder match: "D:\Media\" becomes the prefix "D:\Media\", so it matches
                        // "D:\Media\a.mp4" and, through the second test, "D:\Media" itself.
                        if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || // also matches the folder path itself
                            StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(value), full))
                            return true;
                    }
                    else if (StringComparer.OrdinalIgnoreCase.Equals(kind, "Extension"))
                    {
                        // Normalises to a leading dot: "*.iso", "iso" and ".iso" all become
                        // ".iso"; the comparison ignores case.
                        string want = value.StartsWith(".") ? value : "." + value.TrimStart('*', '.');
                        if (StringComparer.OrdinalIgnoreCase.Equals(ext, want))
                            return true;
                    }
                    else
                    {
                        // File kind compares full paths. If the value cannot be made absolute, it
                        // is compared as written.
                        try
                        {
                            if (StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(value), full))
                                return true;
                        }
                        catch
                        {
                            if (StringComparer.OrdinalIgnoreCase.Equals(value, full)) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps each policy decision to a schedule key; only the default branch starts an update,
        /// tagged "timer".
        /// </summary>
        private static void OnElapsedUpdateCheck(object source, ElapsedEventArgs e)
        {
            switch (PavUpdateScheduler.Decide(CSSettings.UpdateEnabled, bUpdateInProgress, bScanInProgress))
            {
                case PavScheduleDecision.SkipDisabled:
                    sLastScheduleKey = "update.sched.disabled";
                    return;
                case PavScheduleDecision.SkipInProgress:
                    sLastScheduleKey = "update.sched.skipped";
                    CSLog.addLog("Scheduled update skipped: update already running");
                    return;
                case PavScheduleDecision.DeferScanActive:
                    sLastScheduleKey = "update.sched.deferred";
                    CSLog.addLog("Scheduled update deferred: scan in progress");
                    return;
                default:
                    sLastScheduleKey = "update.sched.idle";
                    CSLog.addInfoLog("Scheduled definition-update check triggered");
                    cmdUpdate("timer");
                    return;
            }
        }

        /// <summary>
        /// Single-flight entry for every update trigger: pipe, timer, stale and recovery. A busy
        /// gate sends busy events; otherwise it marks the update in progress, acknowledges, and
        /// runs updateThread on a background thread.
        /// </summary>
        private static void cmdUpdate(string trigger)
        {
            string t = string.IsNullOrEmpty(trigger) ? "unknown" : trigger;
            if (Interlocked.CompareExchange(ref iUpdateGate, 1, 0) != 0)
            {
                CSLog.addWarningLog("UPDT accepted=busy trigger=" + t + " (update already in progress)");
                sLastScheduleKey = "update.sched.skipped";
                addAVEvent("evtMsgRcv", "UPDT:busy:" + t);
                addAVEvent("evtUpdateStatus", "update.sched.skipped");
                return;
            }

            bUpdateInProgress = true;
            CSLog.addInfoLog("UPDT accepted trigger=" + t);
            addAVEvent("evtMsgRcv", "UPDT:accepted:" + t);
            Thread worker = new Thread(updateThread) { IsBackground = true, Name = "CyleTix-Pav-Update" };
            worker.Start();
        }

        /// <summary>
        /// Reports each status key to the GUI. Success clears the hash-rule cache and stores the
        /// new version and time; UpToDate only stores the time; anything else writes a warning and
        /// a health report. The finally releases the gate and sets the next check at least 5
        /// minutes out, so an interval of 1 shows 5.
        /// </summary>
        private static void updateThread()
        {
            try
            {
                addAVEvent("evtUpdateStart", "");
                sLastUpdateStatusKey = PavUpdater.KeyFor(PavUpdateState.Checking);
                addAVEvent("evtUpdateStatus", sLastUpdateStatusKey);
                CSLog.addInfoLog("Starting Pav definition update...");

                PavUpdateResult result = PavUpdater.RunNative();
                addAVEvent("evtUpdateStatus", result.StatusKey);
                sLastUpdateStatusKey = result.StatusKey;
                iLastUpdateSucceeded = (result.State == PavUpdateState.Success ||
                    result.State == PavUpdateState.UpToDate) ? 1 : 0;

                CSLog.addInfoLog("Pav update result: " + result.State + " key=" +
                    result.StatusKey + " " + result.Detail);

                if (result.State == PavUpdateState.Success)
                {
                    CyleTixHashRules.Invalidate();
                    if (!string.IsNullOrEmpty(result.NewVersion))
                        CSSettings.PavBaseVersion = result.NewVersion;
                    CSSettings.UpdateLast = System.DateTime.Now.ToString();
                    writeEventLog("Pav definition update completed successfully.",
                        EventLogEntryType.Information);
                    addAVEvent("evtUpdateComplete", "1");
                }
                else if (result.State == PavUpdateState.UpToDate)
                {
                    CSSettings.UpdateLast = System.DateTime.Now.ToString();
                    addAVEvent("evtUpdateComplete", "1");
                }
                else
                {
                    writeEventLog("Pav definition update did not apply: " + result.State +
                        " - " + result.Detail, EventLogEntryType.Warning);
                    // Observe-only health signal; carries an HTTP status when one is found.
                    var m = System.Text.RegularExpressions.Regex.Match(
                        result.Detail ?? "", @"\b[345]\d\d\b");
                    SentryHealth.Report(
                        "update_failed",
                        result.State.ToString(),
                        null,
                        m.Success ? new Dictionary<string, string> { { "http_status", m.Value } } : null);
                    addAVEvent("evtUpdateComplete", "0");
                }

                infoIdleParameters(true);
            }
            finally
            {
                bUpdateInProgress = false;
                Interlocked.Exchange(ref iUpdateGate, 0);
                int mins = CSSettings.UpdateCheckIntervalMin;
                if (mins < 5) mins = 5;
                dNextUpdateCheck = System.DateTime.Now.AddMinutes(mins);
            }
        }

        /// <summary>
        /// The separator is '|' if present, else '¤'. The verb keeps only ASCII letters,
        /// upper-cased and cut to three, so "lst" with a trailing replacement character becomes
        /// "LST". Fewer than three letters keep the raw text, which falls to the unknown branch.
        /// </summary>
        private static void cmdQuarantine(string sParameters)
        {
            if (string.IsNullOrEmpty(sParameters)) return;
            char sep = sParameters.IndexOf('|') >= 0 ? '|' : '¤';
            string[] f = sParameters.Split(sep);
            for (int i = 0; i < f.Length; i++)
                f[i] = (f[i] ?? string.Empty).Trim();
            string cmd = f.Length > 0 ? f[0] : string.Empty;
            // Tolerate GUI encoding drift (trailing U+FFFD etc.); verbs are A–Z.
            if (!string.IsNullOrEmpty(cmd))
            {
                var clean = new System.Text.StringBuilder(3);
                foreach (char ch in cmd)
                {
                    if (ch >= 'A' && ch <= 'Z') clean.Append(ch);
                    else if (ch >= 'a' && ch <= 'z') clean.Append(char.ToUpperInvariant(ch));
                }
                if (clean.Length >= 3) cmd = clean.ToString(0, 3);
            }
            CSLog.addInfoLog("QRTC cmd=" + cmd + " args=" + (f.Length - 1));

            switch (cmd)
            {
                case "LST":
                    sendQuarantineList();
                    break;
                case "DEL":
                    if (f.Length >= 2) deleteFromQuarantine(f[1]);
                    break;
                case "RST":
                    if (f.Length >= 2) restoreFromQuarantine(f[1]);
                    break;
                default:
                    CSLog.addWarningLog("QRTC unknown subcommand: " + f[0]);
                    break;
            }
        }

        /// <summary>
        /// Sends the full paths of the *.quar files joined by "¤"; a missing folder sends an empty
        /// list.
        /// </summary>
        private static void sendQuarantineList()
        {
            try
            {
                string sQuarantineDir = Path.Combine(
                    CSSettings.N360DataFolder, "Quarantine");
                string sList = "";
                if (Directory.Exists(sQuarantineDir))
                {
                    string[] files = Directory.GetFiles(sQuarantineDir, "*.quar");
                    sList = string.Join("¤", files);
                }
                addAVEvent("evtQuarantineList", sList);
            }
            catch (Exception exp)
            {
                CSLog.addErrorLog("sendQuarantineList: " + exp.Message);
            }
        }

        /// <summary>
        /// GetFileName strips any directories, so "..\..\x" becomes "x"; the prefix check then
        /// confirms the result is directly in the quarantine folder. The sidecar .meta.json is
        /// removed too, and a missing file is ignored without a reply.
        /// </summary>
        private static void deleteFromQuarantine(string sFileName)
        {
            try
            {
                string sQuarantineDir = Path.GetFullPath(Path.Combine(
                    CSSettings.N360DataFolder, "Quarantine"));
                string safeName = Path.GetFileName(sFileName);
                string sFullPath = Path.GetFullPath(Path.Combine(sQuarantineDir, safeName));

                if (!sFullPath.StartsWith(sQuarantineDir + Path.DirectorySeparatorChar))
                {
                    CSLog.addErrorLog("deleteFromQuarantine: path traversal blocked: " + sFileName);
                    return;
                }

                if (File.Exists(sFullPath))
                {
                    File.Delete(sFullPath);
                    string meta = sFullPath + ".meta.json";
                    if (File.Exists(meta)) File.Delete(meta);
                    CSLog.addInfoLog("Deleted from quarantine: " + Path.GetFileName(sFullPath));
                    addAVEvent("evtQuarantineDeleted", Path.GetFileName(sFullPath));
                }
            }
            catch (Exception exp)
            {
                CSLog.addErrorLog("deleteFromQuarantine [" + sFileName + "]: " + exp.Message);
            }
        }

        /// <summary>
        /// Path resolution and the destination check are left to QuarantineFileBoundary, which
        /// receives isProtectedPath to refuse system and install folders. Errors are logged without
        /// a GUI reply.
        /// </summary>
        private static void restoreFromQuarantine(string sFileName)
        {
            try
            {
                string quarantineDir = Path.GetFullPath(Path.Combine(
                    CSSettings.N360DataFolder, "Quarantine"));
                string restored = QuarantineFileBoundary.Restore(
                    quarantineDir, sFileName, isProtectedPath);

                CSLog.addInfoLog("Restored from quarantine: " + Path.GetFileName(sFileName) + " -> " + restored);
                addAVEvent("evtQuarantineRestored",
                    Path.GetFileName(sFileName) + "¤" + restored);
            }
            catch (Exception exp)
            {
                CSLog.addErrorLog("restoreFromQuarantine [" + sFileName + "]: " + exp.Message);
            }
        }

        /// <summary>
        /// Creates the event source on first use. Creating it needs administrative rights, so any
        /// failure is swallowed and only this log line is lost.
        /// </summary>
        private static void writeEventLog(string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists("CyleTix"))
                    EventLog.CreateEventSource("CyleTix", "Application");
                EventLog.WriteEntry("CyleTix", message, entryType);
            }
            catch { }
        }

        /// <summary>
        /// Disposes and nulls the start-up, idle and queue timers, so a later startService in the
        /// same process builds fresh ones through the null checks.
        /// </summary>
        private static void disposeAllObject()
        {
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedTime);
                timer.Dispose();
                timer = null;
            }
            if (tmrIdle != null)
            {
                tmrIdle.Enabled = false;
                tmrIdle.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedIdleTime);
                tmrIdle.Dispose();
                tmrIdle = null;
            }
            if (tmrQueue != null)
            {
                tmrQueue.Enabled = false;
                tmrQueue.Elapsed -= new System.Timers.ElapsedEventHandler(OnElapsedQueueTime);
                tmrQueue.Dispose();
                tmrQueue = null;
            }
        }

        /// <summary>
        /// Standard designer dispose; the static timers and threads are released by stopService,
        /// not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
