/*
 * Posts a device's hw_id, product id, app version and locale as JSON to a trial endpoint and turns
 * the reply into a ServerTrial. The endpoint comes from the constructor argument or, when none is
 * given and resolving is allowed, from ServiceEndpoints.TrialUrl(). With no usable endpoint,
 * FetchAsync returns a failed result without sending anything. Network errors, bodies that aren't
 * JSON and unknown statuses all end in Ok=false with default dates instead of an exception.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleTix.ModernUI.Engine;

// Server handshake for the 30-day Enterprise trial: posts the device to the trial endpoint
// and parses the server's response.
public readonly record struct ServerTrial(bool Ok, bool Active, DateTime FirstSeenUtc,
    DateTime ExpiryUtc, DateTime ServerNowUtc, int DaysRemaining);

public sealed class TrialClient
{
    private readonly string? _endpoint;

    public TrialClient(string? endpoint = null, bool useResolver = true)
    {
        _endpoint = endpoint ?? (useResolver ? ServiceEndpoints.TrialUrl() : null);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_endpoint);

    public static ServerTrial Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing, non-string or unparseable date fields come back as DateTime.MinValue, which
            // callers read as "absent". Parsed values are converted to UTC.
            DateTime Dt(string n) => root.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
                && DateTime.TryParse(p.GetString(), out var d) ? d.ToUniversalTime() : DateTime.MinValue;
            var status = root.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
            // Only "active" or "expired" count as an answer. Anything else, including a missing
            // status, gives Ok=false.
            if (status != "active" && status != "expired")
                return new ServerTrial(false, false, default, default, default, 0);
            // days_remaining falls back to 0 when it is missing or not an Int32.
            int days = root.TryGetProperty("days_remaining", out var d2) && d2.TryGetInt32(out var di) ? di : 0;
            return new ServerTrial(true, status == "active", Dt("first_seen"), Dt("expiry"), Dt("server_time"), days);
        }
        catch { return new ServerTrial(false, false, default, default, default, 0); }
    }

    public async Task<ServerTrial> FetchAsync(string hwId, string productId, string appVersion,
        string locale, HttpClient? http = null, CancellationToken ct = default)
    {
        if (!IsConfigured) return new ServerTrial(false, false, default, default, default, 0);
        // A caller-supplied HttpClient stays open. Only one created here, with a 15 s timeout, is
        // disposed in finally.
        bool ownHttp = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                hw_id = hwId, product_id = productId, app_version = appVersion, locale,
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(_endpoint, content, ct).ConfigureAwait(false);
            // The HTTP status code isn't checked, so the body alone decides the result. An error
            // reply that isn't valid JSON fails in Parse.
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(json);
        }
        catch { return new ServerTrial(false, false, default, default, default, 0); }
        finally { if (ownHttp) http.Dispose(); }
    }
}
