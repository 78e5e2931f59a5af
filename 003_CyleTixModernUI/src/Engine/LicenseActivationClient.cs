/*
 * Registers a license key with the activation server and turns the reply into a
 * LicenseEntitlement. ActivateAsync posts the request as JSON and hands the response body to
 * ParseResponse. It logs only the masked key and a shortened hardware id, and saves the result
 * through LicenseStore only when it grants Active or Trial. ParseResponse maps the status text,
 * downgrades over-seat grants via SubscriptionPolicy.OverSeat, and turns any parse failure into a
 * ServerError entitlement.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Server contract (registration only): POST to the activation endpoint with
/// { license_key, product_id, app_version, hw_id, device_name, os_version, locale, customer_email, country_code, phone }.
/// Any transport failure or unreadable response yields a ServerError entitlement (cached grace applies).
/// </summary>
public sealed class LicenseActivationClient
{
    private readonly string _endpoint;

    /// <summary>
    /// An explicit endpoint wins; otherwise the resolver supplies it. With useResolver false the
    /// endpoint stays null, so IsConfigured is false and ActivateAsync returns NotActivated without
    /// any network call.
    /// </summary>
    public LicenseActivationClient(string? endpoint = null, bool useResolver = true) =>
        _endpoint = endpoint ?? (useResolver ? ServiceEndpoints.ActivationUrl(null) : (null!));

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_endpoint);

    public static LicenseEntitlement ParseResponse(string json, string keyMasked)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            // These local readers fall back to a default when a property is absent or has the
            // wrong JSON kind, so a partial response still yields an entitlement; a missing seat
            // count reads as 0.
            int GetInt(string k) => r.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) ? i : 0;
            bool GetBool(string k, bool def) => r.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : def;
            string GetStr(string k, string def) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? def) : def;

            // A missing or unrecognised status falls to ServerError; a status that is not a JSON
            // string makes GetString throw, which the outer catch also turns into ServerError.
            var raw = r.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
            var raw2 = raw.ToLowerInvariant();
            LicenseStatus status = raw2 switch
            {
                "active" => LicenseStatus.Active,
                "trial" => LicenseStatus.Trial,
                "expired" => LicenseStatus.Expired,
                "blocked" => LicenseStatus.Blocked,
                "invalid" => LicenseStatus.Invalid,
                "device_limit" => LicenseStatus.DeviceLimit,
                "product_not_allowed" => LicenseStatus.ProductNotAllowed,
                _ => LicenseStatus.ServerError,
            };
            DateTime? ExpiryUtc = null;
            if (r.TryGetProperty("expiry_date", out var e) && e.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(e.GetString(), out var parsed))
                ExpiryUtc = parsed.ToUniversalTime();

            // Without a parsable server_time the local clock is used instead.
            var srv = r.TryGetProperty("server_time", out var t) && t.ValueKind == JsonValueKind.String
                      && DateTime.TryParse(t.GetString(), out var p)
                      ? p.ToUniversalTime() : DateTime.UtcNow;

            // A server "active"/"trial" that is over its seat count is treated as DeviceLimit.
            if (status is LicenseStatus.Active or LicenseStatus.Trial &&
                SubscriptionPolicy.OverSeat(GetInt("seats_used"), GetInt("seats_total")))
                status = LicenseStatus.DeviceLimit;

            // Example: seats_used 4 and seats_total 3 turn "active" into DeviceLimit above, so ok
            // is false and both the update and scan flags end up false whatever the server sent.
            bool ok = status is LicenseStatus.Active or LicenseStatus.Trial;
            // CachedAtUtc is stamped with the local time of parsing; SubscriptionPolicy measures
            // offline grace from it.
            return new LicenseEntitlement(
                status, keyMasked, ExpiryUtc,
                GetInt("lifetime_days"), GetInt("seats_total"), GetInt("seats_used"),
                srv,
                ok && GetBool("update_allowed", true),
                ok && GetBool("scan_allowed", true),
                GetStr("renew_url", "https://www.av-vendor.example"),
                GetStr("support_url", "https://www.av-vendor.example"),
                DateTime.UtcNow);
        }
        catch { return LicenseEntitlement.ServerError(keyMasked); }
    }

    /// <summary>
    /// Example: "ABCDEFGHIJKL" becomes "ABCDE-•••••-•••••-•••••-HIJKL"; a null, blank or
    /// five-character key becomes only bullets.
    /// </summary>
    public static string MaskKey(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length <= 5) return "•••••";
        var head = key[..5];
        var tail = key.Length >= 5 ? key[^5..] : "•••••";
        return head + "-•••••-•••••-•••••-" + tail;
    }

    /// <summary>Host + path with any auth material stripped (never log query/secrets).</summary>
    public static string SafeHostPath(string url)
    {
        // A relative or malformed URL makes the Uri constructor throw, which yields a fixed
        // placeholder instead of the raw string.
        try { var u = new Uri(url); return u.Host + u.AbsolutePath; }
        catch { return "(endpoint)"; }
    }

    public async Task<LicenseEntitlement> ActivateAsync(ActivationRequest req, HttpClient? http = null, CancellationToken ct = default)
    {
        var masked = MaskKey(req.LicenseKey);
        if (!IsConfigured) return LicenseEntitlement.NotActivated();

        // Remember whether the client is created here so the finally block disposes only a client
        // this call owns, never one the caller passed in.
        bool ownHttp = http == null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var hostPath = SafeHostPath(_endpoint!);
        // Never log license_key or hw_id plainly — only masked/shortened.
        var hwShort = string.IsNullOrEmpty(req.HwId) ? "" : req.HwId[..Math.Min(8, req.HwId.Length)] + "…";
        try { ActivityLogProvider.Log("Info", "License", "Activation request → " + hostPath, "key " + masked + " · hw " + hwShort, 0L); } catch { }
        try
        {
            // JSON body sent explicitly (Content-Type pinned) so the server receives proper JSON.
            var bodyJson = JsonSerializer.Serialize(new
            {
                license_key = req.LicenseKey, product_id = req.ProductId, app_version = req.AppVersion,
                hw_id = req.HwId, device_name = req.DeviceName, os_version = req.OsVersion,
                locale = req.Locale, customer_email = req.CustomerEmail,
                country_code = req.CountryCode, phone = req.Phone,
            });
            using var content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");
            // Non-success HTTP codes do not throw here; the body is still parsed, so the server's
            // status field decides the outcome.
            using var resp = await http.PostAsync(_endpoint, content, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var ent = ParseResponse(json, masked);
            try { ActivityLogProvider.Log("Info", "License", $"Activation result {(int)resp.StatusCode} → {ent.Status}", hostPath + " · key " + masked, 0L); } catch { }

            // Only granting results are saved; a refusal or an error does not touch the stored
            // entitlement here.
            if (ent.Status is LicenseStatus.Active or LicenseStatus.Trial)
                LicenseStore.Save(ent);
            return ent;
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and cancellation all land here and become a ServerError
            // entitlement; logging is wrapped so a failing logger cannot change the result.
            try { ActivityLogProvider.Log("Warning", "License", "Activation call failed → " + hostPath, ex.GetType().Name, 0L); } catch { }
            return LicenseEntitlement.ServerError(masked);
        }
        finally
        {
            if (ownHttp) http.Dispose();
        }
    }
}
