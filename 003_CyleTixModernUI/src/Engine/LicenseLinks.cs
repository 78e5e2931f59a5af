/*
 * Builds the license web links and opens them with the shell. The manage portal link is checked
 * and reduced to a bare path before use.
 */
namespace CyleTix.ModernUI.Engine;

using System.Diagnostics;

/// <summary>
/// External URLs for the license UI. Configurable via environment variables so
/// a staging / production / white-label build can override without a code change.
/// </summary>
public static class LicenseLinks
{
    public static string BuyUrl =>
        Env("CYLETIX_BUY_URL", "https://cyletix.example/buy");

    public static string ManageUrl =>
        NormalizePortal(Env("CYLETIX_MANAGE_URL", "https://cyletix.example/account"));

    public static string ForgotPasswordUrl =>
        Env("CYLETIX_FORGOT_PASSWORD_URL", "https://cyletix.example/forgot-password");

    /// <summary>
    /// ManageUrl never keeps a query or a trailing slash, so appending the query directly gives a
    /// well-formed link.
    /// </summary>
    public static string ManageDevicesUrl => ManageUrl + "?view=devices";

    /// <summary>Allow only a safe web portal origin; old/dev my.* values fall back.</summary>
    private static string NormalizePortal(string? url)
    {
        try
        {
            var u = (url ?? "").Trim();
            if (u.Length == 0)
                return "https://cyletix.example/account";
            // Relative, non-HTTPS or unparsable values fall back to the default portal, as does
            // the host checked below.
            if (!Uri.TryCreate(u, UriKind.Absolute, out var parsed) ||
                parsed.Scheme != Uri.UriSchemeHttps)
                return "https://cyletix.example/account";
            if (parsed.Host.Equals("my.cyletix.example", StringComparison.OrdinalIgnoreCase))
                return "https://cyletix.example/account";
            // The query and fragment are dropped and a trailing slash is trimmed, so a value
            // ending in /acct/?a=1 becomes one ending in /acct.
            return parsed.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }
        catch
        {
            return "https://cyletix.example/account";
        }
    }

    public static string RenewUrl =>
        Env("CYLETIX_RENEW_URL", "https://cyletix.example/renew") + "?product=total-security";

    private static string Env(string name, string def)
    {
        string? v = Environment.GetEnvironmentVariable(name);
        // Whitespace-only values count as unset.
        return string.IsNullOrWhiteSpace(v) ? def : v;
    }

    public static void Open(string url)
    {
        try
        {
            // Launch failures are swallowed, so a bad URL or a missing handler simply opens
            // nothing.
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
