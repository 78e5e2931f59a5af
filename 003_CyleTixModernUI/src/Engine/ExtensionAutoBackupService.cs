using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Watches fixed drives and snapshots files with a protected extension into the
/// no-overwrite vault shortly after they are created, changed or renamed.
/// </summary>
internal sealed class ExtensionAutoBackupService : IDisposable
{
    /// <summary>
    /// Set by the most recently constructed instance and cleared on dispose only if it still points
    /// at that instance.
    /// </summary>
    public static ExtensionAutoBackupService? Current { get; private set; }
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly RansomwareRollbackManager _vault = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// At most 512 pending paths; when full, new events are dropped rather than blocking the
    /// watcher callback thread.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
    /// <summary>
    /// Paths currently waiting in the queue, with the time of their first event.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);

    public ExtensionAutoBackupService()
    {
        Current = this;
        var saved = GuiLocalSettings.GetList("recovery.extensions");
        // The saved list replaces the defaults only once the user has configured extensions, so an
        // empty saved list still means "use defaults" until then.
        if (GuiLocalSettings.GetBool("recovery.extensionsConfigured", false))
            RansomwareRollbackManager.SetProtectedExtensions(saved);
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            try
            {
                // A 32 KiB buffer reduces overflow on busy drives; an overflow raises Error
                // instead of file events.
                var watcher = new FileSystemWatcher(drive.RootDirectory.FullName) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite, InternalBufferSize = 32768 };
                watcher.Created += (_, e) => Enqueue(e.FullPath);
                watcher.Changed += (_, e) => Enqueue(e.FullPath);
                watcher.Renamed += (_, e) => Enqueue(e.FullPath);
                watcher.Error += (_, _) => ActivityLogProvider.Log("Warning", "Recovery", "Drive watcher needs an index refresh", drive.Name);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch { /* a busy fixed volume cannot prevent the rest of the user's files from being protected */ }
        }
        // Runs for the service's lifetime and stops when Dispose cancels the token.
        _ = Work();
    }

    internal static bool Eligible(string path)
    {
        var full = Path.GetFullPath(path);
        // Any path segment matching an excluded folder name, in any case, disqualifies the file;
        // e.g. C:\Users\me\AppData\x.docx is never backed up.
        foreach (var part in full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            if (new[] { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData", ".git", "_secrets", ".ssh", "node_modules", "$Recycle.Bin", "System Volume Information" }
                .Contains(part, StringComparer.OrdinalIgnoreCase)) return false;
        return RansomwareRollbackManager.ProtectedExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Watcher callbacks must not throw; an unresolvable path or a full queue simply skips the
    /// event.
    /// </summary>
    private void Enqueue(string path) { try { if (Eligible(path) && _pending.TryAdd(path, DateTime.UtcNow) && !_queue.Writer.TryWrite(path)) _pending.TryRemove(path, out _); } catch { } }

    private async Task Work()
    {
        try
        {
            await foreach (var path in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                // Editors and downloaders usually emit several events while writing a document.
                if (_pending.TryGetValue(path, out var queued))
                {
                    var wait = queued.AddMilliseconds(350) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, _stop.Token);
                }
                // Events for a path already waiting are coalesced into a single snapshot.
                _pending.TryRemove(path, out _);
                _vault.SnapshotFile(path);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Bounded, read-only initial sweep. It indexes active extension files already present
    /// at protection start so their first later modification can be snapshotted.
    /// </summary>
    public static int Index(string root, RansomwareRollbackManager vault)
    {
        var n = 0;
        var sw = Stopwatch.StartNew();
        // Capped at 20000 files and 30 seconds, whichever ends first, so a large drive cannot
        // stall protection start.
        foreach (var path in WindowsPerformanceService.SafeFiles(root, true).Take(20000))
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) break;
            if (Eligible(path) && vault.SnapshotFile(path)) n++;
        }
        return n;
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        // Completing the writer first lets the reader stop cleanly, and cancelling also ends a
        // pending delay.
        _queue.Writer.TryComplete();
        _stop.Cancel();
        if (ReferenceEquals(Current, this)) Current = null;
    }
}
