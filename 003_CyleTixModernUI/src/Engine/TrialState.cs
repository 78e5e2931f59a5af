/*
 * Persisted trial record: device id, seen timestamps, expiry, last server confirmation, tamper and
 * server-issued flags.
 */
using System;

namespace CyleTix.ModernUI.Engine;

public sealed record TrialState(
    string TrialId,
    string HwId,
    DateTime FirstSeenLocalUtc,
    DateTime HighestSeenUtc,
    DateTime LastSeenLocalUtc,
    DateTime ExpiryUtc,
    DateTime LastServerGoodUtc,
    bool ServerIssued,
    bool TamperDetected);
