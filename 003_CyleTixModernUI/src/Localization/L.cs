using System.Text.Json;
using System.Text;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Localization;

/// <summary>
/// Lightweight localization: an English base (safety net) plus, for non-English
/// languages, a full per-language JSON overlay at
/// Localization/lang/{code}.json next to the application.
/// Resolution order: current-language JSON → English JSON → built-in English
/// fallback → returns the key itself. So an active language can never surface
/// English for a key it has translated, and an untranslated key degrades to
/// readable English rather than a raw key.
/// </summary>
public static class L
{
    // Localized UI languages, in display order. Adding a language = a new
    // lang/{code}.json file + a `case` in IsLocalized below.
    public static readonly (string Code, string Name)[] Supported = new[]
    {
        ("en", "English"),
        ("hi", "हिन्दी"),
        ("pa", "ਪੰਜਾਬੀ"),
        ("ta", "தமிழ்"),
        ("bn", "বাংলা"),
        ("mr", "मराठी"),
        ("gu", "ગુજરાતી"),
        ("te", "తెలుగు"),
        ("kn", "ಕನ್ನಡ"),
        ("ml", "മലയാളം"),
        ("as", "অসমীয়া"),
        ("or", "ଓଡ଼ିଆ"),
        ("ur", "اردو"),
        ("sa", "संस्कृतम्"),
    };

    /// <summary>
    /// Only codes listed here can become the active language, so a language added to Supported but
    /// not here silently falls back to "en" in SetLanguage and SaveLanguage. "en" is deliberately
    /// absent because English is the base, not an overlay.
    /// </summary>
    private static bool IsLocalized(string l) => l switch
    {
        "hi" or "pa" or "ta" or "te" or "bn" or "mr" or "ml" or "gu" or "kn"
            or "as" or "or" or "ur" or "sa" => true,
        _ => false,
    };

    /// <summary>
    /// Defaults to "en" until SetLanguage runs; before that T resolves only through the built-in
    /// English map, since both JSON maps start empty.
    /// </summary>
    public static string Lang { get; private set; } = "en";

    /// <summary>
    /// Both maps are replaced wholesale rather than mutated, so a T call running during SetLanguage
    /// sees either the old or the new map, never a half-filled one.
    /// </summary>
    private static Dictionary<string, string> _override = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _en = new(StringComparer.Ordinal);

    // Built-in English fallback — guarantees readable text even if bundled JSON
    // cannot be read (corrupt install, permissions). Primary lang/en.json copy.
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["metrics.not_measured"] = "Not measured",

        // ── Enterprise Edition product identity ───────────────────────────
        ["enterprise.window.title"] = "CyleTix Total Security — Enterprise Edition",
        ["enterprise.edition"]      = "Enterprise Edition",
        ["enterprise.trial"]        = "30-Day Enterprise Trial",

        // ── Windows Security Center ───────────────────────────────────────
        ["prot.wsc.pending"] = "Windows Security Center (wscsvc): side-by-side coexistence policy. CyleTix primary antivirus registration awaits MVI provisioning. Windows controls Microsoft Defender; live provider status is available through --wsc-status.",

        // ── Dashboard / Home ──────────────────────────────────────────────
        ["greeting.morning"] = "Good morning",
        ["greeting.afternoon"] = "Good afternoon",
        ["greeting.evening"] = "Good evening",
        // "{0}, {1}" = greeting, first name
        ["greeting.line"] = "{0}, {1}",

        // ── Update page ───────────────────────────────────────────────────
        ["update.status.idle"] = "Idle",
        ["update.status.checking"] = "Checking for updates…",
        ["update.status.downloading"] = "Downloading definitions…",
        ["update.status.verifying"] = "Verifying definitions…",
        ["update.status.applying"] = "Applying definitions…",
        ["update.status.uptodate"] = "Definitions are up to date",
        ["update.status.success"] = "Update completed successfully",
        ["update.error.verify"] = "Update failed: verification error",
        ["update.error.network"] = "Update failed: network error",
        ["update.error.rollback"] = "Update failed: rolled back to previous definitions",
        ["update.error.service"] = "Update service unavailable",
        ["update.schedule.enabled"] = "Automatic updates: On",
        ["update.schedule.disabled"] = "Automatic updates: Off",
        ["update.schedule.unknown"] = "Automatic updates: —",
        ["update.schedule.next"] = "next check {0}",
        ["update.sched.deferred"] = "scheduled check deferred (scan running)",
        ["update.sched.skipped"] = "scheduled check skipped (update running)",
        ["update.proxy.coming_soon"] = "Not configured yet",
        ["update.proxy.user"] = "Username",
        ["update.proxy.pass"] = "Password",
        ["update.proxy.save"] = "Save proxy",
        ["update.proxy.http_only"] = "Configure an optional HTTP proxy for definition and software updates.",

        // ── Settings / scans ──────────────────────────────────────────────
        ["set.sched.sub.guihost"] = "Runs while CyleTix is open. Missed today's window is caught up once after startup.",
        ["set.sched.sub.service"] = "Saved for BrinoZo (runs when the GUI is closed). Missed window catch-up after service start. Quick scans user Downloads/Desktop + ScanInbox.",
        ["set.excl.sub.live"] = "Paths and extensions skipped by on-demand scans. Stored locally on this PC.",
        ["set.eng.honest"] = "Detection options follow the CyleTix Hybrid Scan Engine.",
        ["set.eng.honest.sub"] = "Maya-style per-toggle knobs are not live controls in this build.",
        ["vault.restore_selected"] = "Restore selected",
        ["vault.delete_selected"] = "Delete selected",
        ["vault.select_none"] = "Select one or more vault items first.",
        ["vault.delete_selected.confirm"] = "Permanently delete {0} selected quarantined item(s) from the vault?",

        ["update.title"] = "Update",
        ["update.subtitle"] = "Virus definitions and program updates.",
        ["update.check_button"] = "Check for updates",
        ["update.version_line"] = "Version {0}  ·  released {1}",
        ["update.last_checked"] = "Last updated {0}",
        ["update.last_checked.never"] = "Last updated: never",
        ["update.pill.uptodate"] = "Up to date",
        ["update.pill.busy"] = "Updating…",
        ["update.pill.error"] = "Attention",
        ["settings.language"] = "Language",
        ["settings.language.desc"] = "Display language for the app (restart to apply).",
        ["settings.language.restart"] = "Language will change after you restart CyleTix.",
    };

    /// <summary>
    /// Switch the display language. One path for both directions: `en` loads
    /// the bundled English JSON as the sole overlay; a localized code
    /// additionally loads its own JSON over English. Unknown codes fall back
    /// to English.
    /// </summary>
    public static void SetLanguage(string? lang)
    {
        // A null code counts as "en", and case and surrounding spaces are ignored, so " HI "
        // selects Hindi.
        var l = (lang ?? "en").Trim().ToLowerInvariant();
        if (!IsLocalized(l)) l = "en";
        Lang = l;
        // English JSON is reloaded on every switch so a key missing from the language file still
        // resolves to the bundled English text.
        _en = LoadJson("en");
        // For English the overlay is the same instance as _en, so the first two lookups in T hit
        // the same map.
        _override = l == "en" ? _en : LoadJson(l);
    }

    /// <summary>Reads Localization/lang/{code}.json beside the app; an empty
    /// map when the file is missing or unreadable.</summary>
    private static Dictionary<string, string> LoadJson(string lang)
    {
        try
        {
            var p = System.IO.Path.Combine(AppContext.BaseDirectory, "Localization", "lang", lang + ".json");
            // A missing file gives an empty map instead of an exception, which makes T fall
            // through to the built-in English strings.
            if (!System.IO.File.Exists(p)) return new Dictionary<string, string>(StringComparer.Ordinal);
            // The file must be a flat JSON object of string to string; any nested value or
            // non-string value throws and yields an empty map through the catch.
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(p, Encoding.UTF8));
            // The result is copied into an ordinal comparer so that key lookup is case-sensitive
            // and culture-independent whatever the deserializer produced.
            return d is not null
                ? new Dictionary<string, string>(d, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch { return new Dictionary<string, string>(StringComparer.Ordinal); }
    }

    /// <summary>
    /// Returns "" for a null or empty key and never returns null; an unknown key comes back as
    /// itself.
    /// </summary>
    public static string T(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        // An empty translation is skipped, so a blank entry in a language file falls through to
        // English instead of showing nothing.
        if (_override.TryGetValue(key, out var v) && v.Length > 0) return v;
        if (_en.TryGetValue(key, out var english) && english.Length > 0) return english;
        // The built-in map is the last resort and, unlike the JSON maps, may return an empty
        // value.
        if (En.TryGetValue(key, out var fallback)) return fallback;
        return key;
    }

    /// <summary>
    /// With no arguments the text is returned unformatted, so literal braces in it are safe.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var s = T(key);
        // A malformed format string or too few arguments returns the unformatted text instead of
        // throwing into UI code.
        try { return args.Length == 0 ? s : string.Format(s, args); } catch { return s; }
    }

    /// <summary>The per-user preference file location.</summary>
    private static string PrefFile()
        => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix", "ui-lang.txt");

    /// The user's saved language, falling back to the machine-wide value
    /// in app-language.txt, falling back to English.
    public static string LoadSavedLanguage()
    {
        // 1) this user's own preference (written on a language change)
        try { var p = PrefFile(); if (System.IO.File.Exists(p)) { var v = System.IO.File.ReadAllText(p).Trim().ToLowerInvariant(); if (v == "en" || IsLocalized(v)) return v; } } catch { }
        // 2) the machine-wide value — lets an install keep its language
        //    before this user ever toggles anything themselves.
        try
        {
            // Read only when this user has no valid preference of their own; an unreadable or
            // unknown value in either file is ignored.
            var mp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "app-language.txt");
            if (System.IO.File.Exists(mp)) { var v = System.IO.File.ReadAllText(mp).Trim().ToLowerInvariant(); if (v == "en" || IsLocalized(v)) return v; }
        }
        catch { }
        // 3) default: a missing/unknown saved preference resolves to English,
        //    not the host's UI language.
        return "en";
    }

    /// <summary>
    /// Writes only the per-user file; the machine-wide file is never written here. Any failure is
    /// swallowed, so the choice is simply not remembered.
    /// </summary>
    public static void SaveLanguage(string lang)
    {
        try
        {
            var l = (lang ?? "en").Trim().ToLowerInvariant();
            // An unknown code is stored as "en", so the saved file always holds a code that
            // LoadSavedLanguage accepts.
            if (!IsLocalized(l)) l = "en";
            var p = PrefFile();
            // The folder under LocalApplicationData may not exist yet on first run.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            System.IO.File.WriteAllText(p, l);
        }
        catch { }
    }
}
