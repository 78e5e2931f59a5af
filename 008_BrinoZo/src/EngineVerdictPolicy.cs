/*
 * Turns raw engine verdicts into result strings and classifies them again: Map yields CLEAN, a
 * detection name or an ERROR text, IsError and IsDetection read those strings, and ScanWithRetry
 * repeats a scan while its result is an error.
 */
using System;

namespace BrinoZo
{
    public static class EngineVerdictPolicy
    {
        /// <summary>
        /// A missing name still means a detection was reported, never a clean result.
        /// </summary>
        public static string Map(string verdict, string name, string detail)
        {
            if (verdict == "CLEAN") return "CLEAN";
            if (verdict == "DETECTED" || verdict == "INFECTED" || verdict == "SUSPICION")
                return string.IsNullOrWhiteSpace(name) ? verdict : name;
            return "ERROR: " + (string.IsNullOrWhiteSpace(verdict) ? "empty verdict" : verdict)
                + (string.IsNullOrWhiteSpace(detail) ? "" : " - " + detail);
        }

        public static bool IsError(string result)
        {
            return string.IsNullOrWhiteSpace(result)
                   || result.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)
                   || result.Equals("Unavailable", StringComparison.OrdinalIgnoreCase)
                   || result.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDetection(string result)
        {
            return !IsError(result) && !result.Equals("CLEAN", StringComparison.OrdinalIgnoreCase);
        }

        public static string ScanWithRetry(Func<string> scan, Action<int> delay = null)
        {
            // Calls scan at most three times, waiting 200 ms through delay or Thread.Sleep between
            // calls; the third result is returned even if it is still an error.
            for (int attempt = 0; ; attempt++)
            {
                string result = scan();
                if (!IsError(result) || attempt == 2) return result;
                (delay ?? System.Threading.Thread.Sleep)(200);
            }
        }
    }
}
