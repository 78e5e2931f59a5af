/*
 * Looks up a file's SHA-256 in a tab-separated rule file and returns the verdict name bound to
 * that hash, or null. MatchFile hashes the target only after LoadRules yields a nonempty table,
 * then looks up the lowercase hex digest. LoadRules holds one parsed table under a lock, keyed by
 * path, last-write time and length, and calls TryParse only when that signature changes. A
 * rejected file leaves an empty table, so nothing matches, and Invalidate drops the cached table
 * so the next lookup reparses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrinoZo
{
    public static class CyleTixHashRules
    {
        public const string FileName = "cyletix-hashes-v1.txt";
        public const string Header = "# CyleTix SHA256 Rules v1";
        public const string VerdictPrefix = "CyleTix.Hash.";

        /// <summary>
        /// TryParse checks this 1 MiB (1,048,576 byte) cap before reading any lines.
        /// </summary>
        private const long MaxRuleFileBytes = 1024L * 1024L;
        /// <summary>
        /// The count is checked after each add, so 10,000 rules pass and the 10,001st rejects the
        /// whole file.
        /// </summary>
        private const int MaxRules = 10000;
        /// <summary>
        /// Guards the four cache fields below for LoadRules and Invalidate.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _loadedPath = "";
        /// <summary>
        /// Together with _loadedPath and _loadedLength this forms the signature LoadRules compares,
        /// where a length of -1 marks an absent file.
        /// </summary>
        private static DateTime _loadedWriteUtc = DateTime.MinValue;
        private static long _loadedLength = -1;
        /// <summary>
        /// Keys are stored lowercase and Sha256Hex emits lowercase, so the case-insensitive
        /// comparer is an extra allowance.
        /// </summary>
        private static Dictionary<string, string> _rules =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a missing target, an absent, empty or rejected rule file, no match, or
        /// any exception. A null engineDir makes the rule path plain FileName, relative to the
        /// current directory.
        /// </summary>
        public static string MatchFile(string filePath, string engineDir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return null;
                Dictionary<string, string> rules = LoadRules(Path.Combine(engineDir ?? "", FileName), log);
                if (rules.Count == 0)
                    return null;
                string sha = Sha256Hex(filePath);
                string verdict;
                if (!rules.TryGetValue(sha, out verdict))
                    return null;
                if (log != null)
                    log("CyleTix hash rule match DetectionSource=CYLETIX_HASH_RULE verdict=" +
                        verdict + " path=" + filePath);
                return verdict;
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, and the result is treated as no match.
                if (log != null) log("CyleTix hash rules fail-closed: " + e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Every loaded verdict passes IsSafeDetectionName, which requires this same ordinal,
        /// case-sensitive prefix.
        /// </summary>
        public static bool IsHashRuleVerdict(string verdict)
        {
            return !string.IsNullOrEmpty(verdict) &&
                verdict.StartsWith(VerdictPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// LoadRules never gets an empty path, so the cleared signature cannot match and the next
        /// call reparses.
        /// </summary>
        public static void Invalidate()
        {
            lock (Gate)
            {
                _loadedPath = "";
                _loadedWriteUtc = DateTime.MinValue;
                _loadedLength = -1;
                _rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static bool TryParse(string path, out Dictionary<string, string> rules, out string error)
        {
            rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            error = "";
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    error = "rule file absent";
                    return false;
                }
                if (fi.Length <= 0 || fi.Length > MaxRuleFileBytes)
                {
                    error = "rule file size invalid";
                    return false;
                }
                // The throwing decoder turns invalid UTF-8 into an exception, which the catch
                // reports as a parse error.
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
                if (lines.Length == 0 || !string.Equals(lines[0].Trim(), Header, StringComparison.Ordinal))
                {
                    error = "rule header invalid";
                    return false;
                }
                for (int i = 1; i < lines.Length; i++)
                {
                    string raw = lines[i].Trim();
                    if (raw.Length == 0 || raw.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    // A valid line is 64 hex digits, a tab, then a name such as
                    // CyleTix.Hash.Sample.
                    string[] parts = raw.Split(new[] { '\t' }, 2);
                    if (parts.Length != 2 || !IsSha256(parts[0]) || !IsSafeDetectionName(parts[1]))
                    {
                        // i + 1 gives the 1-based line number because index 0 holds the header.
                        error = "invalid rule at line " + (i + 1);
                        rules.Clear();
                        return false;
                    }
                    // Lowercasing makes two hashes that differ only in letter case count as a
                    // duplicate.
                    string key = parts[0].ToLowerInvariant();
                    if (rules.ContainsKey(key))
                    {
                        error = "duplicate hash at line " + (i + 1);
                        rules.Clear();
                        return false;
                    }
                    rules.Add(key, parts[1]);
                    if (rules.Count > MaxRules)
                    {
                        error = "too many rules";
                        rules.Clear();
                        return false;
                    }
                }
                // A file with a header but no rules is rejected.
                if (rules.Count == 0)
                {
                    error = "no rules";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                rules.Clear();
                error = "parse error: " + e.GetType().Name;
                return false;
            }
        }

        private static Dictionary<string, string> LoadRules(string path, Action<string> log)
        {
            lock (Gate)
            {
                FileInfo fi = new FileInfo(path);
                // An absent file gets MinValue and -1, so repeated lookups hit the cache instead
                // of retrying the parse.
                DateTime wt = fi.Exists ? fi.LastWriteTimeUtc : DateTime.MinValue;
                long len = fi.Exists ? fi.Length : -1;
                if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase) &&
                    _loadedWriteUtc == wt && _loadedLength == len)
                    return _rules;

                Dictionary<string, string> parsed;
                string error;
                if (!TryParse(path, out parsed, out error))
                {
                    // A bad edit withdraws the previously loaded rules instead of keeping them.
                    _rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // An absent rule file is not logged, only one that exists but fails parsing.
                    if (fi.Exists && log != null)
                        log("CyleTix hash rules rejected: " + error);
                }
                else
                {
                    _rules = parsed;
                    if (log != null)
                        log("CyleTix hash rules loaded: " + parsed.Count);
                }
                // The signature is stored on failure too, so a rejected file is not reparsed until
                // it changes.
                _loadedPath = path;
                _loadedWriteUtc = wt;
                _loadedLength = len;
                return _rules;
            }
        }

        private static bool IsSha256(string value)
        {
            // Exactly 64 hex digits of either case, matching the 32-byte digest.
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        private static bool IsSafeDetectionName(string value)
        {
            // At most 96 characters, the verdict prefix, and only letters, digits, '.', '_' or
            // '-'. IsLetterOrDigit also admits non-ASCII letters.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 96 ||
                !value.StartsWith(VerdictPrefix, StringComparison.Ordinal))
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool ok = char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        private static string Sha256Hex(string path)
        {
            // FileShare.ReadWrite allows hashing a file that another process holds open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // "x2" writes two lowercase hex digits per byte, so 32 bytes become 64 characters
                // in the form TryParse stores as keys.
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
