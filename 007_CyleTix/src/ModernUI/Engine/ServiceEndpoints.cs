/*
 * Chooses the licensing and update server addresses. Each public method runs Resolve, which takes
 * the first non-blank value from the caller's override, an endpoints.json key, the process
 * environment variable, and then the machine and user environment variables. ActivationUrl falls
 * back to a built-in address. The other three first derive a sibling address by swapping the
 * trailing activate.php of the resolved activation address, and use their own built-in address
 * only when that suffix is absent.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

public static class ServiceEndpoints
{
    public const string DefaultActivationUrl = "https://licensing.example/api/activate.php";
    public const string DefaultTrialUrl = "https://licensing.example/api/trial.php";
    public const string DefaultAppVersionUrl = "https://licensing.example/api/app-version.php";

    private const string ActivationVar = "CYLETIX_ACTIVATION_URL";
    private const string TrialVar = "CYLETIX_TRIAL_URL";
    private const string AppVersionVar = "CYLETIX_APPVERSION_URL";

    public static string ActivationUrl(string? overrideUrl = null)
        => Resolve(overrideUrl, ActivationVar, "activation_url", DefaultActivationUrl);

    /// <summary>
    /// The installer/updater server URL. Same precedence as ActivationUrl.
    /// Falls back to deriving it from the activation endpoint
    /// (…/api/app-version.php next to …/api/activate.php), then the baked default.
    /// </summary>
    public static string AppVersionUrl(string? overrideUrl = null)
    {
        // An empty default lets a blank result mean nothing was configured, so derivation can
        // follow.
        var resolved = Resolve(overrideUrl, AppVersionVar, "app_version_url", "");
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        // ActivationUrl is called without an override, so an override passed to this method never
        // shapes the derived value.
        var act = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(act) && act.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
        {
            // Slicing drops the last twelve characters. For example, a prefix ending in
            // /api/activate.php becomes the same prefix ending in /api/app-version.php, and the
            // suffix test ignores case.
            return act[..^"activate.php".Length] + "app-version.php";
        }
        return DefaultAppVersionUrl;
    }

    /// <summary>
    /// Server-side trial-claim endpoint. Derived beside activate.php like
    /// AppVersionUrl, then the baked default.
    /// </summary>
    public static string TrialUrl(string? overrideUrl = null)
    {
        var resolved = Resolve(overrideUrl, TrialVar, "trial_url", "");
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        var act = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(act) && act.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
        {
            return act[..^"activate.php".Length] + "trial.php";
        }
        return DefaultTrialUrl;
    }

    /// <summary>
    /// Server-side license status endpoint.
    /// Derived beside activate.php like AppVersionUrl.
    /// </summary>
    public static string LicenseStatusUrl(string? overrideUrl = null)
    {
        // Unlike the other endpoints, this one's variable name and fallback address are written
        // inline rather than kept as constants.
        var resolved = Resolve(overrideUrl, "CYLETIX_LICENSE_STATUS_URL", "license_status_url", "");
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        var act = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(act) && act.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
        {
            return act[..^"activate.php".Length] + "license-status.php";
        }
        return "https://licensing.example/api/license-status.php";
    }

    private static string Resolve(string? overrideUrl, string envVar, string jsonKey, string bakedDefault)
    {
        // An endpoints.json value outranks every environment variable, and the process environment
        // is checked before the machine and user stores.
        if (!string.IsNullOrWhiteSpace(overrideUrl)) return overrideUrl;

        var fromConfig = FromConfigFile(jsonKey);
        if (!string.IsNullOrWhiteSpace(fromConfig)) return fromConfig;

        var fromEnv = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;

        // Machine and user lookups go through TryGet, so a failure reading those stores counts as
        // unset instead of throwing.
        var fromMachine = TryGet(envVar, EnvironmentVariableTarget.Machine);
        if (!string.IsNullOrWhiteSpace(fromMachine)) return fromMachine!;

        var fromUser = TryGet(envVar, EnvironmentVariableTarget.User);
        if (!string.IsNullOrWhiteSpace(fromUser)) return fromUser!;

        return bakedDefault;
    }

    private static string? TryGet(string name, EnvironmentVariableTarget target)
    {
        try { return Environment.GetEnvironmentVariable(name, target); }
        catch { return null; }
    }

    /// <summary>Reads <c>endpoints.json</c> from the install dir and the data dir.</summary>
    private static string? FromConfigFile(string jsonKey)
    {
        // The install directory is searched before the data directory, so a file beside the
        // executable wins. DataDir may itself come from CYLETIX_DATA_DIR.
        foreach (var dir in new[] { AppContext.BaseDirectory, AppPaths.DataDir })
        {
            try
            {
                var file = Path.Combine(dir, "endpoints.json");
                // Missing files, unreadable or malformed JSON, non-string values and blank strings
                // are all skipped, and the next directory is tried.
                if (!File.Exists(file)) continue;

                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.TryGetProperty(jsonKey, out var el)
                    && el.ValueKind == JsonValueKind.String)
                {
                    var value = el.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch { /* keep looking */ }
        }
        return null;
    }
}
