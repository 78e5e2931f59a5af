/*
 * Signs a user in to an account web API, lists their subscriptions, binds one purchase to this
 * device and switches its activation mode, turning every network failure into a result value
 * instead of an exception. SignInAsync posts the credentials and maps the reply to an error code.
 * If the reply is good, it reuses the new token and the same HttpClient to fetch subscriptions,
 * and it succeeds only when both calls do. That token then feeds ProtectDeviceAsync, which saves
 * the licence locally on success, and SwitchActivationModeAsync, which can fall back to the stored
 * licence key. All endpoint URLs come from one base computed in the constructor.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Engine;

/// <summary>Signs in with website email + password, returns subscriptions plus Protect and mode actions.</summary>
public sealed class AccountSignInActivationClient
{
    /// <summary>
    /// Set once in the constructor, so every call on an instance targets the same API directory.
    /// </summary>
    private readonly string _authUrl;
    private readonly string _subsUrl;
    private readonly string _protectUrl;

    public AccountSignInActivationClient(bool useResolver = true)
    {
        // With useResolver false, the fixed address is used and no resolver is consulted.
        var baseUrl = useResolver
            ? ServiceEndpoints.ActivationUrl(null)
            : "https://activation.example/api/activate.php";
        // Trims the trailing script name (matched case-insensitively) to get the API directory,
        // e.g. ".../api/activate.php" becomes ".../api/". A resolved URL with any other ending is
        // replaced by the fixed directory.
        var apiBase = baseUrl.EndsWith("activate.php", StringComparison.OrdinalIgnoreCase)
            ? baseUrl[..^"activate.php".Length]
            : "https://activation.example/api/";
        _authUrl = apiBase + "account-device-auth.php";
        _subsUrl = apiBase + "account-subscriptions.php";
        _protectUrl = apiBase + "account-protect-device.php";
    }

    /// <summary>
    /// SwitchActivationModeAsync also derives its mode endpoint from this URL.
    /// </summary>
    public string AuthUrl => _authUrl;

    public async Task<SignInResult> SignInAsync(
        string email,
        string password,
        string hwId,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // Records whether this call created the client, so the finally block disposes only a
        // client it owns.
        bool own = http == null;
        // An HttpClient timeout surfaces as TaskCanceledException, which is reported below as
        // SERVER_UNAVAILABLE.
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            // The email is trimmed but the password is sent exactly as typed.
            var body = JsonSerializer.Serialize(new
            {
                email = email.Trim(),
                password,
                hw_id = hwId,
            });

            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(_authUrl, content, ct).ConfigureAwait(false);
            // The body is read whatever the status, because error replies carry an "error" field
            // used below.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            int status = (int)resp.StatusCode;

            string? apiErr = null;
            JsonElement root = default;
            bool rootOk = false;
            try
            {
                // An empty or whitespace body parses as "{}", so it counts as JSON with no fields;
                // only a non-JSON body leaves rootOk false.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
                // Clone is required because doc is disposed at the end of this block, and root is
                // read long after.
                root = doc.RootElement.Clone();
                rootOk = true;
                // Only a string "error" value is used; any other type leaves apiErr null.
                if (root.TryGetProperty("error", out var ee) && ee.ValueKind == JsonValueKind.String)
                    apiErr = ee.GetString();
            }
            catch
            {
                /* non-JSON body */
            }

            // The order of these checks matters: a 503 with a non-JSON body gives
            // SERVER_UNAVAILABLE rather than API_CONTRACT_ERROR, because the status tests run
            // before the rootOk test.
            if (status == 429 || string.Equals(apiErr, "rate_limit", StringComparison.OrdinalIgnoreCase))
                return new SignInResult(false, null, "RATE_LIMITED", Array.Empty<SubscriptionOption>(), status, 0);

            if (status == 0)
                return new SignInResult(false, null, "NETWORK_OFFLINE", Array.Empty<SubscriptionOption>(), status, 0);

            if (status >= 500 || string.Equals(apiErr, "server_unavailable", StringComparison.OrdinalIgnoreCase))
                return new SignInResult(false, null, "SERVER_UNAVAILABLE", Array.Empty<SubscriptionOption>(), status, 0);

            if (!rootOk)
                return new SignInResult(false, null, "API_CONTRACT_ERROR", Array.Empty<SubscriptionOption>(), status, 0);

            // The server's account_incomplete maps to ACCOUNT_NOT_FOUND, which UserMessageForError
            // shows with the incomplete-account text.
            if (string.Equals(apiErr, "account_incomplete", StringComparison.OrdinalIgnoreCase))
                return new SignInResult(false, null, "ACCOUNT_NOT_FOUND", Array.Empty<SubscriptionOption>(), status, 0);

            if (status == 401 || string.Equals(apiErr, "invalid_credentials", StringComparison.OrdinalIgnoreCase))
                return new SignInResult(false, null, "AUTH_INVALID_CREDENTIALS", Array.Empty<SubscriptionOption>(), status, 0);

            // Any other non-2xx reply, or one whose "ok" is missing or not literally true, is
            // reported as bad credentials; e.g. 403 with {"error":"x"} gives
            // AUTH_INVALID_CREDENTIALS.
            if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True)
                return new SignInResult(false, null, "AUTH_INVALID_CREDENTIALS", Array.Empty<SubscriptionOption>(), status, 0);

            // A non-string token makes GetString throw, and the generic catch then returns
            // UNKNOWN.
            var token = root.TryGetProperty("token", out var tokEl) ? tokEl.GetString() : null;
            if (string.IsNullOrEmpty(token))
                return new SignInResult(false, null, "API_CONTRACT_ERROR", Array.Empty<SubscriptionOption>(), status, 0);

            int expiresIn = 0;
            if (root.TryGetProperty("expires_in", out var exEl) && exEl.TryGetInt32(out var exSec))
                expiresIn = exSec;
            // A missing expires_in stays 0 and is rejected, as is any lifetime under a minute: 30
            // fails and 3600 passes.
            if (expiresIn < 60)
                return new SignInResult(false, null, "API_CONTRACT_ERROR", Array.Empty<SubscriptionOption>(), status, 0);

            // The same client and hardware id are reused, so the subscription request goes out
            // with no new connection setup.
            var subs = await ListSubscriptionsCoreAsync(token!, http, ct, hwId: hwId).ConfigureAwait(false);
            // A 401 here means the token just issued was refused by the subscriptions endpoint.
            if (subs.HttpStatus == 401)
                return new SignInResult(false, null, "SESSION_EXPIRED", Array.Empty<SubscriptionOption>(), 401, 0);
            // ContractValid is false when the subscriptions array is missing, the status is
            // non-2xx, or the request threw; the reported status then comes from that request.
            if (!subs.ContractValid)
                return new SignInResult(false, null, "API_CONTRACT_ERROR", Array.Empty<SubscriptionOption>(), subs.HttpStatus, 0);

            // Success can carry an empty subscription list when the account has none.
            return new SignInResult(true, token, null, subs.Items, status, expiresIn);
        }
        catch (HttpRequestException)
        {
            // Exception paths leave HttpStatus null and ExpiresInSeconds 0.
            return new SignInResult(false, null, "NETWORK_OFFLINE", Array.Empty<SubscriptionOption>());
        }
        catch (TaskCanceledException)
        {
            // Cancellation through ct lands here too, so it is reported like a timeout.
            return new SignInResult(false, null, "SERVER_UNAVAILABLE", Array.Empty<SubscriptionOption>());
        }
        catch
        {
            return new SignInResult(false, null, "UNKNOWN", Array.Empty<SubscriptionOption>());
        }
        finally
        {
            // A caller-supplied client stays open for further calls.
            if (own) http.Dispose();
        }
    }

    /// <summary>
    /// Drops the status and contract flag, so callers cannot tell a failed request from an account
    /// with no subscriptions.
    /// </summary>
    public async Task<IReadOnlyList<SubscriptionOption>> ListSubscriptionsAsync(
        string token,
        HttpClient? http = null,
        CancellationToken ct = default,
        string? hwId = null)
    {
        var r = await ListSubscriptionsCoreAsync(token, http, ct, hwId).ConfigureAwait(false);
        return r.Items;
    }

    private async Task<SubscriptionListResult> ListSubscriptionsCoreAsync(
        string token,
        HttpClient? http = null,
        CancellationToken ct = default,
        string? hwId = null)
    {
        bool own = http == null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            // When hwId is null, the current machine's id from HardwareId.Get() is sent.
            var body = JsonSerializer.Serialize(new { token, hw_id = hwId ?? HardwareId.Get() });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(_subsUrl, content, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Parse throws on an empty or non-JSON body; the catch below turns that into status 0
            // and an invalid contract.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON error reply without the array keeps its real status, e.g. 401, which
            // SignInAsync turns into SESSION_EXPIRED.
            if (!root.TryGetProperty("subscriptions", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new SubscriptionListResult(Array.Empty<SubscriptionOption>(), (int)resp.StatusCode, false);
            var items = new List<SubscriptionOption>();
            foreach (var e in arr.EnumerateArray())
            {
                // A subscription already bound to this device is always protectable, even when
                // can_protect is false or absent.
                var thisBound = e.TryGetProperty("this_device_bound", out var thisDev) &&
                                thisDev.ValueKind == JsonValueKind.True;
                var canProtect = false;
                if (e.TryGetProperty("can_protect", out var cp) && cp.ValueKind == JsonValueKind.True)
                    canProtect = true;
                else if (thisBound)
                    canProtect = true;
                // Missing or mistyped string fields fall back to defaults; purchase id and seat
                // counts default to 0 when absent.
                items.Add(new SubscriptionOption(
                    e.TryGetProperty("purchase_id", out var pid) && pid.TryGetInt32(out var pi) ? pi : 0,
                    GetStr(e, "product", "CyleTix Total Security"),
                    GetStr(e, "plan", "1 PC · 1 Year"),
                    GetStr(e, "status", ""),
                    GetStr(e, "expiry", ""),
                    GetInt(e, "seats_used"),
                    GetInt(e, "seats_total"),
                    GetStr(e, "key_masked", "•••••"),
                    canProtect,
                    thisBound));
            }
            // Items are returned even on a non-2xx reply that has an array, but ContractValid is
            // then false.
            return new SubscriptionListResult(items, (int)resp.StatusCode, resp.IsSuccessStatusCode);
        }
        catch
        {
            return new SubscriptionListResult(
                Array.Empty<SubscriptionOption>(),
                0,
                false);
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    public async Task<LicenseEntitlement> ProtectDeviceAsync(
        string token,
        int purchaseId,
        string hwId,
        string deviceName,
        string osVersion,
        bool confirmProtect,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // Without explicit confirmation, no request is sent and nothing is saved.
        if (!confirmProtect)
            return LicenseEntitlement.NotActivated();

        bool own = http == null;
        // This call allows 25 seconds, longer than the 20 used by the other requests.
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                token,
                purchase_id = purchaseId,
                hw_id = hwId,
                device_name = deviceName,
                os_version = osVersion,
                action = "protect_this_device",
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(_protectUrl, content, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The full key is taken only when license_key is a JSON string.
            var fullKey = root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.String
                ? lk.GetString()
                : null;
            // The masked key comes from masking the full key, else the server's key_masked, else a
            // placeholder.
            var keyMasked = string.IsNullOrEmpty(fullKey)
                ? (root.TryGetProperty("key_masked", out var kk) ? kk.GetString() ?? "•••••" : "•••••")
                : LicenseActivationClient.MaskKey(fullKey!);

            var entitlement = LicenseActivationClient.ParseResponse(json, keyMasked);
            // The licence is stored locally only when it is Active or Trial and the server
            // returned the full key. A masked-only reply is never saved.
            if (entitlement.Status is LicenseStatus.Active or LicenseStatus.Trial && !string.IsNullOrEmpty(fullKey))
                LicenseStore.Save(entitlement, fullKey!, DateTime.UtcNow);

            return entitlement;
        }
        catch
        {
            // Network errors, cancellation and unparsable replies all give a server-error
            // entitlement, and no licence is saved.
            return LicenseEntitlement.ServerError("•••••");
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    public async Task<(bool ok, string mode, string message)> SwitchActivationModeAsync(
        string token,
        int purchaseId,
        string hwId,
        bool offline,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        bool own = http == null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            // The API lives next to the account endpoints; mode switch has its own file.
            var modeUrl = _authUrl.Replace("account-device-auth.php", "account-device-mode.php",
                StringComparison.OrdinalIgnoreCase);

            // Second credential: the licence key held in the secure store, if it loads cleanly.
            string? licenseKey = null;
            try
            {
                var secure = SecureLicenseStore.LoadSecure();
                if (secure.State == CacheLoadState.Ok && !string.IsNullOrEmpty(secure.FullKey))
                    licenseKey = secure.FullKey;
            }
            catch { /* unavailable secure store is not treated as an entitlement */ }

            // Sends one mode request with whichever credential is passed, and reads ok, mode and
            // message from the reply, filling in defaults for missing fields.
            async Task<(bool, string, string)> Send(string? tok, string? key)
            {
                // A dictionary lets blank credentials be left out of the JSON rather than sent as
                // null.
                var payload = new Dictionary<string, object?>
                {
                    ["purchase_id"] = purchaseId,
                    ["hw_id"] = hwId,
                    ["mode"] = offline ? "OFFLINE" : "ONLINE",
                };
                if (!string.IsNullOrWhiteSpace(tok)) payload["token"] = tok;
                if (!string.IsNullOrWhiteSpace(key)) payload["license_key"] = key;
                var body = JsonSerializer.Serialize(payload);
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(modeUrl, content, ct).ConfigureAwait(false);
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var ok = root.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.True;
                // When activation_mode is absent, the requested mode is echoed back, e.g.
                // "OFFLINE_ACTIVE" for offline, even if ok is false.
                var mode = GetStr(root, "activation_mode", offline ? "OFFLINE_ACTIVE" : "ONLINE_ACTIVE");
                // A string "note" wins; otherwise success gives "ok" and failure gives the "error"
                // text or "mode_failed". Example: {"ok":false,"error":"token_expired"} gives
                // "token_expired".
                var msg = GetStr(root, "note", ok ? "ok" : GetStr(root, "error", "mode_failed"));
                // The message is empty only when the server sent an empty string, and a 401 then
                // reads as invalid_token.
                if (!ok && string.IsNullOrEmpty(msg) && resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    msg = "invalid_token";
                return (ok, mode, msg);
            }

            // Attempt 1: account device session token (same token the Protect flow used).
            if (!string.IsNullOrWhiteSpace(token))
            {
                var first = await Send(token, null).ConfigureAwait(false);
                if (first.Item1) return first;
                // Retry with the licence key only when the failure is about the token.
                bool tokenProblem = first.Item3.Contains("token", StringComparison.OrdinalIgnoreCase)
                                 || first.Item3.Contains("expired", StringComparison.OrdinalIgnoreCase);
                // "invalid_token" or "token_expired" triggers one retry with the key, but
                // "mode_failed" does not; with no stored key the first reply is returned.
                if (tokenProblem && !string.IsNullOrEmpty(licenseKey))
                {
                    var fb = await Send(null, licenseKey).ConfigureAwait(false);
                    // The fallback reply is returned as it is, even if it fails too.
                    return fb;
                }
                return first;
            }

            // No account token — use the licence key when one is stored.
            if (!string.IsNullOrEmpty(licenseKey))
                return await Send(null, licenseKey).ConfigureAwait(false);
            // Without either credential, no request is made.
            return (false, "", "invalid_token");
        }
        catch
        {
            // A JSON parse error inside Send also ends up here.
            return (false, "", "server_error");
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    /// <summary>
    /// Ok is true only together with a non-null Token; HttpStatus is null on exception paths.
    /// </summary>
    public sealed record SignInResult(
        bool Ok,
        string? Token,
        string? ErrorCode,
        IReadOnlyList<SubscriptionOption> Subscriptions,
        int? HttpStatus = null,
        int ExpiresInSeconds = 0);

    /// <summary>
    /// A purchase id of 0 means the reply had no integer purchase_id.
    /// </summary>
    public sealed record SubscriptionOption(
        int PurchaseId,
        string Product,
        string Plan,
        string Status,
        string Expiry,
        int SeatsUsed,
        int SeatsTotal,
        string KeyMasked,
        bool CanProtect,
        bool ThisDeviceBound = false);

    /// <summary>
    /// ContractValid carries the reply's validity to SignInAsync, which the public list method
    /// hides.
    /// </summary>
    private sealed record SubscriptionListResult(
        IReadOnlyList<SubscriptionOption> Items,
        int HttpStatus,
        bool ContractValid);

    /// <summary>
    /// Codes without an entry, such as UNKNOWN, fall through to the generic failure text.
    /// </summary>
    public static string UserMessageForError(string code) => code switch
    {
        "AUTH_INVALID_CREDENTIALS" => L.T("about.signin.err.credentials"),
        "NETWORK_OFFLINE" => L.T("about.signin.err.network"),
        "SERVER_UNAVAILABLE" => L.T("about.signin.err.server"),
        "TLS_ERROR" => L.T("about.signin.err.tls"),
        "ACCOUNT_DISABLED" => L.T("about.signin.err.disabled"),
        "ACCOUNT_NOT_FOUND" => L.T("about.signin.err.incomplete"),
        "RATE_LIMITED" => L.T("about.signin.err.rate"),
        "API_CONTRACT_ERROR" => L.T("about.signin.err.contract"),
        "SESSION_EXPIRED" => L.T("about.signin.need_session"),
        _ => L.T("about.signin.failed"),
    };

    /// <summary>
    /// A missing field, a non-string value or JSON null yields the default.
    /// </summary>
    private static string GetStr(JsonElement e, string n, string def) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;

    /// <summary>
    /// Yields 0 when the field is absent or its number does not fit an Int32.
    /// </summary>
    private static int GetInt(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : 0;
}
