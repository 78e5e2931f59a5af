/*
 * Immutable value records holding intrusion-prevention switches and the details of one blocked
 * connection.
 */
using System;

namespace CyleTix.ModernUI.Engine;

public sealed record IpsSettings(bool IntrusionSignatures, bool RemoteAccessProtection, bool BlockMaliciousIps, bool RealtimeAlerts);

public sealed record BlockedConnection(string RemoteIp, string Reason, DateTime When, int Attempts);
