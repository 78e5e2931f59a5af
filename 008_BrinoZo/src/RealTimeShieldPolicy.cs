/*
 * Decides whether real-time scanning should act on a file path, and defines the plain data records
 * for shield events and log entries. IsAllowed applies, in order, a size cap, built-in system and
 * temp roots, configured exclusion roots and an optional extension filter, comparing paths after
 * they are made full, stripped of trailing backslashes and lowercased. IsValidRoot separately
 * refuses blank and drive-root directory names and directories that do not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using System.Timers;

namespace BrinoZo
{
    public sealed class RealTimeShieldEvent
    {
        public string Path;
        public string Kind;
        public long Bytes;
        public DateTime WhenUtc;
    }

    public sealed class RealTimeShieldLogEntry
    {
        public string Path;
        public RealTimeShieldVerdict Verdict;
        public long Ms;
        public DateTime WhenUtc;
    }

    public sealed class RealTimeShieldPolicy
    {
        public bool ObserveOnly = true;
        /// <summary>
        /// 64 MiB (67,108,864 bytes); IsAllowed compares with &gt;, so a file of exactly this size
        /// still passes.
        /// </summary>
        public long MaxBytes = 64L * 1024L * 1024L;
        public int TimeoutSec = 10;
        /// <summary>
        /// Null means no configured exclusions; empty entries are skipped.
        /// </summary>
        public string[] ExclusionPaths;
        /// <summary>
        /// Pipe-separated extensions without dots, where a trailing * matches a prefix, e.g.
        /// "exe|dl*"; null or empty disables the filter.
        /// </summary>
        public string ExtensionInclude;

        // Built-in, non-removable allowlist: our service tree, the Windows tree,
        // system32, and the temp roots below.
        public static string[] BuiltInAllowlist()
        {
            var list = new List<string>();
            AddIf(list, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            AddIf(list, Environment.GetFolderPath(Environment.SpecialFolder.System));
            AddIf(list, Environment.GetFolderPath(Environment.SpecialFolder.SystemX86));
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            AddIf(list, Path.Combine(programData, "CyleTix"));
            AddIf(list, Path.Combine(programData, @"Microsoft\Windows"));
            AddIf(list, Environment.GetEnvironmentVariable("TEMP"));
            AddIf(list, Environment.GetEnvironmentVariable("TMP"));
            return list.ToArray();
        }

        private static void AddIf(List<string> list, string p)
        {
            if (!string.IsNullOrEmpty(p)) list.Add(Normalize(p));
        }

        /// <summary>
        /// Example: "C:\Windows\" becomes "c:\windows". If GetFullPath throws, the raw text is
        /// trimmed and lowercased instead.
        /// </summary>
        private static string Normalize(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd('\\').ToLowerInvariant(); }
            catch { return (p ?? "").TrimEnd('\\').ToLowerInvariant(); }
        }

        /// <summary>
        /// Returns true only when every filter passes. Example: a 1 MB "C:\Windows\x.dll" gives
        /// false at the built-in roots, while a 100 MB file anywhere gives false at the size cap.
        /// </summary>
        public bool IsAllowed(string path, long bytes)
        {
            if (string.IsNullOrEmpty(path)) return false;

            // Size cap first: oversize files are skipped before any path checks.
            if (bytes > MaxBytes) return false;

            string normPath = Normalize(path);

            // Built-in allowlist: not removable by profile/config.
            foreach (var root in BuiltInAllowlist())
            {
                if (StartsWithDir(normPath, root)) return false;
            }

            if (ExclusionPaths != null)
            {
                foreach (var root in ExclusionPaths)
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    if (StartsWithDir(normPath, Normalize(root))) return false;
                }
            }

            if (!string.IsNullOrEmpty(ExtensionInclude))
            {
                if (!ExtensionAllowed(path)) return false;
            }

            return true;
        }

        // Path-boundary prefix check: `root` itself, or `root` + separator.
        // A root must never match a sibling that merely shares the prefix.
        private static bool StartsWithDir(string normPath, string normRoot)
        {
            if (string.IsNullOrEmpty(normRoot)) return false;
            if (normPath.Equals(normRoot, StringComparison.Ordinal)) return true;
            return normPath.StartsWith(normRoot + "\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-insensitive. With "exe|dl*", "a.DLL" matches through the prefix "dl", "a.exe"
        /// matches exactly, and a file with no extension always fails.
        /// </summary>
        private bool ExtensionAllowed(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.TrimStart('.').ToLowerInvariant();

            foreach (var part in ExtensionInclude.Split('|'))
            {
                string pattern = part.Trim().ToLowerInvariant();
                if (pattern.Length == 0) continue;

                if (pattern.EndsWith("*"))
                {
                    string prefix = pattern.Substring(0, pattern.Length - 1);
                    if (ext.StartsWith(prefix, StringComparison.Ordinal)) return true;
                }
                else
                {
                    if (ext == pattern) return true;
                }
            }
            return false;
        }

        // A reported directory root must be safe, not merely non-empty —
        // reject drive/empty shapes such as "", "   ", "C:", "C:\", "\\".
        public static bool IsValidRoot(string root)
        {
            if (string.IsNullOrEmpty(root) || root.Trim().Length == 0) return false;
            try
            {
                string full = Path.GetFullPath(root).TrimEnd('\\');
                // Reject drive roots such as "C:\" (trimmed to "C:").
                if (full.Length <= 2) return false;
                if (!Directory.Exists(root)) return false;
            }
            catch { return false; }
            return true;
        }
    }
}
