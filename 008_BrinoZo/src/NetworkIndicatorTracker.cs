/*
 * Keeps network indicators that each expire ten minutes after they were last observed, and builds
 * a case-insensitively sorted, comma-joined signature of the live ones, dropping expired entries
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoZo
{
    internal sealed class NetworkIndicatorTracker
    {
        internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
        private readonly Dictionary<string, TimeSpan> expiry = new Dictionary<string, TimeSpan>(
            StringComparer.OrdinalIgnoreCase);

        internal void Observe(TimeSpan now, IEnumerable<string> indicators)
        {
            foreach (string indicator in indicators) expiry[indicator] = now + Lifetime;
        }

        internal string Signature(TimeSpan now)
        {
            foreach (string stale in expiry.Where(e => e.Value <= now).Select(e => e.Key).ToArray())
                expiry.Remove(stale);
            return string.Join(",", expiry.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
        }
    }
}
