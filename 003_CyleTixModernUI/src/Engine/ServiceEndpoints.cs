namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Resolves service URLs at RUNTIME (override → endpoints.json → environment → baked default)
/// so the endpoints are configurable without a rebuild.
/// </summary>
public static class ServiceEndpoints
{
    public const string DefaultActivationUrl = "https://licensing-portal.example/api/activate.php";
    public const string DefaultTrialUrl = "https://licensing-portal.example/api/trial.php";
    public const string DefaultAppVersionUrl = "https://licensing-portal.example/api/app-version.php";

    const string ActivationVar = "CYLETIX_ACTIVATION_URL";
    const string TrialVar = "CYLETIX_TRIAL_URL";
    const string AppVersionVar = "CYLETIX_APPVERSION_URL";

    public static string ActivationUrl(string? overrideUrl = null)
        => Resolve(overrideUrl, ActivationVar, "activation_url", DefaultActivationUrl);

    /// <summary>
    /// Version-facts endpoint. DERIVED by default from <see cref="ActivationUrl"/>
    /// (…/activate.php → …/app-version.php) so a single override of the activation URL moves
    /// the whole set. Explicit <see cref="ServiceEndpoints.FromConfigFile"/>/env/machine/user overrides win.
    /// </summary>
    public static string AppVersionUrl(string? overrideUrl = null)
    {
        // An empty baked default lets an unset explicit value fall through to the derivation from
        // the activation URL.
        var explicitUrl = Resolve(overrideUrl, AppVersionVar, "app_version_url", "");
        if (!string.IsNullOrWhiteSpace(explicitUrl)) return explicitUrl;
        // ActivationUrl is called without the caller's override, so a per-call override of the
        // activation URL does not move this endpoint.
        var activation = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(activation) &&
            activation.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
            return activation[..^"activate.php".Length] + "app-version.php";
        // This default is reached only when the activation URL does not end in activate.php.
        return DefaultAppVersionUrl;
    }

    /// <summary>Trial endpoint: DERIVED from <see cref="ActivationUrl"/> by replacing a trailing
    /// "activate.php" with "trial.php" when no explicit trial_url/env override is given.</summary>
    public static string TrialUrl(string? overrideUrl = null)
    {
        var explicitUrl = Resolve(overrideUrl, TrialVar, "trial_url", "");
        if (!string.IsNullOrWhiteSpace(explicitUrl)) return explicitUrl;
        var activation = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(activation) &&
            activation.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
            return activation[..^"activate.php".Length] + "trial.php";
        return DefaultTrialUrl;
    }

    /// <summary>
    /// License-status endpoint. Explicit <c>license_status_url</c> (endpoints.json) / env override
    /// wins; otherwise it is DERIVED from <see cref="ActivationUrl"/> by replacing a trailing
    /// <c>activate.php</c> with <c>license-status.php</c> (the same derivation the trial endpoint uses).
    /// </summary>
    public static string LicenseStatusUrl(string? overrideUrl = null)
    {
        const string StatusVar = "CYLETIX_LICENSE_STATUS_URL";
        var explicitUrl = Resolve(overrideUrl, StatusVar, "license_status_url", "");
        if (!string.IsNullOrWhiteSpace(explicitUrl)) return explicitUrl;
        var activation = ActivationUrl();
        if (!string.IsNullOrWhiteSpace(activation) &&
            activation.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase))
            return activation[..^"activate.php".Length] + "license-status.php";
        return "https://licensing-portal.example/api/license-status.php";   // baked default == activate.php's sibling
    }

    static string Resolve(string? overrideUrl, string envVar, string jsonKey, string bakedDefault)
    {
        // A per-call override beats everything, including endpoints.json.
        if (!string.IsNullOrWhiteSpace(overrideUrl)) return overrideUrl;
        // Packaged config file is HIGHEST priority (alongside the install dir, else the data dir);
        // an endpoints.json next to the executable wins over env.
        var fromFile = FromConfigFile(jsonKey);
        if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile;
        // The process environment is read first, then the Machine and User registry scopes, so a
        // value set after launch is still found without a restart.
        var env = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var machine = TryGet(envVar, EnvironmentVariableTarget.Machine);
        if (!string.IsNullOrWhiteSpace(machine)) return machine;
        var user = TryGet(envVar, EnvironmentVariableTarget.User);
        if (!string.IsNullOrWhiteSpace(user)) return user;
        return bakedDefault;
    }

    static string? TryGet(string name, EnvironmentVariableTarget target)
    {
        try { return Environment.GetEnvironmentVariable(name, target); } catch { return null; }
    }

    /// <summary>endpoints.json next to the exe → data directory fallback.</summary>
    static string? FromConfigFile(string jsonKey)
    {
        // The install directory is checked before the data directory. An unreadable file or a
        // non-string value in either is skipped, not treated as fatal.
        foreach (var dir in new[] { AppContext.BaseDirectory, AppPaths.DataDir })
        {
            try
            {
                var p = System.IO.Path.Combine(dir, "endpoints.json");
                if (!System.IO.File.Exists(p)) continue;
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(p));
                if (doc.RootElement.TryGetProperty(jsonKey, out var el) &&
                    el.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var v = el.GetString();
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { /* fall through */ }
        }
        return null;
    }
}
