using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Mirror of the engine's signature-load protection state, read from the service via
/// the shared registry contract (<c>SOFTWARE\CyleTix</c>: <c>ProtectionState</c>,
/// <c>DefinitionsLoadPercent</c>, <c>ProtectionStateReason</c>, heartbeat freshness).
/// </summary>
public readonly record struct ServiceProtectionState(string State, int LoadPercent, string Reason)
{
    /// <summary>
    /// These comparisons are ordinal and case-sensitive against the published state text.
    /// </summary>
    public bool IsStarting => State == "STARTING";
    public bool IsOff => State == "OFF";

    public static ServiceProtectionState Read()
    {
        try
        {
            using var sc = new ServiceController("BrinoZo");
            // A stopped service short-circuits to OFF before any registry read, so leftover values
            // from a previous run are never shown.
            if (sc.Status != ServiceControllerStatus.Running)
                return new ServiceProtectionState("OFF", 0, "service_not_running");

            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\CyleTix");
            var rawState = k?.GetValue("ProtectionState") as string ?? "";
            var rawPct = k?.GetValue("DefinitionsLoadPercent") is int p ? p : 0;
            // A running service that has not yet written a state is reported as STARTING, not OFF.
            if (rawState.Length == 0)
                return new ServiceProtectionState("STARTING", 0, "not_published");

            // A missing or unparseable heartbeat fails TryParse and is treated as stale.
            // RoundtripKind keeps a trailing Z as UTC, so a value with no zone is taken as local
            // time and converted. Anything older than 2 minutes counts as stale.
            if (!DateTime.TryParse(k?.GetValue("ProtectionStateHeartbeatUtc") as string, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var hb) ||
                (DateTime.UtcNow - hb.ToUniversalTime()).TotalMinutes > 2)
            {
                // A Running service that stopped publishing is indistinguishable from a
                // crashed one: fail safe to OFF rather than advertising stale ACTIVE.
                return new ServiceProtectionState("OFF", 0, "heartbeat_stale");
            }

            // The raw state is passed through unvalidated; any text other than STARTING or OFF
            // leaves both flags false.
            return new ServiceProtectionState(rawState, rawPct,
                k?.GetValue("ProtectionStateReason") as string ?? "");
        }
        catch
        {
            return new ServiceProtectionState("OFF", 0, "unreadable");
        }
    }
}
