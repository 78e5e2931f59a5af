/*
 * Sorts startup entries into five categories by lowercase substring matching on name, publisher
 * and command, and maps each category to a localization key. Snapshot reads entries from
 * WindowsPerformanceService and passes them to Classify, which calls ClassifyOne for each one.
 * CountByClass then tallies the results per category. No state is shared beyond the two read-only
 * token arrays.
 */
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Engine;

public static class StartupPersistenceMonitor
{
    /// <summary>
    /// Tokens match as plain substrings anywhere in the combined text, so a name that merely
    /// contains "aider" or "cursor" also counts.
    /// </summary>
    private static readonly string[] AiAgentTokens =
    [
        "cursor", "copilot", "ollama", "claude", "chatgpt", "openai", "gemini",
        "anthropic", "windsurf", "continue.dev", "aider", "autogpt", "langchain",
        "crewai", "browser-use"
    ];

    /// <summary>
    /// Markers are lowercase with backslashes, so only Windows-style paths match; the text they are
    /// tested against is lowercased first.
    /// </summary>
    private static readonly string[] SuspiciousPathMarkers =
    [
        "\\appdata\\local\\temp\\",
        "\\appdata\\roaming\\temp\\",
        "\\users\\public\\",
        "\\programdata\\temp\\"
    ];

    public enum Class { Unknown, KnownMicrosoft, KnownCyleTix, AiAgentRelated, SuspiciousPath }

    public sealed record Entry(
        string Name,
        string PublisherOrSource,
        bool Enabled,
        Class Classification,
        string Reason,
        string Command = "");

    public static IReadOnlyList<Entry> Classify(IReadOnlyList<StartupApp> apps)
    {
        // The output keeps the input's order and count, one entry per app.
        var list = new List<Entry>(apps.Count);
        foreach (var a in apps)
            list.Add(ClassifyOne(a.Name, a.Publisher, a.Enabled, a.Command));
        return list;
    }

    public static Entry ClassifyOne(string name, string publisherOrSource, bool enabled, string? command = null)
    {
        var n = name ?? "";
        var p = publisherOrSource ?? "";
        var c = command ?? "";
        var blob = (n + " " + p + " " + c).ToLowerInvariant();

        // Checks run in a fixed order and the first match wins, so an entry that matches several
        // groups lands in the earliest one (except that a suspicious path is never KnownMicrosoft):
        // a CyleTix entry launched from a temp folder is still KnownCyleTix, never SuspiciousPath.
        if (blob.Contains("cyletix") || blob.Contains("cyletix"))
            return new Entry(n, p, enabled, Class.KnownCyleTix, "CyleTix product entry", c);

        if (blob.Contains("microsoft") || blob.Contains("windows security") || blob.Contains("onedrive")
            || blob.Contains("securityhealth"))
            if (!Array.Exists(SuspiciousPathMarkers, blob.Contains))
                return new Entry(n, p, enabled, Class.KnownMicrosoft, "Microsoft / inbox component", c);

        // AI tokens are checked before path markers, so an agent tool running from a temp folder
        // is reported as AiAgentRelated. A Microsoft entry on a marked path falls through to here.
        foreach (var tok in AiAgentTokens)
        {
            if (blob.Contains(tok))
                return new Entry(n, p, enabled, Class.AiAgentRelated,
                    $"Name/path matches AI or agent tooling token (“{tok}”) — informational, not a malware verdict", c);
        }

        foreach (var pm in SuspiciousPathMarkers)
        {
            if (blob.Contains(pm))
                return new Entry(n, p, enabled, Class.SuspiciousPath,
                    "Path under volatile/shared location — review recommended", c);
        }

        return new Entry(n, p, enabled, Class.Unknown, "No special classification", c);
    }

    /// <summary>
    /// Unknown and any value outside the named members map to the unknown key.
    /// </summary>
    public static string LocalizationKey(Class c) => c switch
    {
        Class.KnownCyleTix => "perf.startup.class.cyletix",
        Class.KnownMicrosoft => "perf.startup.class.microsoft",
        Class.AiAgentRelated => "perf.startup.class.ai",
        Class.SuspiciousPath => "perf.startup.class.suspicious",
        _ => "perf.startup.class.unknown"
    };

    /// <summary>Read startup entries via existing Windows probe (safe no-op off Windows).</summary>
    public static IReadOnlyList<Entry> Snapshot()
    {
        try
        {
            var svc = new WindowsPerformanceService();
            var apps = svc.GetStartupApps();
            return Classify(apps);
        }
        catch
        {
            // Any exception yields an empty list, so callers cannot tell a failed probe from a
            // machine with no startup entries.
            return Array.Empty<Entry>();
        }
    }

    public static int CountByClass(IReadOnlyList<Entry> entries, Class c)
    {
        // This is a linear scan that returns 0 for an empty list.
        var k = 0;
        foreach (var e in entries)
            if (e.Classification == c) k++;
        return k;
    }
}
