using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace CyleTixEngineHost;

// The single engine thread: whichever thread calls RunConsumerLoop runs every
// queued item, one at a time, in arrival order. Run blocks its caller until
// the item has run on that thread and rethrows what it threw.
internal sealed class EngineWorker : IDisposable
{
    private readonly BlockingCollection<WorkItem> _queue = new();
    private int _inFlight;
    private int _maxObserved;
    private long _processed;
    private int _consumerThreadId;

    public int MaxObservedConcurrency => Volatile.Read(ref _maxObserved);
    public long Processed => Interlocked.Read(ref _processed);

    public void Run(Action action) => Run<object?>(() => { action(); return null; });

    public T Run<T>(Func<T> work)
    {
        // Work submitted from the engine thread itself runs inline; queuing it would wait on itself.
        if (Environment.CurrentManagedThreadId == Volatile.Read(ref _consumerThreadId)) return work();
        var item = new WorkItem(() => work());
        _queue.Add(item);
        item.Done.Wait();
        item.Done.Dispose();
        if (item.Error is not null) ExceptionDispatchInfo.Capture(item.Error).Throw();
        return (T)item.Result!;
    }

    public void RunConsumerLoop()
    {
        Volatile.Write(ref _consumerThreadId, Environment.CurrentManagedThreadId);
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            int now = Interlocked.Increment(ref _inFlight);
            int seen;
            while (now > (seen = Volatile.Read(ref _maxObserved)) && Interlocked.CompareExchange(ref _maxObserved, now, seen) != seen) { }
            try { item.Result = item.Work(); }
            catch (Exception e) { item.Error = e; }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
                Interlocked.Increment(ref _processed);
                item.Done.Set();
            }
        }
        Volatile.Write(ref _consumerThreadId, 0);
    }

    // No more work is taken; the consumer loop ends once the queue is drained.
    public void Complete()
    {
        try { _queue.CompleteAdding(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => _queue.Dispose();

    private sealed class WorkItem
    {
        public WorkItem(Func<object?> work) => Work = work;
        public Func<object?> Work { get; }
        public ManualResetEventSlim Done { get; } = new();
        public object? Result { get; set; }
        public Exception? Error { get; set; }
    }
}
