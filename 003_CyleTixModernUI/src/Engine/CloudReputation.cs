using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Cloud reputation: a file's SHA256 is asked of the CyleTix cloud, whose
/// central analysis returns a threat verdict. When the user switch is off,
/// no network call is made.
/// </summary>
public static class CloudReputation
{
    public const string DefaultUrl = "https://reputation.example/api/cloud-hash-check.php";
    private const string EnabledKey = "cloud.lookup";

    /// <summary>User switch, Settings > General. Default ON.</summary>
    public static bool Enabled
    {
        get => GuiLocalSettings.GetBool(EnabledKey, true);
        set => GuiLocalSettings.SetBool(EnabledKey, value);
    }

    public static string Url()
    {
        var env = Environment.GetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL");
        // The environment variable, when set and not blank, takes precedence over the default
        // endpoint.
        return string.IsNullOrWhiteSpace(env) ? DefaultUrl : env!;
    }

    // Reach of THIS machine to the cloud, from the last real exchange with it.
    //   -1  failed / unreachable last time
    //    0  never tried (not verified this session)
    //    1  last exchange succeeded
    private static volatile int _reach;
    // UTC ticks of the last probe; a new probe runs at most every ten minutes.
    private static long _probedTicks;

    /// <summary>
    /// Three-state summary of the cloud protection status.
    /// </summary>
    public static State Current()
    {
        // Passes false, which always resolves to NotInBuild, so this currently always yields Off.
        return ResolveDisplay(false) switch
        {
            ProtectionDisplay.ActiveVerified => State.On,
            ProtectionDisplay.Unavailable => State.Unavailable,
            ProtectionDisplay.Offline => State.Unavailable,
            ProtectionDisplay.Degraded => State.Unavailable,
            ProtectionDisplay.ObserveOnly => State.Off,
            _ => State.Off
        };
    }

    /// <summary>
    /// When set, these replace the live reach value and network check in ResolveDisplay.
    /// </summary>
    internal static int? TestReachOverride { get; set; }
    internal static bool? TestNetworkOverride { get; set; }

    public static void ResetProbeForTests()
    {
        _reach = 0;
        Interlocked.Exchange(ref _probedTicks, 0);
        TestReachOverride = null;
        TestNetworkOverride = null;
    }

    /// <summary>Truth table for observe-only mode.</summary>
    public static ProtectionDisplay ResolveObserveOnlyHelper(bool networkAvailable, int reach)
    {
        if (!Enabled) return ProtectionDisplay.Disabled;
        if (!networkAvailable) return ProtectionDisplay.Offline;
        return reach switch
        {
            -1 => ProtectionDisplay.Unavailable,
            1 => ProtectionDisplay.ObserveOnly,
            _ => ProtectionDisplay.Degraded
        };
    }

    /// <summary>Current Protection Hub state; starts a reachability probe when one is due.</summary>
    public static ProtectionDisplay CurrentDisplay(bool engineCloudLookupEnabled)
    {
        if (!engineCloudLookupEnabled) return ProtectionDisplay.NotInBuild;
        // The probe runs in the background, so this call still shows the previous reach; the first
        // call reports Degraded.
        MaybeProbe();
        return ResolveDisplay(true);
    }


    public static (string heading, string sub) LocalizationKeys(ProtectionDisplay d) => d switch
    {
        ProtectionDisplay.ActiveVerified => ("dash.cloud.on", "dash.cloud.on.sub"),
        ProtectionDisplay.Offline => ("dash.cloud.offline", "dash.cloud.offline.sub"),
        ProtectionDisplay.Degraded => ("dash.cloud.degraded", "dash.cloud.degraded.sub"),
        ProtectionDisplay.ObserveOnly => ("dash.cloud.observe", "dash.cloud.observe.sub"),
        ProtectionDisplay.Unavailable => ("dash.cloud.unavailable", "dash.cloud.unavailable.sub"),
        ProtectionDisplay.NotInBuild => ("dash.cloud.disabled_truth", "dash.cloud.disabled_truth.sub"),
        _ => ("dash.cloud.off", "dash.cloud.off.sub")
    };
    public static ProtectionDisplay ResolveDisplay(
        bool engineCloudLookupEnabled,
        bool? networkAvailable = null,
        int? reach = null)
    {
        if (!engineCloudLookupEnabled)
            return ProtectionDisplay.NotInBuild;
        if (!Enabled)
            return ProtectionDisplay.Disabled;
        // Order of precedence: explicit argument, then test override, then the live network check.
        var effectiveNetwork = networkAvailable
            ?? TestNetworkOverride
            ?? NetworkInterface.GetIsNetworkAvailable();
        if (!effectiveNetwork)
            return ProtectionDisplay.Offline;
        // Any value other than -1 or 1, including the initial 0, reads as Degraded.
        var effectiveReach = reach ?? TestReachOverride ?? _reach;
        return effectiveReach switch
        {
            -1 => ProtectionDisplay.Unavailable,
            1 => ProtectionDisplay.ActiveVerified,
            _ => ProtectionDisplay.Degraded
        };
    }

    private static void MaybeProbe()
    {
        if (!Enabled) return;
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _probedTicks);
        // The timestamp is set before the probe finishes, so a failed probe also waits ten minutes
        // before retrying.
        if (last != 0 && now - last < TimeSpan.FromMinutes(10).Ticks) return;
        Interlocked.Exchange(ref _probedTicks, now);
        _ = Task.Run(async () =>
        {
            // An all-zero hash is the probe payload; any non-null verdict counts as reachable,
            // while null, including from a switched-off setting, counts as unreachable.
            _reach = await LookupAsync(new string('0', 64)).ConfigureAwait(false) is not null ? 1 : -1;
        });
    }

    /// <summary>
    /// Cloud protection states shown by the dashboard and settings.
    /// </summary>
    public enum ProtectionDisplay
    {
        /// <summary>The last exchange with the cloud succeeded.</summary>
        ActiveVerified,
        /// <summary>No network is available.</summary>
        Offline,
        /// <summary>Online, but reach to the cloud has not been verified yet.</summary>
        Degraded,
        /// <summary>The cloud was reached in observe-only mode.</summary>
        ObserveOnly,
        /// <summary>Online but the last exchange failed.</summary>
        Unavailable,
        /// <summary>User switch is off - no network call will be made.</summary>
        Disabled,
        /// <summary>Cloud lookup is not enabled in the engine.</summary>
        NotInBuild
    }

    public enum State
    {
        /// <summary>Cloud lookup is enabled and the last exchange succeeded.</summary>
        On,
        /// <summary>Cloud lookup is enabled but not verified as reachable.</summary>
        Unavailable,
        /// <summary>Cloud lookup is off or not in use.</summary>
        Off
    }

    public static async Task<string?> LookupAsync(string sha256, CancellationToken ct = default)
    {
        if (!Enabled) return null;
        return await Client.LookupAsync(sha256, Url(), ct).ConfigureAwait(false);
    }

    private static readonly CloudReputationClient Client = new();
}
