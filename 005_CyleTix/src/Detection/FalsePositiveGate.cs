/*
 * Scans local corpus directories with a detection session to look for false positives, recording
 * each rule hit along with the file's path and SHA-256. Walk recurses depth-first through the
 * tree, and all of its progress lives in one FpRun passed by reference. That struct holds the
 * counters, the visited set, the timer, the hit and error lists and the stop flag. Once the stop
 * flag is set, every pending call returns and every enumeration loop breaks, so the run ends early
 * without throwing.
 */
namespace CyleTix.Detection;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

public static class FalsePositiveGate
{
    /// <summary>
    /// Three corpus roots with threshold 0, a 32 MiB (33554432-byte) file cap, a 600-second budget
    /// and 100000 files at most.
    /// </summary>
    public static FpGateConfig Default => new(["C:\\Windows\\System32", "C:\\Program Files", "C:\\Program Files (x86)"], 0, 33554432, 600, 100000);

    /// <summary>
    /// FpRun must be passed by ref. It is a struct, so a copy would lose counter, flag and
    /// list-reference updates made in the recursive calls.
    /// </summary>
    private static void Walk(string path, ref FpRun run)
    {
        // The stop check runs before Add, so paths reached after a stop are never marked as
        // visited. A path already in the set is skipped silently.
        if (run.stopped || !run.visited.Add(path)) return;
        // The budget is checked on every entry, directories included. The first entry over the
        // limit logs the message once, because stopped blocks any later call.
        if (run.watch.Elapsed >= TimeSpan.FromSeconds(run.config.MaximumSeconds) || run.scanned >= run.config.MaximumFiles)
        {
            run.errors.Add("Corpus budget exhausted; gate incomplete");
            run.stopped = true;
            return;
        }
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            // Reparse points are counted and never followed, so links cannot pull the walk outside
            // the roots.
            if ((attributes & FileAttributes.ReparsePoint) != 0) { run.reparse++; return; }
            if ((attributes & FileAttributes.Directory) != 0)
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(path))
                {
                    Walk(child, ref run);
                    if (run.stopped) break;
                }
                return;
            }
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > run.config.MaximumFileBytes) { run.skipped++; return; }
            // Scan reads by path, so the open stream is still at position 0 when HashData reads it
            // below. Only files that produce a detection get hashed.
            DetectionResult result = run.session.Scan(path, DateTimeOffset.UtcNow);
            run.scanned++;
            if (!result.Detected) return;
            string sha = Convert.ToHexString(SHA256.HashData(stream));
            foreach (DetectionHit hit in result.Hits)
            {
                run.hits.Add(new FpHit(path, sha, hit.Id));
                // A file with several hits adds one FpHit per rule. The 10000 cap can stop the run
                // partway through one file's hits.
                if (run.hits.Count >= 10000) { run.errors.Add("Hit evidence limit reached; gate incomplete"); run.stopped = true; break; }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or TimeoutException)
        {
            run.errors.Add(path + " : " + exception.GetType().Name);
            // The limit message is itself an error entry, so a stopped list holds 101 entries.
            if (run.errors.Count >= 100) { run.errors.Add("Error limit reached"); run.stopped = true; }
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FpRun
    {
        public bool stopped;
        public HashSet<string> visited;
        public Stopwatch watch;
        public FpGateConfig config;
        public int scanned;
        public List<string> errors;
        public int reparse;
        public int skipped;
        public DetectionSession session;
        public List<FpHit> hits;
    }
}
