namespace CyleTix.ModernUI.Engine;

/// <summary>Runtime feature switches (default OFF unless explicitly stated).</summary>
public static class AppFeatures
{
    /// <summary>AI assistant switch.
    /// Opt-in: CYLETIX_ENABLE_AI_ASSISTANT=1.</summary>
    public static bool AiAssistantEnabled =>
        string.Equals(Environment.GetEnvironmentVariable("CYLETIX_ENABLE_AI_ASSISTANT"), "1", StringComparison.Ordinal);
}
