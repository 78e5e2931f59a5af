using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyleTix.Detection;

namespace CyleTix.ModernUI.Engine;

public static class ThreatFeedUpdater
{
    /// <summary>
    /// Allows one check at a time; a concurrent call returns false immediately rather than waiting.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public const string ManifestUrl = "https://updates.example/updates/definitions/manifest.json";
    private static readonly string[] Required = ["threat-feed.sha256", "threat-feed.yara", "threat-feed-urls.txt", "threat-feed-ips.txt", "installed.pavdefs", "core.pav", "malware.pav", "yara.pav", "heuristics.pav", "network.pav", "pav.set", "pavbases.sha256", "pav-manifest.json"];
    public const string PublicKeyFingerprint = "b60342651d05bfcbeef6dde342e156ec40235b998fb42e3dddace2d12045821a";
    private static Timer? _timer;
    private static DateTimeOffset _nextCheck;
    public static string LastStatus { get; private set; } = "idle";
    public static event Action? DefinitionsChanged;

    public static void EnsureStarted()
    {
        // Created once; ticks every minute after 35 seconds, but only checks when auto-update is
        // on and the interval has passed.
        _timer ??= new Timer(async _ =>
        {
            if (!GuiLocalSettings.GetBool("update.auto", true) || DateTimeOffset.UtcNow < _nextCheck) return;
            // The next time is set before the check, so a failed check still waits a full
            // interval.
            _nextCheck = DateTimeOffset.UtcNow.AddMinutes(IntervalMinutes);
            await CheckAsync();
        }, null, TimeSpan.FromSeconds(35), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Only the listed intervals are honored; anything else, including unparsable text, falls back
    /// to 120 minutes.
    /// </summary>
    private static int IntervalMinutes => int.TryParse(GuiLocalSettings.GetString("update.interval", "120"), out var value) && Array.IndexOf(new[] { 60, 120, 240, 720, 1440 }, value) >= 0 ? value : 120;

    public static async Task<bool> CheckAsync(CancellationToken ct = default)
    {
        if (!await Gate.WaitAsync(0, ct)) return false;
        try
        {
            LastStatus = "checking";
            var feed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "Definitions");
            await PavFeedClient.UpdateAsync(feed, ct);
            NetworkProtectionStatusProvider.RefreshDefinitions();
            DefinitionsChanged?.Invoke();
            LastStatus = "updated";
            return true;
        }
        catch (Exception ex) { LastStatus = "failed:" + ex.GetType().Name; return false; }
        finally { Gate.Release(); }
    }
}
