/*
 * Re-verifies the cached license entitlement with the license server and keeps the secure cache in
 * step with the answer. RecheckAsync first loads the cache and clears it when it is tampered or
 * legacy. It returns without a network call when there is no usable entitlement, its status is not
 * Active or Trial, or no full key is stored. Otherwise it posts the key and hardware ID, then
 * saves, leaves or clears the cache depending on the parsed status.
 */
namespace CyleTix.ModernUI.Engine;

using System.Net.Http;
using System.Text;
using System.Text.Json;

public static class LicenseManager
{
    public const string ProductCode = "total-security-enterprise";

    /// <summary>
    /// Ran is true whenever a check or a cache clear happened. Online is true only when the server
    /// returned a verdict other than ServerError.
    /// </summary>
    public sealed record RecheckResult(
        bool Ran,
        bool Online,
        LicenseStatus ServerStatus,
        bool CacheCleared
    );

    public static async Task<RecheckResult> RecheckAsync(
        string appVersion,
        string locale,
        HttpClient? http = null,
        CancellationToken ct = default
    )
    {
        var secure = SecureLicenseStore.LoadSecure();

        // A tampered or legacy cache is cleared and reported as Invalid without contacting the
        // server.
        if (
            secure.State is CacheLoadState.Tampered or CacheLoadState.Legacy
        )
        {
            SecureLicenseStore.Clear();
            try
            {
                ActivityLogProvider.Log(
                    "Warning",
                    "License",
                    "Activation cache cleared",
                    $"{secure.State}"
                );
            }
            catch
            {
                // best-effort activity log
            }
            return new RecheckResult(true, false, LicenseStatus.Invalid, CacheCleared: true);
        }

        // Any other load failure, or a missing entitlement, leaves nothing to verify.
        if (secure.State != CacheLoadState.Ok || secure.Entitlement == null)
            return new RecheckResult(
                false,
                false,
                LicenseStatus.NotActivated,
                CacheCleared: false
            );

        var status = secure.Entitlement.Status;
        // Inactive statuses are returned as stored, so only Active or Trial licenses are ever
        // rechecked online.
        if (status is not (LicenseStatus.Active or LicenseStatus.Trial))
            return new RecheckResult(
                false,
                false,
                secure.Entitlement.Status,
                CacheCleared: false
            );

        if (string.IsNullOrEmpty(secure.FullKey))
            return new RecheckResult(
                false,
                false,
                secure.Entitlement.Status,
                CacheCleared: false
            );

        var url = ServiceEndpoints.LicenseStatusUrl();

        // Only a client created here gets the 15-second timeout and is disposed in finally. A
        // caller's client is left open.
        bool ownHttp = http == null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        try
        {
            // The key and the product code are each sent under two field names.
            var req = new
            {
                key = secure.FullKey,
                licenseKey = secure.FullKey,
                productCode = ProductCode,
                product = ProductCode,
                hardwareId = HardwareId.Get(),
                appVersion,
                locale,
            };

            var json = JsonSerializer.Serialize(req);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var resp = await http.PostAsync(url, content, ct).ConfigureAwait(false);
            // The body is parsed whatever the HTTP status; ParseResponse decides the resulting
            // status and is given the cached masked key.
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            var entitlement = LicenseActivationClient.ParseResponse(
                body,
                secure.Entitlement.KeyMasked
            );

            status = entitlement.Status;
            if (status is LicenseStatus.Active or LicenseStatus.Trial)
            {
                // A fresh Active or Trial answer is saved with the current UTC time.
                SecureLicenseStore.SaveSecure(entitlement, secure.FullKey, DateTime.UtcNow);
                try
                {
                    ActivityLogProvider.Log(
                        "Info",
                        "License",
                        "Licence re-verified with server",
                        $"{entitlement.Status}"
                    );
                }
                catch
                {
                    // best-effort activity log
                }
                return new RecheckResult(true, true, entitlement.Status, CacheCleared: false);
            }

            // A server error leaves the cache untouched and counts as offline.
            if (entitlement.Status == LicenseStatus.ServerError)
                return new RecheckResult(
                    true,
                    false,
                    LicenseStatus.ServerError,
                    CacheCleared: false
                );

            // A device-limit answer is still cached rather than cleared.
            if (entitlement.Status == LicenseStatus.DeviceLimit)
            {
                SecureLicenseStore.SaveSecure(entitlement, secure.FullKey, DateTime.UtcNow);
                return new RecheckResult(true, true, entitlement.Status, CacheCleared: false);
            }

            // Any other status is a rejection, so the cached license is removed.
            SecureLicenseStore.Clear();
            try
            {
                ActivityLogProvider.Log(
                    "Warning",
                    "License",
                    "Licence rejected by server — cache cleared",
                    $"{entitlement.Status}"
                );
            }
            catch
            {
                // best-effort activity log
            }
            return new RecheckResult(true, true, entitlement.Status, CacheCleared: true);
        }
        catch
        {
            // Any exception, including a timeout or cancellation through ct, is treated as a
            // server error, and the cache is left as it was.
            return new RecheckResult(
                true,
                false,
                LicenseStatus.ServerError,
                CacheCleared: false
            );
        }
        finally
        {
            if (ownHttp)
                http.Dispose();
        }
    }
}
