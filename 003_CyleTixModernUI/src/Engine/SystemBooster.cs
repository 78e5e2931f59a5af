/*
 * Reads system memory figures, lists the largest processes in the caller's interactive session,
 * empties process working sets, inventories large files with SHA-256 duplicate grouping, and
 * deletes recent-item shortcuts. Memory comes from GlobalMemoryStatusEx, and working sets are
 * emptied through EmptyWorkingSet on handles from System.Diagnostics.Process. Failures on a single
 * process or file are caught and counted or dropped rather than thrown. Walking and deleting files
 * is handed to WindowsPerformanceService.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyleTix.ModernUI.Engine;

internal static class SystemBooster
{
    /// <summary>
    /// Bytes is the summed drop in working set and Processes the number actually trimmed.
    /// </summary>
    public sealed record TrimResult(long Bytes, int Processes, int Skipped);
    public sealed record LargeFile(string Path, long Bytes, string? DuplicateGroup);
    public sealed record FileInventory(LargeFile[] Files, int Examined, int Unreadable, bool Limited);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatus
    {
        public uint Length, Load;
        public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(nint process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public static (double usedGb, double freeGb, uint utilization) Memory()
    {
        // The API requires Length to hold the struct size before the call, or the call fails and
        // this throws IOException.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new IOException();
        // Values are divided by 2^30; with Total 16 GiB and Available 4 GiB this yields used 12.0
        // and free 4.0. Load is the percentage the API reports.
        return ((status.Total - status.Available) / 1073741824.0, status.Available / 1073741824.0, status.Load);
    }

    public static (string Name, int Id, long Working)[] TopProcesses()
    {
        var rows = new List<(string, int, long)>();
        using var current = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { if (p.SessionId == current.SessionId && p.SessionId != 0) rows.Add((p.ProcessName, p.Id, p.WorkingSet64)); } catch { }
        return rows.OrderByDescending(p => p.Item3).Take(8).ToArray();
    }

    // Empty the caller's own working set, or those of the interactive
    // session's processes whose executable lives under the user profile.
    // Security-related processes and anything that refuses count as skipped.
    public static TrimResult TrimWorkingSets(bool currentProcessOnly = false)
    {
        long reclaimed = 0; int trimmed = 0, skipped = 0;
        using var current = Process.GetCurrentProcess();
        // Forcing one trailing backslash makes the prefix test stop at a folder boundary, so a
        // sibling folder whose name merely starts with the profile name does not match.
        var owned = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\') + "\\";
        foreach (var p in currentProcessOnly ? new[] { Process.GetCurrentProcess() } : Process.GetProcesses())
            using (p)
                try
                {
                    if (!currentProcessOnly && (p.SessionId != current.SessionId || p.SessionId == 0)) { skipped++; continue; }
                    var name = p.ProcessName;
                    if (!currentProcessOnly && (name.Contains("cyletix", StringComparison.OrdinalIgnoreCase) || name.Contains("defend", StringComparison.OrdinalIgnoreCase) || name.Contains("msmp", StringComparison.OrdinalIgnoreCase) || name.Contains("security", StringComparison.OrdinalIgnoreCase))) { skipped++; continue; }
                    var path = p.MainModule?.FileName ?? "";
                    if (!currentProcessOnly && !path.StartsWith(owned, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                    var before = p.WorkingSet64;
                    // In current-process mode, -1 is passed as the current-process pseudo-handle.
                    if (!EmptyWorkingSet(currentProcessOnly ? -1 : p.Handle)) { skipped++; continue; }
                    p.Refresh();
                    // Clamped at zero because the working set can grow again between the two
                    // readings.
                    reclaimed += Math.Max(0, before - p.WorkingSet64); trimmed++;
                }
                catch { skipped++; }
        return new(reclaimed, trimmed, skipped);
    }

    // Bounded, read-only inventory: a file count and a stopwatch cap the
    // walk, and a separate hash-read budget caps the duplicate check.
    public static FileInventory FindLargeFiles(IEnumerable<string> roots, long minimum = 50L << 20)
    {
        var sw = Stopwatch.StartNew(); int examined = 0, unreadable = 0; bool limited = false;
        var candidates = new List<LargeFile>();
        foreach (var path in roots.SelectMany(r => WindowsPerformanceService.SafeFiles(r, true)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The counter is incremented before the test, so a count-limited walk reports 20001
            // examined.
            if (++examined > 20000 || sw.Elapsed > TimeSpan.FromSeconds(30)) { limited = true; break; }
            try { var bytes = new FileInfo(path).Length; if (bytes > minimum) candidates.Add(new(path, bytes, null)); } catch { unreadable++; }
        }
        var hashed = new Dictionary<string, string>(); long hashedBytes = 0;
        // Only candidates whose exact size matches another candidate's are hashed.
        foreach (var same in candidates.GroupBy(f => f.Bytes).Where(g => g.Count() > 1).SelectMany(g => g))
        {
            // The budget is 2 GiB of hashed bytes or 45 seconds in total; this uses continue, so a
            // later, smaller file can still fit.
            if (hashedBytes + same.Bytes > 2L << 30 || sw.Elapsed > TimeSpan.FromSeconds(45)) { limited = true; continue; }
            try { using var stream = File.OpenRead(same.Path); hashed[same.Path] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)); hashedBytes += same.Bytes; }
            catch { unreadable++; }
        }
        // Keeps each path whose hash matches at least one other hashed file, mapped to that hash,
        // which becomes its DuplicateGroup.
        var duplicates = hashed.GroupBy(p => p.Value).Where(g => g.Count() > 1).SelectMany(g => g).ToDictionary(p => p.Key, p => p.Value);
        return new(candidates.OrderByDescending(f => f.Bytes).Select(f => f with { DuplicateGroup = duplicates.GetValueOrDefault(f.Path) }).ToArray(), examined, unreadable, limited);
    }

    // Shortcuts only: recent-document entries are references, never document
    // content.
    public static WindowsPerformanceService.CleanupResult CleanRecent() =>
        WindowsPerformanceService.DeleteUnlockedFiles(WindowsPerformanceService.SafeFiles(Environment.GetFolderPath(Environment.SpecialFolder.Recent), false).Where(p => Path.GetExtension(p).Equals(".lnk", StringComparison.OrdinalIgnoreCase)));
}
