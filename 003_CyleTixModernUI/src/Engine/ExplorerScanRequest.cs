using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Scan requests from the shell verb are written as files to a per-user queue
/// folder and drained by the running GUI; the verb never scans inside Explorer.
/// </summary>
public static partial class ExplorerScanRequest
{
    public const string TargetArgument = "--scan-target";
    public const string ComputerArgument = "--scan-computer";
    public const string ComputerTarget = "::computer";
    const int MaximumPending = 256;
    static readonly System.TimeSpan MaximumAge = System.TimeSpan.FromMinutes(10);

    public static string DefaultQueueFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyleTix",
        "pending-scans");

    public static string? Parse(string[] args)
    {
        // Only the exact forms "--scan-computer" or "--scan-target <path>" are accepted; any other
        // argument count returns null.
        if (args.Length == 1 && args[0] == ComputerArgument) return ComputerTarget;
        if (args.Length != 2 || args[0] != TargetArgument) return null;
        return NormalizePath(args[1]);
    }

    public static void Enqueue(string target, string? folder = null)
    {
        folder ??= DefaultQueueFolder;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temporary, target);
        // Written as .tmp then renamed, so Drain, which lists only *.scan, never reads a
        // half-written request.
        File.Move(temporary, Path.ChangeExtension(temporary, ".scan"));
    }

    public static IReadOnlyList<string> Drain(string? folder = null, DateTime? utcNow = null)
    {
        folder ??= DefaultQueueFolder;
        var targets = new List<string>();
        if (!Directory.Exists(folder)) return targets;
        var now = utcNow ?? DateTime.UtcNow;
        // Bound one drain to a fixed number of requests; the rest are left
        // for the next drain.
        foreach (var request in Directory.EnumerateFiles(folder, "*.scan").Take(MaximumPending).ToArray())
        {
            try
            {
                // Age is taken from the file's write time; requests older than 10 minutes are
                // deleted without being returned.
                var fresh = now - File.GetLastWriteTimeUtc(request) <= MaximumAge;
                var target = File.ReadAllText(request);
                // Deleted before validation, so stale, missing or duplicate targets are consumed
                // and never retried.
                File.Delete(request);
                // Duplicates within one drain are dropped case-insensitively, keeping first-seen
                // order.
                if (fresh && (target == ComputerTarget || File.Exists(target) || Directory.Exists(target)) &&
                    !targets.Contains(target, StringComparer.OrdinalIgnoreCase)) targets.Add(target);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return targets;
    }
}
