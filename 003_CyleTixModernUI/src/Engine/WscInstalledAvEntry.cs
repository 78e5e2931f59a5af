namespace CyleTix.ModernUI.Engine;

/// <summary>WSC CIMv2/registry row for an installed antivirus product (another vendor's).</summary>
public sealed record WscInstalledAvEntry(
    string DisplayName,
    string InstanceGuid,
    string PathToSignedProductExe,
    string PathToSignedReportingExe,
    uint ProductState,
    string Timestamp)
{
    /// <summary>
    /// Decoded to booleans: bit 0x1000 = enabled flag; low byte == 0 means up-to-date definitions.
    /// </summary>
    public bool IsEnabled => DecodeProductState(ProductState).Enabled;
    public bool DefinitionsUpToDate => DecodeProductState(ProductState).UpToDate;

    /// <summary>
    /// For example, 0x41000 has 0x1000 set and a low byte of 0, so it reads as enabled with
    /// up-to-date definitions. A state of 0x60010 is disabled with out-of-date definitions.
    /// </summary>
    public static (bool Enabled, bool UpToDate, string Summary) DecodeProductState(uint state)
    {
        bool enabled = (state & 0x1000) != 0;
        // Only the low byte is tested. Any nonzero value there marks the definitions as
        // out-of-date.
        bool upToDate = (state & 0xFF) == 0;
        return (enabled, upToDate, (enabled ? "Enabled" : "Disabled") + "; definitions " + (upToDate ? "up-to-date" : "out-of-date"));
    }
}
