/*
 * Runs one update checker for the whole process. A timer fires 45 seconds after construction and
 * then every two hours, and each tick runs one manifest check. When auto-install is allowed and
 * the offer is signed, the tick downloads and gates the setup through AppUpdateInstaller and
 * launches the updater. Every status change is written as JSON under the user's local application
 * data, so LoadState can restore the last status, offered version, error and restart flag on the
 * next start. EnsureStarted hands out one shared instance under the static lock, and Dispose stops
 * its timer and clears that slot.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Background app update checker.
/// Checks every two hours, downloads into ProgramData, gates with
/// SHA256 + publisher signature, then hands off to the separate CyleTixUpdater.exe helper.
/// </summary>
public sealed class AppUpdateCoordinator : IDisposable
{
    /// <summary>
    /// Period of the timer in hours; the first tick comes after 45 seconds instead.
    /// </summary>
    public const int DefaultIntervalHours = 2;

    /// <summary>
    /// Lock guarding _singleton for EnsureStarted, Current and Dispose.
    /// </summary>
    private static readonly object Gate = new();
    private static AppUpdateCoordinator? _singleton;

    private readonly Timer _timer;
    private readonly string _statePath;
    /// <summary>
    /// 1 while a timer-driven check runs, 0 otherwise; it is swapped atomically so an overlapping
    /// tick is skipped, not queued.
    /// </summary>
    private int _inFlight;
    private bool _disposed;

    public DateTimeOffset? LastCheckUtc { get; private set; }
    public DateTimeOffset? LastSuccessUtc { get; private set; }
    public string? LastStatus { get; private set; }
    public string? LastOfferedVersion { get; private set; }
    public string? LastError { get; private set; }
    public bool RestartRequired { get; private set; }

    private AppUpdateCoordinator()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix");
        // A failure to create the folder is ignored, and Persist then fails silently as well
        // because its write is also wrapped in a catch.
        try { Directory.CreateDirectory(dir); } catch { }
        _statePath = Path.Combine(dir, "app-update-coordinator.json");
        // Loaded before the timer starts, so the status properties show the previous run until the
        // first tick.
        LoadState();

        // The callback discards the task; TickAsync catches exceptions from the check itself.
        _timer = new Timer(
            _ => _ = TickAsync(),
            null,
            TimeSpan.FromSeconds(45),
            TimeSpan.FromHours(DefaultIntervalHours));
    }

    public static AppUpdateCoordinator EnsureStarted()
    {
        lock (Gate)
        {
            // Creates the instance only on the first call or after Dispose cleared it; later calls
            // return the same object without restarting its timer.
            _singleton ??= new AppUpdateCoordinator();
            return _singleton;
        }
    }

    public static AppUpdateCoordinator? Current
    {
        // Returns null before EnsureStarted has run or after disposal, and never creates an
        // instance.
        get { lock (Gate) return _singleton; }
    }

    /// <summary>Background check on the 2-hour cadence (never user-visible blocking).</summary>
    private async Task TickAsync()
    {
        // Exchange returns the previous value, so 1 means an earlier tick is still running, e.g. a
        // slow download overlapping the next period; this tick then leaves without touching
        // _inFlight.
        if (Interlocked.Exchange(ref _inFlight, 1) == 1)
            return;
        try
        {
            await CheckOnceAsync(AutoInstallEnabled()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is stored, not its message.
            LastError = ex.GetType().Name;
            LastStatus = "error";
            Persist();
        }
        finally
        {
            // Reset in finally so a failed check does not block all later ticks.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    /// <summary>
    /// Run one online manifest check. When <paramref name="autoInstall"/> is true and a
    /// newer version is available, downloads/verifies and hands off to the updater helper (UAC).
    /// Used by the 2-hour timer.
    /// </summary>
    public async Task CheckOnceAsync(bool autoInstall = false, CancellationToken ct = default)
    {
        // Marks the check as started and saves it before any network call, so an interrupted check
        // leaves "checking" in the state file.
        LastCheckUtc = DateTimeOffset.UtcNow;
        LastStatus = "checking";
        Persist();

        var client = new AppVersionClient();
        AppVersionInfo info;
        try
        {
            // Any exception here, including cancellation through ct, is reported as a network
            // failure rather than rethrown.
            info = await client.CheckAsync(ct: ct).ConfigureAwait(false);
        }
        catch
        {
            LastStatus = "cannot_check";
            LastError = "network";
            Persist();
            return;
        }

        if (!info.Reachable)
        {
            LastStatus = "cannot_check";
            LastError = "unreachable";
            Persist();
            return;
        }

        // Prefers the explicit update version and falls back to the latest version; target below
        // makes the same choice.
        LastOfferedVersion = !string.IsNullOrWhiteSpace(info.UpdateVersion)
            ? info.UpdateVersion
            : info.LatestVersion;

        // Either test alone counts as up to date, and this also clears a restart flag left by an
        // earlier launched install.
        if (client.IsStaleOrOlderThanCurrent(info) || !client.ShouldOfferUpdate(info))
        {
            LastStatus = "up_to_date";
            RestartRequired = false;
            LastError = null;
            Persist();
            return;
        }

        LastStatus = info.Mandatory ? "update_required" : "update_available";
        Persist();

        // Without auto-install or a signed offer, the status stays update_available or
        // update_required and nothing is downloaded.
        if (!autoInstall || !info.Signed)
            return;

        var (dl, path) = await AppUpdateInstaller.DownloadAndGateAsync(info, ct: ct).ConfigureAwait(false);
        if (!dl)
        {
            LastStatus = "download_failed";
            // On failure the installer puts a reason code in the path slot, e.g.
            // "sha256_mismatch", and that becomes the error.
            LastError = path;
            Persist();
            return;
        }

        var target = !string.IsNullOrWhiteSpace(info.UpdateVersion)
            ? info.UpdateVersion
            : info.LatestVersion;
        LastStatus = "waiting_uac";
        Persist();

        // path is non-null here because a successful gate returns the staged file path.
        if (!AppUpdateInstaller.StartSilentInstall(path!, targetVersion: target))
        {
            LastStatus = "uac_or_start_failed";
            LastError = "uac_or_start_failed";
            Persist();
            return;
        }

        // Cleared again only by a later up-to-date result.
        LastStatus = "install_launched";
        RestartRequired = true;
        LastError = null;
        Persist();
    }

    private static bool AutoInstallEnabled()
    {
        // The variable can only disable: "0" or "false" in any case turns auto-install off, while
        // any other value, or none, defers to the local setting, which defaults to true.
        var env = Environment.GetEnvironmentVariable("CYLETIX_APP_AUTO_INSTALL");
        if (string.Equals(env, "0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
            return false;
        return GuiLocalSettings.GetBool("app.auto_update", true);
    }

    /// <summary>
    /// Each property is restored only when its key exists, and timestamps that fail to parse stay
    /// null. A malformed file or a non-boolean restartRequired throws, which is swallowed and
    /// leaves the remaining properties as they were.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_statePath));
            var root = doc.RootElement;
            if (root.TryGetProperty("lastCheckUtc", out var lc) && DateTimeOffset.TryParse(lc.GetString(), out var lcd))
                LastCheckUtc = lcd;
            if (root.TryGetProperty("lastSuccessUtc", out var ls) && DateTimeOffset.TryParse(ls.GetString(), out var lsd))
                LastSuccessUtc = lsd;
            if (root.TryGetProperty("lastStatus", out var st))
                LastStatus = st.GetString();
            if (root.TryGetProperty("lastOffered", out var off))
                LastOfferedVersion = off.GetString();
            if (root.TryGetProperty("lastError", out var err))
                LastError = err.GetString();
            if (root.TryGetProperty("restartRequired", out var rr))
                RestartRequired = rr.GetBoolean();
        }
        catch { }
    }

    /// <summary>
    /// Overwrites the file with all status fields plus the running build's version as indented
    /// JSON. Timestamps use the round-trip "o" format that LoadState parses back, and write errors
    /// are swallowed.
    /// </summary>
    private void Persist()
    {
        try
        {
            var o = new
            {
                lastCheckUtc = LastCheckUtc?.ToString("o"),
                lastSuccessUtc = LastSuccessUtc?.ToString("o"),
                lastStatus = LastStatus,
                lastOffered = LastOfferedVersion,
                lastError = LastError,
                restartRequired = RestartRequired,
                version = AppBuildInfo.VersionNumeric
            };
            File.WriteAllText(_statePath,
                JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so a second call returns at once.
        _disposed = true;
        try { _timer.Dispose(); } catch { }
        lock (Gate)
        {
            // Clears the slot only if it still holds this instance, so disposing an old instance
            // cannot drop a newer one.
            if (ReferenceEquals(_singleton, this))
                _singleton = null;
        }
    }
}
