namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Reports the AI provider mode: local rules only unless a provider has been
/// configured; the local heuristic engine is always available.
/// </summary>
public static class AiProviderStatus
{
    /// <summary>
    /// The setting defaults to false, so an unset value means local rules only.
    /// </summary>
    public static AiProviderMode Mode =>
        GuiLocalSettings.GetBool("ai.providerConfigured", false)
            ? AiProviderMode.ProviderConfigured
            : AiProviderMode.LocalRulesOnly;

    public static bool LocalHeuristicAvailable => true;
}

/// <summary>The default reputation provider: always reports unavailable.</summary>
public sealed class DisabledCloudReputationProvider : ICloudReputationProvider
{
    public bool Available => false;
    /// <summary>
    /// Every hash gets Unknown and no lookup is made, whatever the input.
    /// </summary>
    public ReputationVerdict CheckHash(string sha256) => ReputationVerdict.Unknown;
}

public sealed record SampleSubmissionMetadata(
    string FileName,
    long Size,
    string Sha256,
    string DetectionName,
    DateTime WhenUtc);

public sealed class DisabledSampleSubmissionProvider : ISampleSubmissionProvider
{
    public bool Enabled => false;
    public bool Available => false;
    /// <summary>
    /// Both settings still leave Enabled and Available false. Only the wording follows the opt-in
    /// flag.
    /// </summary>
    public string Status =>
        GuiLocalSettings.GetBool("priv.shareSamples", false)
            ? "opted in, but sample submission backend is not available yet (nothing is uploaded)"
            : "off — sample sharing is disabled (nothing is uploaded)";
}
