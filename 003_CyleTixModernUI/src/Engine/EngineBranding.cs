namespace CyleTix.ModernUI.Engine;

/// <summary>
/// The engine names the GUI shows. The product ships its own engine, so the label each caller
/// composes is shown as it is; a blank version shows the label without a trailing space.
/// </summary>
public static class EngineBranding
{
    public static string Engine(string version, string label) => string.IsNullOrWhiteSpace(version) ? label.TrimEnd() : label;

    public static string EngineUnavailable(string label) => label;
}
