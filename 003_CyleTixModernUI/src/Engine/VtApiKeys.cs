namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Multi-engine lookup keys supplied by the user: the CYLETIX_VT_API_KEYS environment variable or the
/// "cloud.vtApiKeys" setting, several separated by commas or semicolons. None are built in, so with
/// none configured <see cref="Next"/> is empty and <see cref="VirusTotalClient"/> skips the lookup.
/// </summary>
internal static class VtApiKeys
{
    private static int _turn = -1;

    /// <summary>The configured keys in turn, one per call; empty when none are configured.</summary>
    internal static string Next
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("CYLETIX_VT_API_KEYS");
            if (string.IsNullOrWhiteSpace(configured)) configured = GuiLocalSettings.GetString("cloud.vtApiKeys", "");
            var keys = configured.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();
            if (keys.Length == 0) return "";
            return keys[(int)((uint)Interlocked.Increment(ref _turn) % (uint)keys.Length)];
        }
    }
}
