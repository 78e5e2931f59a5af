namespace CyleTix.ModernUI.Engine;

/// <summary>
/// One-instance guarantee: a named mutex makes the shell singular; a second launch signals
/// the running instance to surface its window and exits instead.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex and event to the current session, so each signed-in user
    /// can run their own instance.
    /// </summary>
    const string MutexName = "Local\\CyleTix.TotalSecurity.SingleInstance";
    const string EventName = "Local\\CyleTix.TotalSecurity.ShowExisting";

    readonly System.Threading.Mutex _mutex;
    System.Threading.EventWaitHandle? _showEvent;
    System.Threading.Thread? _listener;
    volatile bool _running;

    /// <summary>True when this process owns the mutex (it is the running instance).</summary>
    public bool IsPrimary { get; }

    public SingleInstance()
    {
        // If initiallyOwned is true but the mutex already exists, this process does not own it;
        // IsPrimary records that, and ReleaseMutex is only called when it is set.
        _mutex = new System.Threading.Mutex(initiallyOwned: true, MutexName, out var createdNew);
        IsPrimary = createdNew;
    }

    /// <summary>Primary only: start the background thread that raises the show-window signal.</summary>
    public void StartListener(Action onShow)
    {
        if (!IsPrimary) return;
        // An auto-reset event releases one waiter per Set, so each second launch triggers onShow
        // exactly once.
        _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, EventName);
        _running = true;
        _listener = new System.Threading.Thread(() =>
        {
            while (_running)
            {
                try
                {
                    if (_showEvent.WaitOne(500))      // 500 ms poll so Dispose never blocks
                    {
                        // Rechecked after waking so that a signal arriving during Dispose does not
                        // run the callback.
                        if (!_running) break;
                        try { onShow(); } catch { /* never let the UI raise kill the listener */ }
                    }
                }
                catch { System.Threading.Thread.Sleep(200); }
            }
        })
        { IsBackground = true, Name = "CyleTix-SingleInstance-Listener" };
        _listener.Start();
    }

    /// <summary>Secondary only: open the existing instance's signal and set it. Returns false if
    /// no running instance could be signalled (e.g. exited between launches).</summary>
    public static bool SignalExisting()
    {
        try
        {
            // TryOpenExisting returns false when no primary has started its listener yet, so a
            // very early second launch reports false.
            if (System.Threading.EventWaitHandle.TryOpenExisting(EventName, out var h))
            {
                using (h) { h.Set(); }
                return true;
            }
        }
        catch { }
        return false;
    }

    public void Dispose()
    {
        _running = false;
        // The wait is bounded at 800 ms, longer than one 500 ms poll, so the loop normally sees
        // _running false and exits before the handle is disposed.
        try { _listener?.Join(800); } catch { }
        try { _showEvent?.Dispose(); } catch { }
        // ReleaseMutex must run on the thread that created the instance, since that thread
        // acquired the mutex; from any other thread it throws, and the catch swallows it.
        try { if (IsPrimary) _mutex.ReleaseMutex(); } catch { }
        try { _mutex.Dispose(); } catch { }
    }
}
