/*
 * Decides whether the network policy must be reapplied and returns the reason, or null to skip.
 * Callers report each attempt with RecordSuccess or RecordFailure. Decide compares the current
 * input hash and dynamic state with the last applied or last failed values and applies time gates,
 * and failed attempts back off by doubling their retry delay.
 */
using System;

namespace BrinoZo
{
    internal sealed class NetworkPolicyGate
    {
        internal static readonly TimeSpan SafetyInterval = TimeSpan.FromHours(6);
        internal static readonly TimeSpan DynamicMinimumGap = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);
        internal static readonly TimeSpan MissingRulesFirstRetry = TimeSpan.FromMinutes(1);
        internal static readonly TimeSpan MissingRulesMaximumRetry = TimeSpan.FromMinutes(5);
        private bool attempted;
        private string appliedInputs;
        private string appliedDynamic;
        private string failedInputs;
        private string failedDynamic;
        private TimeSpan lastSuccess;
        private TimeSpan lastAttempt;
        private TimeSpan nextRetry;
        private TimeSpan retryDelay;

        internal bool NeedsDynamicState
        {
            get { return attempted; }
        }

        /// <summary>
        /// Before any recorded attempt it answers service-start. With a failure pending, changed
        /// inputs come first, then the retry time, then a dynamic change, which counts only if the
        /// failure recorded a state and five minutes have passed since the last attempt.
        /// </summary>
        internal string Decide(TimeSpan now, string inputs, string dynamicState)
        {
            if (!attempted) return "service-start";
            if (failedInputs != null)
            {
                if (inputs != failedInputs) return "input-changed";
                if (now >= nextRetry) return "retry";
                bool dynamicChange = failedDynamic != null && dynamicState != failedDynamic
                    && now - lastAttempt >= DynamicMinimumGap;
                return dynamicChange ? "dynamic-change" : null;
            }
            if (inputs != appliedInputs) return "input-changed";
            if (now - lastSuccess >= SafetyInterval) return "safety-interval";
            bool changed = dynamicState != appliedDynamic && now - lastAttempt >= DynamicMinimumGap;
            return changed ? "dynamic-change" : null;
        }

        internal void RecordSuccess(TimeSpan now, string inputs, string dynamicState)
        {
            attempted = true;
            lastAttempt = lastSuccess = now;
            appliedInputs = inputs;
            appliedDynamic = dynamicState;
            failedInputs = null;
            failedDynamic = null;
            retryDelay = TimeSpan.Zero;
        }

        internal void RecordFailure(TimeSpan now, string inputs, bool rulesMissing = false,
            string dynamicState = null)
        {
            attempted = true;
            lastAttempt = now;
            failedInputs = inputs;
            failedDynamic = dynamicState;
            TimeSpan firstRetry = rulesMissing ? MissingRulesFirstRetry : FirstRetry;
            TimeSpan maximum = rulesMissing ? MissingRulesMaximumRetry : SafetyInterval;
            // Normal failures give delays of 5, 10, 20, 40, 80, 160, 320, then 360 minutes; with
            // rules missing 1, 2, 4, then 5 minutes. A success resets the delay to zero.
            retryDelay = retryDelay == TimeSpan.Zero ? firstRetry :
                TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, maximum.Ticks));
            if (retryDelay > maximum) retryDelay = maximum;
            nextRetry = now + retryDelay;
        }

        internal static bool IsValidPolicy(string value)
        {
            // Accepts exactly four characters, each 0 or 1, such as 0110.
            if (value == null || value.Length != 4) return false;
            foreach (char ch in value) if (ch != '0' && ch != '1') return false;
            return true;
        }

        internal static bool IsApplied(int helperExitCode)
        {
            return helperExitCode == 0 || helperExitCode == 3;
        }
    }
}
