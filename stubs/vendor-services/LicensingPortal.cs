// STAND-IN for the vendor's licensing/activation portal (.../api/activate.php and its siblings trial.php,
// license-status.php, account-device-auth.php, account-subscriptions.php, account-protect-device.php,
// account-device-mode.php, app-version.php). It ALWAYS REFUSES: no key, trial, sign-in or device is ever
// granted here, so every licence path of the GUI ends at its own refusal. app-version.php reports the
// release the update stand-in holds. Point the GUI at it with CYLETIX_ACTIVATION_URL (the others derive).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CyleTix.VendorServices;

public sealed class LicensingPortal(string pathBase, UpdateServer updates) : IRoute
{
    // First contact per hardware id, so the refused trial reports a stable first_seen.
    readonly ConcurrentDictionary<string, DateTimeOffset> _firstSeen = new();

    public string ActivationPath => pathBase + "/api/activate.php";

    public Reply? Answer(string method, string path, string query, string body)
    {
        if (!path.StartsWith(pathBase + "/api/", StringComparison.Ordinal)) return null;
        var name = path[(pathBase.Length + "/api/".Length)..];
        if (name == "app-version.php")
            return method == "GET" ? AppVersion(query) : null;
        if (method != "POST") return null;
        var request = Listener.Object(body);
        var now = DateTimeOffset.UtcNow.ToString("O");
        switch (name)
        {
            case "activate.php":
                if (Listener.Str(request, "license_key").Trim().Length == 0 || Listener.Str(request, "hw_id").Length == 0)
                    return Reply.Json(new JsonObject { ["status"] = "invalid", ["error"] = "license_key_or_hw_id_missing", ["server_time"] = now }, 400);
                return Reply.Json(Refused("invalid", now));
            case "license-status.php":
                return Reply.Json(Refused(Listener.Str(request, "key").Length == 0 ? "invalid" : "blocked", now));
            case "trial.php":
                var hw = Listener.Str(request, "hw_id");
                if (hw.Length == 0) return Reply.Json(new JsonObject { ["status"] = "invalid", ["error"] = "hw_id_missing" }, 400);
                var first = _firstSeen.GetOrAdd(hw, DateTimeOffset.UtcNow).ToString("O");
                // A trial is never granted: it expires the moment the device is first seen.
                return Reply.Json(new JsonObject { ["status"] = "expired", ["first_seen"] = first, ["expiry"] = first, ["server_time"] = now, ["days_remaining"] = 0 });
            case "account-device-auth.php":
                if (Listener.Str(request, "email").Length == 0 || Listener.Str(request, "password").Length == 0)
                    return Reply.Json(new JsonObject { ["ok"] = false, ["error"] = "account_incomplete" }, 400);
                return Reply.Json(new JsonObject { ["ok"] = false, ["error"] = "invalid_credentials" }, 401);
            case "account-subscriptions.php":
            case "account-device-mode.php":
                // No sign-in ever succeeds, so no token is valid.
                return Reply.Json(new JsonObject { ["ok"] = false, ["error"] = "invalid_token" }, 401);
            case "account-protect-device.php":
                var refused = Refused("invalid", now);
                refused["error"] = "invalid_token";
                return Reply.Json(refused, 401);
            default:
                return null;
        }
    }

    static JsonObject Refused(string status, string now) => new()
    {
        ["status"] = status, ["server_time"] = now, ["lifetime_days"] = 0, ["seats_total"] = 0, ["seats_used"] = 0,
        ["update_allowed"] = false, ["scan_allowed"] = false,
    };

    Reply AppVersion(string query)
    {
        var release = updates.Release;
        if (release == null) return Reply.Json(new JsonObject { ["error"] = "no_release" }, 404);
        var current = System.Web.HttpUtility.ParseQueryString(query)["current"] ?? "";
        var info = new JsonObject
        {
            ["latest_version"] = release.Version, ["update_version"] = release.Version, ["display_version"] = release.Version,
            ["build_number"] = int.TryParse(release.Version.Split('.')[^1], out var build) ? build : 0,
            ["channel"] = "stable", ["setup_url"] = release.SetupUrl, ["setup_sha256"] = release.Sha256,
            ["setup_size_bytes"] = release.Size, ["release_date"] = release.Date, ["min_supported_version"] = "",
            ["mandatory_update"] = false, ["update_available"] = UpdateServer.IsNewer(release.Version, current),
            ["signed"] = true, ["notes"] = release.Notes,
        };
        return Reply.Json(info);
    }
}
