/*
 * Checks three kernel policy migration helpers. The first lists which default settings are added
 * when a key is missing or empty. The second decides on which ticks a broker reconnect is retried.
 * The third decides whether enforcement counts as live, given the mode and a heartbeat time.
 */
extern alias service;
using System;
using System.Collections.Generic;
using System.Linq;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class KernelPolicyMigrationTests
{
    [Fact]
    public void MissingKernelDefaultsAreAddedAndExistingValuesKept()
    {
        // A lookup that returns empty for every key treats both keys as missing, so both defaults
        // are added.
        var empty = KernelPolicyMigration.MissingDefaults(_ => "").ToDictionary(p => p.Key, p => p.Value);
        Assert.Equal(new Dictionary<string, string> { ["RT_KERNEL_R5_MODE"] = "2", ["R5_WAIT_SCAN"] = "1" }, empty);

        var stored = new Dictionary<string, string> { ["RT_KERNEL_R5_MODE"] = "0" };
        // A stored value, even 0, is kept; only the absent key gets its default.
        var added = KernelPolicyMigration.MissingDefaults(k => stored.TryGetValue(k, out var v) ? v : null).ToList();
        Assert.Equal(new[] { new KeyValuePair<string, string>("R5_WAIT_SCAN", "1") }, added);
    }

    [Fact]
    public void BrokerRetriesEveryTickThenEveryTenthAndEnforcesOnlyWithFreshHeartbeat()
    {
        // Tick 20 still retries, 21 does not, and 30 does again.
        Assert.True(KernelPolicyMigration.ShouldRetryConnect(20));
        Assert.False(KernelPolicyMigration.ShouldRetryConnect(21));
        Assert.True(KernelPolicyMigration.ShouldRetryConnect(30));

        var now = new DateTime(2026, 12, 14, 6, 0, 0, DateTimeKind.Utc);
        // Live only in mode 2 with a parseable round-trip heartbeat at most 15 minutes old and at
        // most 5 minutes ahead; 16 behind or 6 ahead fails.
        Assert.True(KernelPolicyMigration.IsLiveEnforcing(2, now.AddMinutes(-15).ToString("O"), now));
        Assert.False(KernelPolicyMigration.IsLiveEnforcing(2, now.AddMinutes(-16).ToString("O"), now));
        Assert.True(KernelPolicyMigration.IsLiveEnforcing(2, now.AddMinutes(5).ToString("O"), now));
        Assert.False(KernelPolicyMigration.IsLiveEnforcing(2, now.AddMinutes(6).ToString("O"), now));
        Assert.False(KernelPolicyMigration.IsLiveEnforcing(1, now.ToString("O"), now));
        Assert.False(KernelPolicyMigration.IsLiveEnforcing(2, "not a time", now));
    }
}
