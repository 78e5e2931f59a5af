using System;
using System.Collections.Generic;

namespace BrinoZo
{
    internal static class KernelPolicyMigration
    {
        internal static IEnumerable<KeyValuePair<string, string>> MissingDefaults(Func<string, string> read)
        {
            // Adds only keys that read back empty; existing values, including non-default ones,
            // are left untouched.
            if (String.IsNullOrEmpty(read("RT_KERNEL_R5_MODE")))
                yield return new KeyValuePair<string, string>("RT_KERNEL_R5_MODE", "2");
            if (String.IsNullOrEmpty(read("R5_WAIT_SCAN")))
                yield return new KeyValuePair<string, string>("R5_WAIT_SCAN", "1");
        }

        // Retries every tick early on; after that a low-rate poll stays alive.
        internal static bool ShouldRetryConnect(int tick)
        {
            // Ticks 0 to 20 all retry; afterwards only every tenth tick does (30, 40, ...).
            return tick <= 20 || tick % 10 == 0;
        }

        // This freshness window makes R5 apply only while a recent heartbeat is present.
        internal static bool IsLiveEnforcing(int mode, string heartbeatUtc, DateTime nowUtc)
        {
            DateTime heartbeat;
            if (mode != 2 || !DateTime.TryParse(heartbeatUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out heartbeat))
                return false;
            // A heartbeat up to 5 minutes in the future is accepted to allow for clock skew; one
            // older than 15 minutes stops enforcement.
            TimeSpan age = nowUtc - heartbeat.ToUniversalTime();
            return age >= TimeSpan.FromMinutes(-5) && age <= TimeSpan.FromMinutes(15);
        }
    }
}
