/*
 * Result of one trial evaluation: status, remaining days, tamper flag and times.
 */
using System;

namespace CyleTix.ModernUI.Engine;

public sealed record TrialDecision(TrialStatus Status, int DaysRemaining, bool TamperDetected,
    DateTime EffectiveNowUtc, DateTime ExpiryUtc);
