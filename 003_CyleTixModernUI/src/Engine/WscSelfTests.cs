using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.ModernUI.Engine;

/// <summary>--selftest-wsc: the product-state decoding and the read-only probe. Exit code 0 when every check passes.</summary>
public static class WscSelfTests
{
    /// <summary>Output options of --wsc-status: indented, enums by name.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static int Run()
    {
        int pass = 0, fail = 0;
        void Check(string what, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (ok) pass++; else fail++; }

        var on = WscInstalledAvEntry.DecodeProductState(0x41000);
        var off = WscInstalledAvEntry.DecodeProductState(0x60010);
        Check("product state 0x41000 decodes enabled with up-to-date definitions", on.Enabled && on.UpToDate);
        Check("product state 0x60010 decodes disabled with out-of-date definitions", !off.Enabled && !off.UpToDate);

        var status = WscIntegration.Probe();
        Check("probe answers with a mode that matches the query result",
            status.QuerySucceeded ? status.Mode != WscCoexistenceMode.WscServiceUnavailable : status.Mode == WscCoexistenceMode.WscServiceUnavailable && status.RegisteredProducts.Count == 0);
        Check("probe reports registration only for a listed CyleTix product",
            status.CyleTixRegisteredInWsc == status.RegisteredProducts.Any(p => p.DisplayName.Contains("CyleTix", StringComparison.OrdinalIgnoreCase)));
        Check("status serialises for --wsc-status", JsonSerializer.Serialize(status, JsonOptions).Contains("\"Mode\""));

        Console.WriteLine($"SELFTEST-WSC: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        return fail == 0 ? 0 : 1;
    }
}
