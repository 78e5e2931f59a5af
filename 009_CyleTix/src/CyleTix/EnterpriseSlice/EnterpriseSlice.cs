/*
 * Keeps an in-memory registry of tenants, enrolled devices, reported process events and spent
 * command nonces, all of it lost when the store is dropped. Enrolment hands each device a random
 * id and secret, and the device must present that secret for heartbeats, policy acks, event
 * ingestion and command acks. The console side pushes policies and issues response commands by
 * writing pending state onto the shared Device object, which the matching ack later checks and
 * updates. Every lookup also requires the device's stored tenant id to equal the caller's tenant
 * id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyleTix.EnterpriseSlice;

/// <summary>Vertical-slice control plane.</summary>
internal sealed class ControlPlaneStore
{
    /// <summary>
    /// Tenants keyed by id with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, Tenant> _tenants = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Device> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Events are only ever appended; ordering comes from each event's Sequence when searched.
    /// </summary>
    private readonly ConcurrentBag<ProcessEvent> _events = [];
    /// <summary>
    /// Holds every tenant:command:nonce triple that has been acknowledged once, with no removal, so
    /// the set only grows.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _usedNonces = new(StringComparer.Ordinal);

    public Tenant CreateTenant(string id, string brand, string themeColor)
    {
        var t = new Tenant(id, brand, themeColor);
        // The indexer overwrites any tenant already stored under the same id instead of failing.
        _tenants[id] = t;
        return t;
    }

    public EnrollResult EnrollDevice(string tenantId, string hostname, string os, string pavVersion, int diskGb, int freeGb)
    {
        if (!_tenants.ContainsKey(tenantId)) return EnrollResult.Fail("unknown_tenant");
        // Eight random bytes become a "dev_" prefix plus 16 lowercase hex characters; the secret
        // below is 24 bytes, or 48 hex characters.
        var id = "dev_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _devices[id] = new Device(id, tenantId, hostname, os, pavVersion, diskGb, freeGb, secret, DateTimeOffset.UtcNow);
        return new EnrollResult(true, id, secret, null);
    }

    /// <summary>
    /// Health is derived at call time: a device last seen 14 minutes ago is ONLINE, while one seen
    /// exactly 15 minutes ago is OFFLINE because the test is strictly less than 15.
    /// </summary>
    public List<object> ListDevices(string tenantId) =>
        _devices.Values.Where(d => d.TenantId == tenantId)
            .Select(d => new
            {
                d.Id, d.TenantId, d.Hostname, d.Os, d.PavVersion, PolicyVersion = d.PolicyVersion,
                Health = (DateTimeOffset.UtcNow - d.LastSeenUtc).TotalMinutes < 15 ? "ONLINE" : "OFFLINE",
                LastSeenUtc = d.LastSeenUtc.ToString("o"), d.DiskTotalGb, d.DiskFreeGb
            })
            .Cast<object>().ToList();

    /// <summary>
    /// LastSeenUtc takes the caller's now, while ListDevices measures age against the real clock,
    /// so a skewed now shifts the reported health.
    /// </summary>
    public Result Heartbeat(string tenantId, string deviceId, string secret, DateTimeOffset now,
        DateTimeOffset? overrideIssuedAt = null)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return Result.Fail("device_tenant_mismatch");
        if (!FixedTimeEquals(d.Secret, secret)) return Result.Fail("bad_secret");
        // Runs only when an issue time is passed; for example, issued 25 hours before now fails,
        // while 23 hours passes.
        if (overrideIssuedAt is { } issued && (now - issued).TotalHours > 24) return Result.Fail("credential_expired");
        d.LastSeenUtc = now;
        return Result.Success();
    }

    public DeviceInventory? GetInventory(string tenantId, string deviceId)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return null;
        return new DeviceInventory(d.Hostname, d.Os, d.PavVersion, d.DiskTotalGb, d.DiskFreeGb, d.LastSeenUtc);
    }

    public PolicyResult PushPolicy(string tenantId, string deviceId, Dictionary<string, string> policy)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return new PolicyResult(false, null);
        // The version is the push time in Unix seconds, so two pushes within the same second yield
        // the same version string.
        d.PolicyVersion = "pv_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        d.Policy = policy;
        return new PolicyResult(true, d.PolicyVersion);
    }

    public Result AckPolicy(string tenantId, string deviceId, string secret, string policyVersion)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return Result.Fail("mismatch");
        if (!FixedTimeEquals(d.Secret, secret)) return Result.Fail("bad_secret");
        if (d.PolicyVersion != policyVersion) return Result.Fail("version");
        d.PolicyAcked = true;
        return Result.Success();
    }

    public bool IngestProcessEvent(string tenantId, string deviceId, string secret, ProcessEvent e)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return false;
        if (!FixedTimeEquals(d.Secret, secret)) return false;
        // The event must also name the same tenant and device it is posted under, so a device
        // cannot file events for another.
        if (e.TenantId != tenantId || e.DeviceId != deviceId) return false;
        _events.Add(e);
        return true;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on either process name, so an empty needle
    /// matches every event of the tenant.
    /// </summary>
    public List<ProcessEvent> SearchEvents(string tenantId, string needle) =>
        _events.Where(x => x.TenantId == tenantId &&
            (x.ProcessName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
             x.ParentProcessName.Contains(needle, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Sequence)
            .ToList();

    public string ExportEndpointReport(string tenantId, string deviceId)
    {
        var inv = GetInventory(tenantId, deviceId);
        if (inv == null) return "";
        // The event count relies on the empty needle returning all tenant events, then narrows
        // them to this device.
        return JsonSerializer.Serialize(new
        {
            tenantId, deviceId, inv.Hostname, inv.Os, inv.PavVersion, inv.DiskTotalGb, inv.DiskFreeGb,
            inv.LastSeenUtc, events = SearchEvents(tenantId, "").Count(x => x.DeviceId == deviceId)
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    public CmdResult IssueResponseCommand(string tenantId, string deviceId, string action, int expiresSeconds)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId)
            return new CmdResult(false, null, null, default);
        var cmdId = "cmd_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        // A new command replaces any pending one, so only the latest id and nonce can be
        // acknowledged.
        d.PendingCommandId = cmdId; d.PendingNonce = nonce; d.PendingAction = action;
        // A zero or negative expiresSeconds gives an expiry at or before now, which the ack
        // rejects as expired.
        d.CommandExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(expiresSeconds);
        return new CmdResult(true, cmdId, nonce, d.CommandExpiresUtc.Value);
    }

    public Result AckResponseCommand(string tenantId, string deviceId, string secret, string commandId, string nonce)
    {
        if (!_devices.TryGetValue(deviceId, out var d) || d.TenantId != tenantId) return Result.Fail("mismatch");
        if (!FixedTimeEquals(d.Secret, secret)) return Result.Fail("bad_secret");
        // Expiry is checked before the id and nonce match, so a stale command reports expired
        // rather than cmd_mismatch.
        if (d.CommandExpiresUtc is { } exp && DateTimeOffset.UtcNow > exp) return Result.Fail("expired");
        if (d.PendingCommandId != commandId || d.PendingNonce != nonce) return Result.Fail("cmd_mismatch");
        var replayKey = tenantId + ":" + commandId + ":" + nonce;
        // TryAdd succeeds only for the first acknowledgement of a triple, and a repeat fails as
        // replay.
        if (!_usedNonces.TryAdd(replayKey, 0)) return Result.Fail("replay");
        // Only the id and nonce are cleared; PendingAction and CommandExpiresUtc keep their last
        // values.
        d.PendingCommandId = null; d.PendingNonce = null;
        return Result.Success();
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // CryptographicOperations.FixedTimeEquals needs equal-length spans to compare, so a
        // differing byte length is rejected up front.
        if (ba.Length != bb.Length) return false;
        return CryptographicOperations.FixedTimeEquals(ba, bb);
    }
}

internal sealed record Tenant(string Id, string BrandName, string ThemeColor);

/// <summary>
/// Mutable per-device record that the store's methods update in place for liveness, policy and
/// command state.
/// </summary>
internal sealed class Device(string id, string tenantId, string hostname, string os, string pavVersion,
    int diskTotalGb, int diskFreeGb, string secret, DateTimeOffset enrolled)
{
    public string Id { get; } = id;
    public string TenantId { get; } = tenantId;
    public string Hostname { get; } = hostname;
    public string Os { get; } = os;
    public string PavVersion { get; set; } = pavVersion;
    public int DiskTotalGb { get; } = diskTotalGb;
    public int DiskFreeGb { get; } = diskFreeGb;
    public string Secret { get; } = secret;
    public DateTimeOffset EnrolledUtc { get; } = enrolled;
    /// <summary>
    /// Starts at the enrolment time, so a newly enrolled device lists as ONLINE for its first 15
    /// minutes.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; set; } = enrolled;
    public string? PolicyVersion { get; set; }
    public Dictionary<string, string>? Policy { get; set; }
    public bool PolicyAcked { get; set; }
    public string? PendingCommandId { get; set; }
    public string? PendingNonce { get; set; }
    public string? PendingAction { get; set; }
    public DateTimeOffset? CommandExpiresUtc { get; set; }
}

internal sealed record DeviceInventory(string Hostname, string Os, string PavVersion, int DiskTotalGb, int DiskFreeGb, DateTimeOffset LastSeenUtc);
/// <summary>
/// On success Error is null, and on failure only Error is set.
/// </summary>
internal sealed record EnrollResult(bool Ok, string? DeviceId, string? DeviceSecret, string? Error)
{
    public static EnrollResult Fail(string e) => new(false, null, null, e);
}
internal sealed record Result(bool Ok, string? Error)
{
    public static Result Success() => new(true, null);
    public static Result Fail(string e) => new(false, e);
}
internal sealed record PolicyResult(bool Ok, string? PolicyVersion);
