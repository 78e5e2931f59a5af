/*
 * Walks a set of root paths and yields one Entry for each file found and for each directory or
 * file it skips, with a short reason string in place of a thrown exception. Each root is
 * normalized with NormalizePath. A file root is yielded directly, and a directory root is walked
 * depth-first using an explicit stack of (directory, depth) pairs. The visited-directory set and
 * the file counter are shared across all roots, so a directory reachable from two roots is walked
 * once and MaxFiles caps the total over every root. Enumeration is lazy, so the filesystem is only
 * touched as the caller pulls entries.
 */
namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Cancellation-aware recursive file enumerator. Does not follow reparse points /
/// symlinks / junctions by default (cycle + elevation hazard), does not hide exceptions as success,
/// and exposes skipped paths with reasons so callers can surface them in telemetry/UI.
/// </summary>
public static class RecursiveFileEnumerator
{
    /// <summary>
    /// By default the walk recurses, skips reparse points below the root, stops past depth 64 and
    /// has no file cap.
    /// </summary>
    public sealed class Options
    {
        public bool Recursive { get; init; } = true;
        public bool SkipReparsePoints { get; init; } = true;
        /// <summary>
        /// The root is depth 0, and a directory is skipped only when its depth is greater than
        /// MaxDepth, so the default of 64 still lists the directories at depth 64: 65 levels in
        /// all.
        /// </summary>
        public int MaxDepth { get; init; } = 64;
        /// <summary>
        /// Null means no cap. Only File entries count toward it, so skipped and excluded files
        /// never use it up.
        /// </summary>
        public int? MaxFiles { get; init; }
    }

    public enum EntryKind { File, DirectorySkipped, FileSkipped }

    /// <summary>
    /// Reason is an empty string for File entries and a short cause for skipped ones.
    /// </summary>
    public sealed record Entry(EntryKind Kind, string Path, string Reason);

    /// <summary>
    /// Enumerate files under each root. Yields <see cref="Entry"/> instances so callers can record
    /// skipped subtrees without a separate telemetry channel. Cancellation is checked between
    /// directories and files.
    /// </summary>
    public static IEnumerable<Entry> Enumerate(IEnumerable<string> roots, Options? options = null, CancellationToken ct = default)
    {
        options ??= new Options();
        // The comparer is case-insensitive, so two spellings of the same directory that differ
        // only in case are walked once.
        var visitedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long fileCount = 0;

        foreach (var root in roots)
        {
            if (ct.IsCancellationRequested) break;
            if (string.IsNullOrWhiteSpace(root)) continue;

            string normalizedRoot;
            string? normalizeErr = null;
            try { normalizedRoot = NormalizePath(root); }
            catch (Exception ex) { normalizedRoot = root; normalizeErr = "normalize: " + ex.GetType().Name; }

            if (normalizeErr is not null)
            {
                yield return new Entry(EntryKind.DirectorySkipped, root, normalizeErr);
                continue;
            }

            if (!Directory.Exists(normalizedRoot) && !File.Exists(normalizedRoot))
            {
                yield return new Entry(EntryKind.DirectorySkipped, normalizedRoot, "path not found");
                continue;
            }

            // Single-file root
            if (File.Exists(normalizedRoot))
            {
                // When the cap is already reached by earlier roots, this break ends the whole
                // enumeration, not just this root, and yields no skip entry.
                if (options.MaxFiles is { } maxOne && fileCount >= maxOne) break;
                yield return new Entry(EntryKind.File, normalizedRoot, "");
                fileCount++;
                continue;
            }

            // Iterative depth-first walk using an explicit stack.
            var stack = new Stack<(string Dir, int Depth)>();
            stack.Push((normalizedRoot, 0));

            while (stack.Count > 0)
            {
                if (ct.IsCancellationRequested) yield break;

                var (dir, depth) = stack.Pop();
                string normDir;
                string? normErr = null;
                try { normDir = NormalizePath(dir); }
                catch (Exception ex) { normDir = dir; normErr = "normalize: " + ex.GetType().Name; }

                if (normErr is not null)
                {
                    yield return new Entry(EntryKind.DirectorySkipped, dir, normErr);
                    continue;
                }
                // Children are pushed unnormalized, so the visited check runs on the normalized
                // form taken when each directory is popped.
                if (!visitedDirs.Add(normDir))
                {
                    yield return new Entry(EntryKind.DirectorySkipped, normDir, "already visited (cycle guard)");
                    continue;
                }
                if (depth > options.MaxDepth)
                {
                    yield return new Entry(EntryKind.DirectorySkipped, normDir, "max depth exceeded");
                    continue;
                }
                // The depth > 0 test means a root that is itself a junction or symlink is still
                // walked, and only reparse points found beneath it are skipped.
                if (options.SkipReparsePoints && depth > 0 && IsReparseDirectory(normDir))
                {
                    yield return new Entry(EntryKind.DirectorySkipped, normDir, "reparse point / junction / symlink skipped");
                    continue;
                }

                IEnumerable<string>? files = null;
                string? filesErr = null;
                try { files = Directory.EnumerateFiles(normDir, "*", SearchOption.TopDirectoryOnly); }
                catch (UnauthorizedAccessException) { filesErr = "access denied"; }
                catch (DirectoryNotFoundException) { filesErr = "directory vanished"; }
                catch (IOException ex) { filesErr = "io: " + ex.GetType().Name; }
                catch (Exception ex) { filesErr = ex.GetType().Name; }

                if (filesErr is not null)
                {
                    yield return new Entry(EntryKind.DirectorySkipped, normDir, filesErr);
                    continue;
                }

                foreach (var file in files!)
                {
                    if (ct.IsCancellationRequested) yield break;
                    // The cap is tested before each file, so at most MaxFiles File entries are
                    // produced. For example, with MaxFiles = 2 the third file ends the walk.
                    if (options.MaxFiles is { } maxFiles && fileCount >= maxFiles) yield break;
                    string normalizedFile;
                    try { normalizedFile = NormalizePath(file); }
                    catch { normalizedFile = file; }
                    if (AppPaths.IsExcludedFromScan(normalizedFile))
                    {
                        yield return new Entry(EntryKind.FileSkipped, normalizedFile, "excluded path");
                        continue;
                    }
                    yield return new Entry(EntryKind.File, normalizedFile, "");
                    fileCount++;
                }

                // With Recursive off, only the files directly inside each root directory are
                // listed.
                if (!options.Recursive) continue;

                IEnumerable<string>? children = null;
                string? childErr = null;
                try { children = Directory.EnumerateDirectories(normDir, "*", SearchOption.TopDirectoryOnly); }
                catch (UnauthorizedAccessException) { childErr = "access denied listing children"; }
                catch (Exception ex) { childErr = "children: " + ex.GetType().Name; }

                if (childErr is not null)
                {
                    yield return new Entry(EntryKind.DirectorySkipped, normDir, childErr);
                    continue;
                }

                // The stack pops the last child pushed first, so sibling directories are visited
                // in the reverse order of their enumeration.
                foreach (var child in children!)
                {
                    if (ct.IsCancellationRequested) yield break;
                    stack.Push((child, depth + 1));
                }
            }
        }
    }

    /// <summary>
    /// Normalizes path prefix: trims trailing separators (except root drives), resolves relative
    /// segments. Returns null/whitespace input unchanged.
    /// </summary>
    public static string NormalizePath(string path)
    {
        // Null, empty or whitespace input is returned as is, without calling Path.GetFullPath.
        if (string.IsNullOrWhiteSpace(path)) return path;
        // Path.GetFullPath canonicalises relative segments; a trailing separator is
        // trimmed unless the path is a drive root (e.g. "C:\").
        var full = Path.GetFullPath(path);
        // "C:\Data\" (length 8) is trimmed to "C:\Data", while "C:\" (length 3) keeps its
        // separator so it still names the drive root.
        if (full.Length >= 2
            && full[^1] == Path.DirectorySeparatorChar
            && full.Length > 3) // keep "C:\" as-is
        {
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        return full;
    }

    private static bool IsReparseDirectory(string dir)
    {
        try
        {
            var attrs = File.GetAttributes(dir);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // An attribute read that fails counts as not a reparse point, so the directory is
            // walked and any error shows up later as its own skip entry.
            return false;
        }
    }
}
