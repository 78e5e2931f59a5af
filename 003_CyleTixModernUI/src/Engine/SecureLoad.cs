using System;

namespace CyleTix.ModernUI.Engine;

/// <summary>Load result (cache state + offline entitlement).</summary>
public sealed record SecureLoad(
    CacheLoadState State,
    LicenseEntitlement Entitlement,
    DateTime HighestSeenUtc,
    DateTime LastServerCheckUtc,
    string FullKey);
