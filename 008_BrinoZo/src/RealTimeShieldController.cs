/*
 * Watches a directory tree through CSDirWatcher and passes each new-file notification, one at a
 * time, to an injected scan callback on one background thread. The watcher handler only builds an
 * event and puts it in a bounded queue. The queue is guarded by _gate, and _signal wakes the
 * worker. The worker takes events off the queue and calls ProcessEvent, which applies the policy
 * filter, times the scan, and updates the counters and the last log entry. Start must run before
 * ProcessEvent, because ProcessEvent reads the _policy that Start sets. The controller itself only
 * records and logs verdicts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BrinoZo
{
    /// <summary>
    /// Thin observe-only file-watch runtime. Reuses CSDirWatcher for event
    /// discovery and hands each new file to an injected synchronous scan
    /// callback, gated by RealTimeShieldPolicy. Nothing is ever blocked.
    /// </summary>
    public sealed class RealTimeShieldController : IRealTimeShield, IDisposable
    {
        /// <summary>
        /// Called on the worker thread for every event the policy allows, with the file path as its
        /// only input.
        /// </summary>
        private readonly Func<string, RealTimeShieldVerdict> _scan;
        private readonly Action<string> _log;
        /// <summary>
        /// Upper bound on pending events: once 4096 are waiting, Enqueue discards the oldest before
        /// adding, so the queue never grows past this.
        /// </summary>
        private const int MaxQueue = 4096;

        private CSDirWatcher _watcher;
        private RealTimeShieldPolicy _policy;
        private Thread _worker;
        /// <summary>
        /// Volatile so the worker sees Stop's write without taking a lock; Start also reads it to
        /// refuse a second start.
        /// </summary>
        private volatile bool _running;
        private RealTimeShieldState _state = RealTimeShieldState.Off;
        /// <summary>
        /// Incremented for every processed event, including Skipped ones, so it counts events
        /// handled rather than files actually scanned.
        /// </summary>
        private long _eventsScanned;
        private int _detections;
        private RealTimeShieldLogEntry _last;
        /// <summary>
        /// One lock guards both _queue and _last.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Queue<RealTimeShieldEvent> _queue = new Queue<RealTimeShieldEvent>();
        /// <summary>
        /// Set by Enqueue and Stop to wake the worker early; the worker resets it after each wait.
        /// </summary>
        private System.Threading.ManualResetEvent _signal = new System.Threading.ManualResetEvent(false);

        public RealTimeShieldController(Func<string, RealTimeShieldVerdict> scanCallback, Action<string> logCallback)
        {
            // Callers may pass null for either. A null scan yields the Error verdict;
            // a null log gets a no-op.
            _scan = scanCallback;
            _log = logCallback ?? (_ => { });
        }

        public RealTimeShieldState State { get { return _state; } }
        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read even in a 32-bit process.
        /// </summary>
        public long EventsScanned { get { return Interlocked.Read(ref _eventsScanned); } }
        public int DetectionCount { get { return _detections; } }
        public RealTimeShieldLogEntry LastEvent { get { lock (_gate) { return _last; } } }

        public void Start(RealTimeShieldPolicy policy, string root)
        {
            // A Start while already running is ignored, so the first policy and root stay in
            // force.
            if (_running) return;
            if (policy == null) throw new ArgumentNullException("policy");
            if (!RealTimeShieldPolicy.IsValidRoot(root))
                throw new ArgumentException("Real-time shield root invalid or whole-drive; refusing to start: '" + root + "'", "root");

            _policy = policy;
            _running = true;
            // The worker is started before the watcher is created and subscribed, so it is already
            // polling when the first event arrives.
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "rtshield-worker";
            _worker.Start();

            _watcher = new CSDirWatcher(root);
            // Only overrides the watcher's filter when the policy names one; otherwise
            // CSDirWatcher keeps its own default.
            if (!string.IsNullOrEmpty(policy.ExtensionInclude))
                _watcher.fileFilterType = policy.ExtensionInclude;
            _watcher.FileAddedEvent += Watcher_FileAdded;
            _state = policy.ObserveOnly ? RealTimeShieldState.Observing : RealTimeShieldState.Observing; // observe-only MVP
            _log("RealTimeShield: observing '" + root + "' (observe-only, no blocking).");
        }

        public void Stop()
        {
            // Clearing _running and then setting the signal lets the waiting worker wake and leave
            // its loop; Stop does not wait for it, so an event already in ProcessEvent finishes
            // afterwards and events still queued are never processed.
            _running = false;
            _state = RealTimeShieldState.Off;
            try { _signal.Set(); } catch { /* signal may already be gone */ }
            if (_watcher != null)
            {
                try { _watcher.FileAddedEvent -= Watcher_FileAdded; } catch { }
                try { _watcher.Dispose(); } catch { }
                _watcher = null;
            }
            _log("RealTimeShield: stopped.");
        }

        private void Watcher_FileAdded(object sender, CSDirWatcherEventArgs e)
        {
            // Size is read when the notification arrives; SafeLen gives 0 if the file is already
            // gone or unreadable.
            var ev = new RealTimeShieldEvent
            {
                Path = e.FilePath,
                Kind = "writeclose",
                Bytes = SafeLen(e.FilePath),
                WhenUtc = DateTime.UtcNow
            };
            Enqueue(ev);
        }

        /// <summary>Bounded, drop-oldest-visibly (a dropped event is logged so it
        /// is observable, never silently lost).</summary>
        public void Enqueue(RealTimeShieldEvent ev)
        {
            if (ev == null) return;
            lock (_gate)
            {
                // Example: with 4096 events queued, a new one removes the oldest and logs it, and
                // the count stays at 4096.
                if (_queue.Count >= MaxQueue)
                {
                    _queue.Dequeue(); // drop oldest to keep newest visible
                    _log("RealTimeShield: queue full, dropped oldest event.");
                }
                _queue.Enqueue(ev);
            }
            try { _signal.Set(); } catch { /* ignore */ }
        }

        private void WorkerLoop()
        {
            // One event is taken under the lock and processed outside it, so a slow scan never
            // holds up Enqueue on the watcher's thread.
            while (_running)
            {
                RealTimeShieldEvent ev = null;
                lock (_gate)
                {
                    if (_queue.Count > 0) ev = _queue.Dequeue();
                }
                if (ev == null)
                {
                    // The 250 ms cap means _running is checked again at least four times a second
                    // even if no signal comes.
                    _signal.WaitOne(250);
                    _signal.Reset();
                    continue;
                }
                ProcessEvent(ev);
            }
        }

        /// <summary>Apply the policy gate, invoke the injected scan callback
        /// synchronously, then record and log the verdict.</summary>
        public RealTimeShieldVerdict ProcessEvent(RealTimeShieldEvent ev)
        {
            RealTimeShieldVerdict verdict;
            long ms = 0;
            // A rejected event is still counted and logged, with verdict Skipped and 0 ms.
            if (!_policy.IsAllowed(ev.Path, ev.Bytes))
            {
                verdict = RealTimeShieldVerdict.Skipped;
            }
            else
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // Exceptions from the callback become Error, so one failing scan cannot end
                    // the worker thread.
                    verdict = _scan != null ? _scan(ev.Path) : RealTimeShieldVerdict.Error;
                }
                catch
                {
                    verdict = RealTimeShieldVerdict.Error;
                }
                sw.Stop();
                ms = sw.ElapsedMilliseconds;
                // Timeout is judged only after the call returns, so the scan is not interrupted,
                // and it replaces any verdict, Detected included; example: TimeoutSec 5 and a 5001
                // ms scan give Timeout, while TimeoutSec 0 turns the check off; the long cast
                // keeps the multiplication from overflowing int.
                if (_policy.TimeoutSec > 0 && ms > (long)_policy.TimeoutSec * 1000L)
                {
                    verdict = RealTimeShieldVerdict.Timeout;
                }
            }

            Interlocked.Increment(ref _eventsScanned);
            // A Detected verdict replaced by Timeout is not counted here.
            if (verdict == RealTimeShieldVerdict.Detected) Interlocked.Increment(ref _detections);
            var entry = new RealTimeShieldLogEntry { Path = ev.Path, Verdict = verdict, Ms = ms, WhenUtc = DateTime.UtcNow };
            // Swapped under _gate so LastEvent always returns a complete entry.
            lock (_gate) { _last = entry; }
            _log("RealTimeShield OBSERVE verdict=" + verdict + " DetectionSource=CYLETIX_SCAN_PIPELINE ms=" + ms + " path=" + ev.Path);
            return verdict;
        }

        private static long SafeLen(string path)
        {
            // Any failure, such as a missing file, denied access or a malformed path, yields 0.
            try { return new FileInfo(path).Length; } catch { return 0; }
        }

        public void Dispose() { Stop(); }
    }
}
