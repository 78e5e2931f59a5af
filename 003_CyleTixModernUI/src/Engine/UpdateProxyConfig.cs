using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace CyleTix.ModernUI.Engine;


/// <summary>
/// Network-egress policy for the ModernUI update checks. Pass-through is the default: when no
/// proxy is configured, every HttpClient built here uses a plain handler (no proxy property touched).
/// When an HTTP proxy is configured, requests route through it; the password is stored DPAPI-protected,
/// never in cleartext.
/// </summary>
public static class UpdateProxyConfig
{
    private const string KindKey = "update.proxy.kind";      // None | Http
    private const string HostKey = "update.proxy.host";
    private const string PortKey = "update.proxy.port";
    private const string UserKey = "update.proxy.user";
    private static string PasswordPath => Path.Combine(AppPaths.DataDir, "update-proxy.dpapi");

    public static ProxyKind Kind => Enum.TryParse(GuiLocalSettings.GetString(KindKey, nameof(ProxyKind.None)), true, out ProxyKind k) ? k : ProxyKind.None;
    public static string Host => GuiLocalSettings.GetString(HostKey, "");
    public static int Port => int.TryParse(GuiLocalSettings.GetString(PortKey, "8080"), out var p) && p > 0 && p < 65536 ? p : 8080;
    public static string User => GuiLocalSettings.GetString(UserKey, "");

    /// <summary>Persist the policy. <paramref name="passwordOrNullKeep"/>: null = keep the stored password; otherwise store (encrypted) or clear when empty.</summary>
    public static void Save(ProxyKind kind, string host, int port, string user, string? passwordOrNullKeep)
    {
        GuiLocalSettings.SetString(KindKey, kind.ToString());
        GuiLocalSettings.SetString(HostKey, (host ?? "").Trim());
        GuiLocalSettings.SetString(PortKey, port.ToString());
        GuiLocalSettings.SetString(UserKey, (user ?? "").Trim());
        if (passwordOrNullKeep is not null) SetPassword(passwordOrNullKeep);
        if (kind == ProxyKind.None) ClearPassword();
    }

    public static string GetPassword()
    {
        try
        {
            if (!File.Exists(PasswordPath)) return "";
            var plain = Dpapi(File.ReadAllBytes(PasswordPath), protect: false);
            return plain is null ? "" : Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    private static void SetPassword(string password)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            if (string.IsNullOrEmpty(password)) { ClearPassword(); return; }
            var protectedBytes = Dpapi(Encoding.UTF8.GetBytes(password), protect: true);
            if (protectedBytes is not null) File.WriteAllBytes(PasswordPath, protectedBytes);
        }
        catch { }
    }

    private static void ClearPassword() { try { if (File.Exists(PasswordPath)) File.Delete(PasswordPath); } catch { } }

    /// <summary>DPAPI-protect/unprotect via reflection (System.Security.Cryptography.ProtectedData is resolved
    /// at runtime). Scope value 0 (CurrentUser). Returns null on any failure (caller treats as empty).</summary>
    private static byte[]? Dpapi(byte[] data, bool protect)
    {
        try
        {
            var t = Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography.ProtectedData")
                    ?? Type.GetType("System.Security.Cryptography.ProtectedData, System.Security.Cryptography");
            if (t is null) return null;
            var scopeType = Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography.ProtectedData")
                            ?? Type.GetType("System.Security.Cryptography.DataProtectionScope, System.Security.Cryptography");
            object scopeValue = scopeType is not null ? Enum.ToObject(scopeType, 0) : 0; // CurrentUser = 0
            string name = protect ? "Protect" : "Unprotect";
            var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, [typeof(byte[]), typeof(byte[]), scopeType ?? typeof(int)], null);
            if (m is null) return null;
            return m.Invoke(null, [data, null, scopeValue]) as byte[];
        }
        catch { return null; }
    }

    /// <summary>
    /// Build the HttpClient for a machine-owned egress path.
    /// With a configured HTTP proxy, routes through it (optional credentials). Otherwise a vanilla
    /// HttpClient(handler) with the given timeout.
    /// </summary>
    public static HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        var handler = new HttpClientHandler();
        if (Kind == ProxyKind.Http && !string.IsNullOrWhiteSpace(Host))
        {
            var wp = new WebProxy(Host.Trim(), Port);
            var user = User;
            var pwd = GetPassword();
            if (!string.IsNullOrEmpty(user)) wp.Credentials = new NetworkCredential(user, pwd ?? "");
            handler.Proxy = wp;
            handler.UseProxy = true;
        }
        return new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(15) };
    }
}
