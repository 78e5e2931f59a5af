/*
 * Builds the settings screen: a tab strip selects one of several main panels, and hub rows open
 * sub-panels for the scan schedule, exclusions and engine info, all stacked inside one host panel.
 * Only one panel is visible at a time, and ShowOnly switches between them. Tab changes pass the
 * strip's index straight into the main-panel array, so the two lists must be built in the same
 * order. Most controls write through as soon as they change, to local GUI settings, the scan
 * engine or the AI provider store. Diagnostics export, consent recording and log redaction are
 * helpers used by the troubleshooting and privacy panels.
 */
using System.Diagnostics;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

/// <summary>Settings: hub grid plus sub-panels (Scheduled Scans, Exclusions, Engine info) shown by in-place
/// panel toggling inside the host panel. Main sections are driven by a TabStrip (FEATURES · GENERAL ·
/// NOTIFICATIONS · TROUBLESHOOTING · PRIVACY, plus AI when the assistant is enabled).</summary>
internal sealed class SettingsScreen : ScreenBase
{
    /// <summary>
    /// Parent of every main panel and sub-panel; all of them sit at its origin and overlap, so
    /// visibility alone decides which one shows.
    /// </summary>
    private readonly Panel _host = new();
    private readonly TabStrip _tabs = new();
    /// <summary>
    /// Starts empty and is replaced in the constructor. Index i must match tab i, because the tab
    /// handler indexes this array with SelectedIndex.
    /// </summary>
    private Panel[] _mainPanels = [];
    /// <summary>
    /// Sub-panels keyed by the ids that ShowFeature accepts: "schedule", "exclusions" and "engine".
    /// </summary>
    private readonly Dictionary<string, Panel> _subPanels = new();
    /// <summary>
    /// Kept as fields rather than locals because UpdateGetKeyLink reads the provider combo and
    /// rewrites the link text outside BuildAI.
    /// </summary>
    private readonly ComboBox _provider = new();
    private readonly TextBox _apiKey = new();
    private readonly LinkLabel _getKey = new();

    public SettingsScreen(IScanEngine engine) : base(engine)
    {
        // AddHeader returns the vertical offset below the header; the tab strip goes there and the
        // host panel 50 px lower.
        var y = AddHeader(L.T("set.title"), L.T("set.subtitle"));
        var aiOn = AppFeatures.AiAssistantEnabled;
        _tabs.Location = new Point(0, y);
        _tabs.Size = new Size(ContentWidth, 40);
        // The AI tab is appended last only when the assistant is enabled. That puts it at index 5,
        // which the AI feature row relies on through SelectTab(5).
        var tabNames = new List<string> { L.T("set.tab.features"), L.T("set.general"), L.T("set.notifications"), L.T("set.troubleshooting"), L.T("set.privacy") };
        if (aiOn)
        {
            tabNames.Add(L.T("set.tab.ai"));
        }
        _tabs.SetTabs([.. tabNames]);
        Body.Controls.Add(_tabs);

        _host.Location = new Point(0, y + 50);
        _host.Size = new Size(ContentWidth, 560);
        _host.BackColor = Theme.AppBackground;
        Body.Controls.Add(_host);

        // Same order as tabNames above, so the panel at index i belongs to tab i.
        var panels = new List<Panel> { BuildFeatures(), BuildGeneral(), BuildNotifications(engine), BuildTroubleshooting(), BuildPrivacy(engine) };
        if (aiOn)
        {
            panels.Add(BuildAI());
        }
        _mainPanels = panels.ToArray();
        // Each panel starts hidden; only the first main panel is made visible afterwards.
        foreach (var p in _mainPanels)
        {
            p.Visible = false;
            _host.Controls.Add(p);
        }

        // Sub-panels have no tab. They are reached only through ShowFeature, and their back button
        // returns to tab 0.
        _subPanels["schedule"] = BuildSchedule(engine);
        _subPanels["exclusions"] = BuildExclusions(engine);
        _subPanels["engine"] = BuildEngine(engine);
        foreach (var p in _subPanels.Values)
        {
            p.Visible = false;
            _host.Controls.Add(p);
        }

        // Shows the first panel directly, because no selection-change event fires during
        // construction.
        _mainPanels[0].Visible = true;
        // Any tab selection hides every other panel, including an open sub-panel.
        _tabs.SelectedIndexChanged += (_, _) => ShowOnly(_mainPanels[_tabs.SelectedIndex]);

        SetContentHeight(700);
    }

    public void SelectTab(int index) => _tabs.SelectedIndex = index;

    /// <summary>
    /// Ids missing from _subPanels are ignored. The web and IPS hub rows call OnNavigate instead of
    /// this method.
    /// </summary>
    public void ShowFeature(string id)
    {
        if (_subPanels.TryGetValue(id, out var p))
        {
            ShowOnly(p);
        }
    }

    /// <summary>
    /// Sets visibility on both panel sets, so the target is the only visible child of the host. The
    /// layout is then recomputed for the body's current width.
    /// </summary>
    private void ShowOnly(Panel target)
    {
        foreach (var p in _mainPanels)
        {
            p.Visible = p == target;
        }
        foreach (var p in _subPanels.Values)
        {
            p.Visible = p == target;
        }
        ReflowContent(Body.Width);
    }

    /// <summary>
    /// Every panel shares the host's size and background, so switching between them does not change
    /// the host's footprint.
    /// </summary>
    private Panel NewPanel() => new()
    {
        Size = new Size(ContentWidth, 560),
        BackColor = Theme.AppBackground
    };

    // ---------------------------------------------------------------- FEATURES hub
    private Panel BuildFeatures()
    {
        var p = NewPanel();
        // The card is 420 px tall, which leaves room for five hub rows plus the optional AI row at
        // 56 px spacing.
        var card = MakeCard(0, 0, ContentWidth, 420);
        card.Controls.Add(MakeLabel(L.T("set.features.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        card.Controls.Add(MakeLabel(L.T("set.features.sub"), Theme.Small(), Theme.TextMuted, 22, 40));

        // Rows start at y = 66, below the title and subtitle, and advance 56 px each: 66, 122,
        // 178, 234, 290, then 346 for the AI row.
        var y = 66;
        AddFeatureRow(card, y, "update", L.T("set.feat.scheduled"), L.T("set.feat.scheduled.sub"), () => ShowFeature("schedule"));
        y += 56;
        AddFeatureRow(card, y, "file", L.T("set.feat.exclusions"), L.T("set.feat.exclusions.sub"), () => ShowFeature("exclusions"));
        y += 56;
        AddFeatureRow(card, y, "shield-check", L.T("set.feat.engine"), L.T("set.feat.engine.sub"), () => ShowFeature("engine"));
        y += 56;
        // The web and IPS rows leave the settings screen through OnNavigate. The null-conditional
        // call means nothing happens when no navigation handler is attached.
        AddFeatureRow(card, y, "globe", L.T("set.feat.web"), L.T("set.feat.web.sub"), () => OnNavigate?.Invoke("web"));
        y += 56;
        AddFeatureRow(card, y, "shield", L.T("set.feat.ips"), L.T("set.feat.ips.sub"), () => OnNavigate?.Invoke("ips"));
        y += 56;
        if (AppFeatures.AiAssistantEnabled)
        {
            // Jumps to the AI tab at index 5; this row is only added when the AI tab was also
            // added.
            AddFeatureRow(card, y, "ai", L.T("set.feat.ai"), L.T("set.feat.ai.sub"), () => SelectTab(5), purple: true);
        }
        p.Controls.Add(card);
        return p;
    }

    /// <summary>
    /// Adds a full-width 72 px row to the card, with an icon badge, title, description and an Open
    /// button that runs the given action.
    /// </summary>
    private void AddFeatureRow(Card host, int y, string icon, string title, string desc, Action open, bool purple = false)
    {
        var row = new Panel { Bounds = new Rectangle(0, y, ContentWidth, 72), BackColor = Theme.Card };
        host.Controls.Add(row);
        // Resets y after the row is positioned, so the child coordinates below are relative to the
        // row rather than to the card.
        y = 0;
        var accent = purple ? Theme.Purple : Theme.Primary;
        // The purple variant uses the theme's purple pair; otherwise the primary accent is paired
        // with a fixed light tint.
        var accentSoft = purple ? Theme.PurpleSoft : Theme.FromHex("#E7F0FB");

        row.Controls.Add(IconBadge(icon, accent, accentSoft, 22, y, 38));
        row.Controls.Add(MakeLabel(title, Theme.Body(10.5f, FontStyle.Bold), Theme.TextDark, 72, y + 2));
        row.Controls.Add(MakeLabel(desc, Theme.Small(8.5f), Theme.TextMuted, 72, y + 22, ContentWidth - 220));

        var btn = new FlatButton
        {
            Text = L.T("set.open"),
            Kind = ButtonKind.Soft,
            AccentColor = accent,
            Size = new Size(96, 34),
            Location = new Point(ContentWidth - 44 - 96, y + 2)
        };
        btn.Click += (_, _) => open();
        row.Controls.Add(btn);
    }

    // ---------------------------------------------------------------- GENERAL
    private Panel BuildGeneral()
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 312);
        card.Controls.Add(MakeLabel(L.T("set.general"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        // Each toggle reads its stored value with a default and writes it back on change. The
        // startup toggle also calls SyncStartupRegistry with the new value.
        AddToggleRow(card, 56, L.T("set.gen.startup"), L.T("set.gen.startup.sub"), GuiLocalSettings.GetBool("gen.launchAtStartup", true), Theme.Green,
            v => { GuiLocalSettings.SetBool("gen.launchAtStartup", v); GuiLocalSettings.SyncStartupRegistry(v); });
        AddToggleRow(card, 100, L.T("set.gen.tray"), L.T("set.gen.tray.sub"), GuiLocalSettings.GetBool("gen.minimizeToTray", true), Theme.Green,
            v => GuiLocalSettings.SetBool("gen.minimizeToTray", v));
        AddToggleRow(card, 144, L.T("set.gen.notify"), L.T("set.gen.notify.sub"), GuiLocalSettings.GetBool("gen.desktopNotifications", true), Theme.Green,
            v => GuiLocalSettings.SetBool("gen.desktopNotifications", v));
        AddToggleRow(card, 188, L.T("set.gen.sound"), L.T("set.gen.sound.sub"), GuiLocalSettings.GetBool("gen.soundOnDetection", false), Theme.Green,
            v => GuiLocalSettings.SetBool("gen.soundOnDetection", v));

        // ---- Language
        card.Controls.Add(MakeLabel(L.T("settings.language"), Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 22, 236));
        card.Controls.Add(MakeLabel(L.T("settings.language.desc"), Theme.Small(), Theme.TextMuted, 22, 256, ContentWidth - 230));
        var langCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(10f),
            Location = new Point(ContentWidth - 200, 244),
            Width = 178
        };
        // Items follow the order of L.Supported, so a combo index maps directly back to a
        // Supported entry.
        foreach (var (_, label) in L.Supported)
        {
            langCombo.Items.Add(label);
        }
        var idx = Array.FindIndex(L.Supported, s => s.Code == L.Lang);
        // An unknown current language code gives FindIndex a result of -1, and the first entry is
        // shown instead.
        langCombo.SelectedIndex = idx < 0 ? 0 : idx;
        var langHint = MakeLabel("", Theme.Small(9f), Theme.Amber, 22, 282, ContentWidth - 44);
        // Wired after the initial SelectedIndex is set, so building the panel does not save a
        // language.
        langCombo.SelectedIndexChanged += (_, _) =>
        {
            var tag = L.Supported[langCombo.SelectedIndex].Code;
            // The choice is saved immediately. The restart hint appears only when it differs from
            // the language currently running, and choosing the running language again clears the
            // hint.
            L.SaveLanguage(tag);
            langHint.Text = tag == L.Lang ? "" : L.T("settings.language.restart");
        };
        card.Controls.Add(langCombo);
        card.Controls.Add(langHint);

        p.Controls.Add(card);
        return p;
    }

    // ---------------------------------------------------------------- NOTIFICATIONS
    private Panel BuildNotifications(IScanEngine engine)
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 200);
        card.Controls.Add(MakeLabel(L.T("set.notifications"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        // All three notification toggles write straight to local GUI settings; none of them talks
        // to the engine.
        AddToggleRow(card, 56, L.T("set.not.dnd"), L.T("set.not.dnd.sub"), GuiLocalSettings.GetBool("not.doNotDisturb", false), Theme.Green,
            v => GuiLocalSettings.SetBool("not.doNotDisturb", v));
        AddToggleRow(card, 100, L.T("set.not.gaming"), L.T("set.not.gaming.sub"), GuiLocalSettings.GetBool("not.silentFullscreen", false), Theme.Green,
            v => GuiLocalSettings.SetBool("not.silentFullscreen", v));
        AddToggleRow(card, 144, L.T("set.not.update"), L.T("set.not.update.sub"), GuiLocalSettings.GetBool("not.updateNotifications", true), Theme.Green,
            v => GuiLocalSettings.SetBool("not.updateNotifications", v));
        p.Controls.Add(card);
        return p;
    }

    // ---------------------------------------------------------------- TROUBLESHOOTING
    private Panel BuildTroubleshooting()
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 240);
        card.Controls.Add(MakeLabel(L.T("set.troubleshooting"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));

        // Link rows open an external page. The report row runs GenerateDiagnostics locally
        // instead.
        AddLinkRow(card, 56, "check", L.T("set.ts.help"), L.T("set.ts.help.sub"), L.T("set.ts.help.btn"),
            () => OpenUrl("https://vendor-site.example/support"));

        AddActionRow(card, 116, "file", L.T("set.ts.report"), L.T("set.ts.report.sub"), L.T("set.ts.report.btn"),
            GenerateDiagnostics);

        AddLinkRow(card, 176, "chat", L.T("set.ts.community"), L.T("set.ts.community.sub"), L.T("set.ts.community.btn"),
            () => OpenUrl("https://vendor-site.example"));

        p.Controls.Add(card);
        return p;
    }

    /// <summary>
    /// Same row layout as the feature rows, but the action is a bold link label about 164 px from
    /// the right edge.
    /// </summary>
    private void AddLinkRow(Card host, int y, string icon, string title, string desc, string action, Action onClick)
    {
        var row = new Panel { Bounds = new Rectangle(0, y, ContentWidth, 72), BackColor = Theme.Card };
        host.Controls.Add(row);
        y = 0;
        row.Controls.Add(IconBadge(icon, Theme.Primary, Theme.FromHex("#E7F0FB"), 22, y, 38));
        row.Controls.Add(MakeLabel(title, Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 72, y + 2));
        row.Controls.Add(MakeLabel(desc, Theme.Small(8.5f), Theme.TextMuted, 72, y + 22, ContentWidth - 240));
        var link = new LinkLabel
        {
            Text = action,
            Font = Theme.Small(9f, FontStyle.Bold),
            LinkColor = Theme.Primary,
            AutoSize = true,
            BackColor = Theme.Card,
            Location = new Point(ContentWidth - 44 - 120, y + 10)
        };
        link.LinkClicked += (_, _) => onClick();
        row.Controls.Add(link);
    }

    /// <summary>
    /// Row with a wide outline button. Title and description widths are floored at 80 px so the
    /// labels stay usable when the content is narrow.
    /// </summary>
    private void AddActionRow(Card host, int y, string icon, string title, string desc, string button, Action onClick)
    {
        var row = new Panel { Bounds = new Rectangle(0, y, ContentWidth, 72), BackColor = Theme.Card };
        host.Controls.Add(row);
        y = 0;
        row.Controls.Add(IconBadge(icon, Theme.Primary, Theme.FromHex("#E7F0FB"), 22, y, 38));
        row.Controls.Add(MakeLabel(title, Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 72, y + 2, Math.Max(80, ContentWidth - 326)));
        row.Controls.Add(MakeLabel(desc, Theme.Small(8.5f), Theme.TextMuted, 72, y + 22, Math.Max(80, ContentWidth - 326)));
        var btn = new FlatButton
        {
            Text = button,
            Kind = ButtonKind.Outline,
            AccentColor = Theme.Primary,
            Size = new Size(190, 36),
            Location = new Point(ContentWidth - 44 - 190, y + 2)
        };
        btn.Click += (_, _) => onClick();
        row.Controls.Add(btn);
        btn.BringToFront(); // ensure the button wins any overlap with the column labels
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler. Any launch failure is caught
    /// and ignored, so the click then does nothing.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // best-effort; no browser → nothing to do
        }
    }

    /// <summary>Writes a diagnostics .txt: version, OS, engine state, recent activity. Key-shaped values and the
    /// Windows user name are redacted, and nothing is uploaded.</summary>
    private void GenerateDiagnostics()
    {
        try
        {
            // The save dialog runs first, and cancelling returns before any data is gathered.
            using var dlg = new SaveFileDialog
            {
                Title = L.T("set.ts.report.btn"),
                Filter = "Text|*.txt",
                FileName = "cyletix-diagnostics.txt"
            };
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            {
                return;
            }
            // Definition data is normalised before use. An empty version is written as "not
            // loaded" instead of a version and signature count.
            var defs = DefinitionVersion.Normalize(Engine.GetDefinitions());
            var (objScanned, threats, lastScan) = ActivityLogProvider.Aggregate();
            var vaultCount = new QuarantineVaultProvider().Count;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CyleTix diagnostics (local — secrets redacted, NOT uploaded)");
            sb.AppendLine("Generated (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("App version: 5.0.0");
            // Only the OS string and the activity messages pass through Redact; the other values
            // are written as they are.
            sb.AppendLine("OS: " + Redact(Environment.OSVersion.ToString()) + "  x64=" + Environment.Is64BitOperatingSystem);
            sb.AppendLine("Engine available: " + Engine.IsEngineAvailable + "  backend: " + Engine.EngineBackendName);
            sb.AppendLine("Definitions: " + (string.IsNullOrEmpty(defs.Version) ? "not loaded" : "v" + defs.Version + " · " + defs.SignatureCount + " sigs"));
            // A lastScan at or below DateTime.MinValue means no scan has been recorded, and
            // "Never" is written.
            sb.AppendLine("Activity: objectsScanned=" + objScanned + " threats=" + threats + " lastScan=" + (lastScan <= DateTime.MinValue ? "Never" : lastScan.ToString("u")));
            sb.AppendLine("Vault items: " + vaultCount);
            sb.AppendLine("Settings (GUI-local): startup=" + GuiLocalSettings.GetBool("gen.launchAtStartup", true)
                + " tray=" + GuiLocalSettings.GetBool("gen.minimizeToTray", true)
                + " webProtection=" + GuiLocalSettings.GetBool("net.webProtection", false)
                + " firewall=" + GuiLocalSettings.GetBool("net.firewall", false));
            sb.AppendLine("Recent activity:");
            // Timestamps are converted from UTC to local time and written in the "u" sortable
            // format, next to severity, category and the redacted message.
            foreach (var ev in ActivityLogProvider.GetEntries())
            {
                sb.AppendLine("  " + ev.WhenUtc.ToLocalTime().ToString("u") + " [" + ev.Severity + "/" + ev.Category + "] " + Redact(ev.Message));
            }
            // Written in one call after the whole text is built. Any exception in the try block is
            // swallowed, so a failed export shows no message.
            File.WriteAllText(dlg.FileName, sb.ToString());
        }
        catch
        {
            // best-effort; swallow
        }
    }

    /// <summary>Replaces password/key-shaped values with [REDACTED] and scrubs the Windows account name.</summary>
    private static string Redact(string s)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        // Case-insensitive. A listed word, optional spaces, ':' or '=' and then a run of non-space
        // characters is rewritten; for example "Token: abc123" becomes "Token=[REDACTED]".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(password|key|token|secret|pwd|apikey)\s*[:=]\s*\S+", "$1=[REDACTED]");
        var user = Environment.UserName;
        if (!string.IsNullOrEmpty(user))
        {
            // Plain ordinal, case-sensitive replacement of every occurrence of the current account
            // name.
            s = s.Replace(user, "[USER]");
        }
        return s;
    }

    // ---------------------------------------------------------------- PRIVACY
    private Panel BuildPrivacy(IScanEngine engine)
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 292);
        card.Controls.Add(MakeLabel(L.T("set.privacy"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        // Samples and usage analytics switches are shown disabled.
        AddToggleRow(card, 56, L.T("set.priv.samples"), L.T("set.priv.samples.sub"), false, Theme.Green, null).Enabled = false;
        AddToggleRow(card, 100, L.T("set.priv.usage"), L.T("set.priv.usage.sub"), false, Theme.Green, null).Enabled = false;
        // Both live privacy toggles store their new state and then record a consent entry for
        // their scope.
        AddToggleRow(card, 144, L.T("set.priv.crash"), L.T("set.priv.crash.sub"), GuiLocalSettings.GetBool("priv.sendCrashReports", false), Theme.Green,
            v => { GuiLocalSettings.SetBool("priv.sendCrashReports", v); RecordConsent("crash", v); });
        // The cloud toggle reads and writes CloudReputation.Enabled directly instead of a
        // GUI-local setting.
        AddToggleRow(card, 188, L.T("set.priv.cloud"), L.T("set.priv.cloud.sub"), CloudReputation.Enabled, Theme.Green,
            v => { CloudReputation.Enabled = v; RecordConsent("cloud", v); });
        p.Controls.Add(card);

        // The note card sits at y = 304, just below the 292 px privacy card with a 12 px gap.
        var note = MakeCard(0, 304, ContentWidth, 132, Theme.GreenSoft);
        note.Controls.Add(MakeLabel(L.T("set.priv.note"), Theme.Small(), Theme.FromHex("#0E6B49"), 16, 11, ContentWidth - 30));
        p.Controls.Add(note);
        return p;
    }

    /// <summary>Records an auditable consent decision (policy version + per-scope state) so data-processing
    /// consents are provable along with their GRANT and WITHDRAW timestamps. Local-only.</summary>
    private static void RecordConsent(string scope, bool granted)
    {
        // Writes three keys: the policy version, the scope state ("granted" or "withdrawn") and a
        // UTC timestamp in round-trip "o" format. Each call overwrites the previous entry for that
        // scope, so only the latest decision is kept.
        GuiLocalSettings.SetString("consent.version", "2026-06-28.1");
        GuiLocalSettings.SetString("consent." + scope, granted ? "granted" : "withdrawn");
        GuiLocalSettings.SetString("consent." + scope + ".at", DateTime.UtcNow.ToString("o"));
    }

    // ---------------------------------------------------------------- AI provider (cloud BYOK / local Ollama)
    private Panel BuildAI()
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 470);
        card.Controls.Add(IconBadge("ai", Color.White, Theme.Purple, 22, 18, 40));
        card.Controls.Add(MakeLabel(L.T("set.tab.ai"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 74, 20));
        card.Controls.Add(MakeLabel(L.T("set.ai.byok"), Theme.Small(), Theme.TextMuted, 74, 42, ContentWidth - 110));

        // Read once here to choose the starting radio button; Apply and the detect button write
        // the mode back later.
        var isLocal = AiProviders.IsLocal;
        var cloud = new RadioButton
        {
            Text = L.T("set.ai.cloud"), Checked = !isLocal, Font = Theme.Body(10f, FontStyle.Bold),
            ForeColor = Theme.TextDark, BackColor = Theme.Card, AutoSize = false,
            Location = new Point(24, 78), Size = new Size(220, 24)
        };
        var local = new RadioButton
        {
            Text = L.T("set.ai.localmode"), Checked = isLocal, Font = Theme.Body(10f, FontStyle.Bold),
            ForeColor = Theme.TextDark, BackColor = Theme.Card, AutoSize = false,
            Location = new Point(260, 78), Size = new Size(320, 24)
        };
        card.Controls.Add(cloud);
        card.Controls.Add(local);

        // ---- Cloud BYOK area
        var cloudArea = new Panel { Location = new Point(0, 112), Size = new Size(ContentWidth, 200), BackColor = Theme.Card };
        cloudArea.Controls.Add(MakeLabel(L.T("set.ai.provider"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 8));
        _provider.DropDownStyle = ComboBoxStyle.DropDownList;
        _provider.FlatStyle = FlatStyle.Flat;
        _provider.Font = Theme.Body(10f);
        _provider.Location = new Point(24, 30);
        _provider.Width = 360;
        // Items are cleared before they are added, so the list holds only these two entries.
        _provider.Items.Clear();
        _provider.Items.AddRange(["Google Gemini  (free tier, BYOK)", "Groq  (free tier, BYOK)"]);
        // Index 1 stands for the stored "groq" provider; any other stored value selects index 0.
        // Apply maps the index back the same way.
        _provider.SelectedIndex = AiProviders.CloudProvider == "groq" ? 1 : 0;
        cloudArea.Controls.Add(_provider);

        cloudArea.Controls.Add(MakeLabel(L.T("set.ai.apikey"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 74));
        var keyHost = new Card { Location = new Point(24, 96), Size = new Size(360, 42), CornerRadius = 10, FillColor = Theme.AppBackground };
        _apiKey.BorderStyle = BorderStyle.None;
        _apiKey.Font = Theme.Body(10f);
        _apiKey.UseSystemPasswordChar = true;
        // The key box always starts empty. A stored key is shown only in its masked form, through
        // keyState below.
        _apiKey.Text = "";
        _apiKey.BackColor = Theme.AppBackground;
        _apiKey.ForeColor = Theme.TextDark;
        _apiKey.Location = new Point(14, 12);
        _apiKey.Width = 330;
        keyHost.Controls.Add(_apiKey);
        cloudArea.Controls.Add(keyHost);
        var masked = AiKeyStore.Masked();
        // An empty masked string means no key is stored, and the "none" text is shown.
        var keyState = MakeLabel(
            masked.Length > 0 ? L.T("set.ai.key_saved", masked) : L.T("set.ai.key_none"),
            Theme.Small(8.5f), Theme.TextMuted, 24, 142);
        cloudArea.Controls.Add(keyState);

        _getKey.LinkColor = Theme.Purple;
        _getKey.ActiveLinkColor = Theme.Purple;
        _getKey.Font = Theme.Small(9f, FontStyle.Bold);
        _getKey.AutoSize = true;
        _getKey.Location = new Point(24, 164);
        _getKey.BackColor = Theme.Card;
        _getKey.LinkClicked += (_, _) =>
        {
            // The page opened depends on the selected provider index. A failed launch is ignored.
            var url = _provider.SelectedIndex == 1 ? "https://console.groq.com/keys" : "https://aistudio.google.com/apikey";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        };
        cloudArea.Controls.Add(_getKey);
        // Keeps the link text in step with the provider choice; it is also set once at the end of
        // BuildAI.
        _provider.SelectedIndexChanged += (_, _) => UpdateGetKeyLink();
        card.Controls.Add(cloudArea);

        // ---- Local Ollama area
        var localArea = new Panel { Location = new Point(0, 112), Size = new Size(ContentWidth, 200), BackColor = Theme.Card };
        localArea.Controls.Add(MakeLabel(L.T("set.ai.ollama_url"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 8));
        var urlHost = new Card { Location = new Point(24, 30), Size = new Size(280, 38), CornerRadius = 10, FillColor = Theme.AppBackground };
        var ollamaUrl = new TextBox
        {
            BorderStyle = BorderStyle.None, Font = Theme.Body(10f),
            BackColor = Theme.AppBackground, ForeColor = Theme.TextDark,
            Location = new Point(12, 10), Width = 254, Text = AiProviders.OllamaUrl
        };
        urlHost.Controls.Add(ollamaUrl);
        localArea.Controls.Add(urlHost);
        var detect = new FlatButton { Text = L.T("set.ai.detect"), Kind = ButtonKind.Outline, AccentColor = Theme.Purple, Size = new Size(140, 38), Location = new Point(316, 30) };
        localArea.Controls.Add(detect);

        localArea.Controls.Add(MakeLabel(L.T("set.ai.ollama_model"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 78));
        var modelCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(10f), Location = new Point(24, 100), Width = 360
        };
        // An empty stored model leaves the combo with no items and no selection.
        if (AiProviders.OllamaModel.Length > 0)
        {
            modelCombo.Items.Add(AiProviders.OllamaModel);
            modelCombo.SelectedIndex = 0;
        }
        localArea.Controls.Add(modelCombo);

        var ollamaStatus = MakeLabel(L.T("set.ai.ollama_hint"), Theme.Small(8.5f), Theme.TextMuted, 24, 134, ContentWidth - 80);
        localArea.Controls.Add(ollamaStatus);
        card.Controls.Add(localArea);

        // ---- Result + actions (shared)
        var result = MakeLabel("", Theme.Small(9f, FontStyle.Bold), Theme.TextMuted, 24, 322, ContentWidth - 48);
        card.Controls.Add(result);

        var saveBtn = new FlatButton { Text = L.T("set.ai.save"), Kind = ButtonKind.Primary, AccentColor = Theme.Purple, Size = new Size(110, 42), Location = new Point(24, 358) };
        var testBtn = new FlatButton { Text = L.T("set.ai.test"), Kind = ButtonKind.Outline, AccentColor = Theme.Purple, Size = new Size(160, 42), Location = new Point(146, 358) };
        card.Controls.Add(saveBtn);
        card.Controls.Add(testBtn);

        // Collects the mode, provider, key, Ollama URL and model from the form and saves them in
        // one call. The key box is cleared afterwards, so the secret does not stay in the text
        // box.
        void Apply()
        {
            var mode = local.Checked ? "local" : "cloud";
            var cloudProvider = _provider.SelectedIndex == 1 ? "groq" : "gemini";
            // A blank key field keeps the currently stored key.
            var key = _apiKey.Text.Trim().Length > 0 ? _apiKey.Text.Trim() : null;
            AiProviders.Save(mode, cloudProvider, key, ollamaUrl.Text.Trim(), (modelCombo.Text ?? "").Trim());
            _apiKey.Text = "";
        }

        void Flip()
        {
            cloudArea.Visible = cloud.Checked;
            localArea.Visible = local.Checked;
        }
        cloud.CheckedChanged += (_, _) => Flip();
        local.CheckedChanged += (_, _) => Flip();
        // Sets the initial visibility, since CheckedChanged only fires on later changes.
        Flip();

        saveBtn.Click += (_, _) =>
        {
            Apply();
            result.ForeColor = Theme.Green;
            result.Text = L.T("set.ai.saved.body");
            // The label is refreshed from the store after saving, so it shows the masked form of
            // the key that was just entered, if any.
            keyState.Text = AiKeyStore.Masked().Length > 0 ? L.T("set.ai.key_saved", AiKeyStore.Masked()) : L.T("set.ai.key_none");
        };
        testBtn.Click += async (_, _) =>
        {
            // Saves first, so the test runs against what is on screen rather than the previously
            // stored settings.
            Apply();
            result.ForeColor = Theme.TextMuted;
            result.Text = L.T("set.ai.testing");
            // The button is disabled while the test runs so it cannot start a second test, and
            // finally turns it back on after success or an exception.
            testBtn.Enabled = false;
            try
            {
                var r = await AiProviders.TestAsync();
                result.ForeColor = r.Ok ? Theme.Green : Theme.Amber;
                result.Text = (r.Ok ? "✓ " : "✗ ") + r.Message;
            }
            catch (Exception ex)
            {
                result.ForeColor = Theme.Amber;
                result.Text = "✗ " + ex.Message;
            }
            finally
            {
                testBtn.Enabled = true;
            }
        };
        detect.Click += async (_, _) =>
        {
            // Probe using the URL typed here (persist it so the model list comes from the right host).
            AiProviders.Save("local", AiProviders.CloudProvider, null, ollamaUrl.Text.Trim(), (modelCombo.Text ?? "").Trim());
            ollamaStatus.ForeColor = Theme.TextMuted;
            ollamaStatus.Text = L.T("set.ai.detecting");
            detect.Enabled = false;
            try
            {
                var probe = await AiProviders.OllamaStatusAsync();
                if (!probe.Running)
                {
                    ollamaStatus.ForeColor = Theme.Amber;
                    ollamaStatus.Text = L.T("set.ai.ollama_missing");
                }
                else if (probe.Models.Count == 0)
                {
                    ollamaStatus.ForeColor = Theme.Amber;
                    ollamaStatus.Text = L.T("set.ai.ollama_nomodel");
                }
                else
                {
                    // The typed model is remembered before the list is replaced. It is restored
                    // only if the probe reports it; otherwise the first detected model stays
                    // selected.
                    var keep = modelCombo.Text ?? "";
                    modelCombo.Items.Clear();
                    foreach (var m in probe.Models)
                    {
                        modelCombo.Items.Add(m);
                    }
                    modelCombo.SelectedIndex = 0;
                    if (keep.Length > 0 && probe.Models.Contains(keep))
                    {
                        modelCombo.Text = keep;
                    }
                    ollamaStatus.ForeColor = Theme.Green;
                    // Reports how many models were found. The first two branches cover an
                    // unreachable server and a server with no models.
                    ollamaStatus.Text = L.T("set.ai.ollama_found", probe.Models.Count);
                }
            }
            catch (Exception ex)
            {
                ollamaStatus.ForeColor = Theme.Amber;
                ollamaStatus.Text = ex.Message;
            }
            finally
            {
                detect.Enabled = true;
            }
        };

        UpdateGetKeyLink();
        p.Controls.Add(card);
        return p;
    }

    /// <summary>
    /// Index 1 gets its own provider-specific text; every other index gets the default text.
    /// </summary>
    private void UpdateGetKeyLink() =>
        _getKey.Text = _provider.SelectedIndex == 1 ? L.T("set.ai.getkey.groq") : L.T("set.ai.getkey");

    // ---------------------------------------------------------------- Scheduled Scans (sub-panel)
    private Panel BuildSchedule(IScanEngine engine)
    {
        var p = NewPanel();
        // The schedule is read once when the panel is built; later edits go straight to the engine
        // through Apply.
        var schedule = engine.GetSchedule();
        AddBackLink(p);

        var card = MakeCard(0, 40, ContentWidth, 320);
        card.Controls.Add(IconBadge("update", Theme.Primary, Theme.FromHex("#E7F0FB"), 22, 18, 40));
        card.Controls.Add(MakeLabel(L.T("set.sched.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 74, 20));
        card.Controls.Add(MakeLabel(L.T("set.sched.sub.service"), Theme.Small(), Theme.TextMuted, 74, 42, ContentWidth - 160));

        var enabled = new ToggleSwitch { Checked = schedule.Enabled, OnColor = Theme.Green, Location = new Point(ContentWidth - 74, 26) };
        card.Controls.Add(enabled);

        card.Controls.Add(MakeLabel(L.T("set.sched.starttime"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 84));
        var timePicker = new DateTimePicker
        {
            Format = DateTimePickerFormat.Time, ShowUpDown = true, Font = Theme.Body(10f),
            Location = new Point(24, 104), Width = 110
        };
        // The picker shows only the time, so the stored time of day is placed on today's date.
        timePicker.Value = DateTime.Today.Add(schedule.Time.ToTimeSpan());
        card.Controls.Add(timePicker);

        card.Controls.Add(MakeLabel(L.T("set.sched.scantype"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 170, 84));
        var type = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(10f), Location = new Point(170, 104), Width = 180
        };
        type.Items.AddRange([L.T("set.scantype.quick"), L.T("set.scantype.full"), L.T("set.scantype.system"), L.T("set.scantype.custom")]);
        // Clamped to 0–3 to match the four scan-type items. Apply casts the index back the same
        // way.
        type.SelectedIndex = Math.Clamp((int)schedule.ScanType, 0, 3);
        card.Controls.Add(type);

        card.Controls.Add(MakeLabel(L.T("set.sched.days"), Theme.Small(9f, FontStyle.Bold), Theme.TextDark, 24, 150));
        var dayNames = new[] { L.T("set.day.sun"), L.T("set.day.mon"), L.T("set.day.tue"), L.T("set.day.wed"), L.T("set.day.thu"), L.T("set.day.fri"), L.T("set.day.sat") };
        var dayChips = new ChipToggle[7];
        // Chip d matches schedule.Days[d], with Sunday at 0 as in DayOfWeek. A Days array shorter
        // than d+1 leaves the chip unselected.
        for (var d = 0; d < 7; d++)
        {
            dayChips[d] = new ChipToggle
            {
                Text = dayNames[d],
                Selected = schedule.Days.Length > d && schedule.Days[d],
                Accent = Theme.Primary,
                Location = new Point(24 + d * 52, 172)
            };
            card.Controls.Add(dayChips[d]);
        }

        var summary = MakeCard(24, 222, ContentWidth - 48, 40, Theme.FromHex("#E7F0FB"));
        var summaryLbl = MakeLabel(NextRunSummary(schedule), Theme.Body(9.5f, FontStyle.Bold), Theme.Primary, 16, 11, ContentWidth - 80);
        summary.Controls.Add(summaryLbl);
        card.Controls.Add(summary);

        // Rebuilds the whole schedule from every control and pushes it to the engine, then
        // refreshes the next-run line. TimeOnly.FromDateTime drops the date part of the picker
        // value.
        void Apply()
        {
            var days = dayChips.Select(c => c.Selected).ToArray();
            var s = new ScheduleConfig(
                enabled.Checked,
                TimeOnly.FromDateTime(timePicker.Value),
                days,
                (ScanKind)Math.Clamp(type.SelectedIndex, 0, 3));
            engine.SetSchedule(s);
            summaryLbl.Text = NextRunSummary(s);
        }
        // Handlers are wired after the initial values are set, so loading the panel does not write
        // the schedule back.
        enabled.CheckedChanged += (_, _) => Apply();
        timePicker.ValueChanged += (_, _) => Apply();
        type.SelectedIndexChanged += (_, _) => Apply();
        foreach (var c in dayChips)
        {
            c.Click += (_, _) => Apply();
        }

        p.Controls.Add(card);
        return p;
    }

    // ---------------------------------------------------------------- Exclusions (sub-panel)
    private Panel BuildExclusions(IScanEngine engine)
    {
        var p = NewPanel();
        AddBackLink(p);
        var card = MakeCard(0, 40, ContentWidth, 400);
        card.Controls.Add(MakeLabel(L.T("set.excl.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        card.Controls.Add(MakeLabel(L.T("set.excl.sub.live"), Theme.Small(), Theme.TextMuted, 22, 40, ContentWidth - 60));

        // Rebuilds the dynamic part of the card from engine.GetExclusions(). Every control tagged
        // "excl-row" (the item rows, the input row and both add buttons) is removed first; the
        // untagged title and subtitle stay.
        void Render()
        {
            // ToList copies the matches first, because the loop removes items from the collection
            // it is iterating.
            foreach (var c in card.Controls.OfType<Control>().Where(c => c.Tag as string == "excl-row").ToList())
            {
                card.Controls.Remove(c);
            }
            var y = 70;
            foreach (var item in engine.GetExclusions())
            {
                // Any kind other than Folder or Extension gets the file label.
                var kindKey = item.Kind switch
                {
                    ExclusionKind.Folder => "set.excl.kind.folder",
                    ExclusionKind.Extension => "set.excl.kind.ext",
                    _ => "set.excl.kind.file",
                };
                var row = MakeCard(22, y, ContentWidth - 44, 46, Theme.AppBackground);
                row.Tag = "excl-row";
                row.Controls.Add(IconBadge(item.Kind == ExclusionKind.Folder ? "dashboard" : "file", Theme.Primary, Theme.Card, 10, 7, 32));
                row.Controls.Add(MakeLabel(item.Path, Theme.Mono(9f), Theme.TextDark, 52, 9, ContentWidth - 220));
                row.Controls.Add(new Pill { Text = L.T(kindKey), PillColor = Theme.Card, PillText = Theme.TextMuted, Font = Theme.Small(8f, FontStyle.Bold), Size = new Size(82, 22), Location = new Point(52, 24) });
                var remove = new FlatButton { Text = L.T("web.trusted.remove"), Kind = ButtonKind.Soft, AccentColor = Theme.Red, Size = new Size(90, 30), Location = new Point(ContentWidth - 44 - 104, 8) };
                // Each remove button keeps its own item and re-renders after the engine drops it.
                var captured = item;
                remove.Click += (_, _) =>
                {
                    engine.RemoveExclusion(captured);
                    Render();
                };
                row.Controls.Add(remove);
                card.Controls.Add(row);
                // Rows are 46 px tall and placed 52 px apart, starting at y = 70; with two
                // exclusions the input row lands at 70 + 104 + 6 = 180.
                y += 52;
            }

            // input row for adding an extension + Add File / Add Folder buttons
            var inputRow = MakeCard(22, y + 6, ContentWidth - 44 - 292, 44, Theme.AppBackground);
            inputRow.Tag = "excl-row";
            var input = new TextBox
            {
                BorderStyle = BorderStyle.None, Font = Theme.Body(10f), BackColor = Theme.AppBackground,
                ForeColor = Theme.TextDark, Location = new Point(14, 14), Width = inputRow.Width - 28
            };
            input.PlaceholderText = L.T("set.excl.placeholder");
            inputRow.Controls.Add(input);
            card.Controls.Add(inputRow);

            // Both add buttons are tagged as well, so each Render replaces them instead of
            // stacking duplicates.
            var addFile = new FlatButton { Text = L.T("set.excl.addfile"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary, IconName = "file", Size = new Size(120, 44), Location = new Point(ContentWidth - 44 - 256, y + 6) };
            addFile.Tag = "excl-row";
            addFile.Click += (_, _) =>
            {
                using var dlg = new OpenFileDialog { Title = L.T("set.excl.addfile"), Filter = "All files|*.*" };
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    engine.AddExclusion(new ExclusionItem(dlg.FileName, ExclusionKind.File));
                    Render();
                }
            };
            var addFolder = new FlatButton { Text = L.T("set.excl.addfolder"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary, IconName = "dashboard", Size = new Size(126, 44), Location = new Point(ContentWidth - 44 - 126, y + 6) };
            addFolder.Tag = "excl-row";
            addFolder.Click += (_, _) =>
            {
                using var dlg = new FolderBrowserDialog { Description = L.T("set.excl.addfolder") };
                // A blank folder path is rejected even when the dialog returns OK.
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    engine.AddExclusion(new ExclusionItem(dlg.SelectedPath, ExclusionKind.Folder));
                    Render();
                }
            };

            // Extension add path: press Enter inside the input
            input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                {
                    return;
                }
                var text = input.Text.Trim();
                // Blank text and the placeholder string are both ignored.
                if (text.Length == 0 || text == L.T("set.excl.placeholder"))
                {
                    return;
                }
                // Only text starting with "." or "*." is added, for example "*.log" becomes ".log"
                // after TrimStart. Any other text is ignored and stays in the box.
                if (text.StartsWith('.') || text.StartsWith("*."))
                {
                    engine.AddExclusion(new ExclusionItem(text.TrimStart('*'), ExclusionKind.Extension));
                    input.Text = "";
                    Render();
                }
            };
            card.Controls.Add(addFile);
            card.Controls.Add(addFolder);
            // The card grows with the list but never drops below 360 px.
            card.Height = Math.Max(360, y + 70);
        }
        Render();
        p.Controls.Add(card);
        return p;
    }

    // ---------------------------------------------------------------- Engine detail (sub-panel)
    private Panel BuildEngine(IScanEngine engine)
    {
        var p = NewPanel();
        AddBackLink(p);

        var card = MakeCard(0, 40, ContentWidth, 220);
        card.Controls.Add(MakeLabel(L.T("set.eng.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        card.Controls.Add(MakeLabel(L.T("set.eng.honest"), Theme.Body(), Theme.TextDark, 22, 56, ContentWidth - 60));
        card.Controls.Add(MakeLabel(L.T("set.eng.honest.sub"), Theme.Small(), Theme.TextMuted, 22, 100, ContentWidth - 60));
        p.Controls.Add(card);
        return p;
    }

    // ---------------------------------------------------------------- helpers
    private static string NextRunSummary(ScheduleConfig s)
    {
        // Returns the disabled text when scheduling is off or no day is selected.
        if (!s.Enabled || !s.Days.Any(d => d))
        {
            return L.T("set.sched.disabled");
        }
        var now = DateTime.Now;
        // Offsets 0–7 cover today and the same weekday next week. For example, if only Monday at
        // 09:00 is selected and it is Monday 10:00, offset 0 is already past, so offset 7 returns
        // next Monday.
        for (var offset = 0; offset < 8; offset++)
        {
            var candidate = now.Date.AddDays(offset);
            // Days is indexed by DayOfWeek, with Sunday as 0, which matches the order of the day
            // chips.
            if (!s.Days[(int)candidate.DayOfWeek])
            {
                continue;
            }
            var dt = candidate.Add(s.Time.ToTimeSpan());
            if (dt > now)
            {
                return L.T("set.sched.next", dt.ToString("dddd HH:mm"));
            }
        }
        return L.T("set.sched.disabled");
    }

    private void AddBackLink(Panel p)
    {
        var back = new FlatButton
        {
            Text = L.T("set.back"),
            IconName = "dashboard",
            Kind = ButtonKind.Outline,
            AccentColor = Theme.Primary,
            Size = new Size(190, 32),
            Location = new Point(0, 0)
        };
        // Goes back by selecting the first tab, whose change handler hides the open sub-panel.
        back.Click += (_, _) => SelectTab(0);
        p.Controls.Add(back);
    }

    /// <summary>
    /// Adds a title, a subtitle and a right-aligned switch at row offset y. The switch is returned
    /// so callers can disable it, as the privacy panel does.
    /// </summary>
    private ToggleSwitch AddToggleRow(Control host, int y, string title, string subtitle, bool on, Color onColor, Action<bool>? onChange = null)
    {
        var titleLabel = MakeLabel(title, Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 22, y);
        host.Controls.Add(titleLabel);
        host.Controls.Add(MakeLabel(subtitle, Theme.Small(8.5f), Theme.TextMuted, 22, y + 18, ContentWidth - 140));
        var toggle = new ToggleSwitch { Checked = on, OnColor = onColor, Location = new Point(ContentWidth - 74, y + 4) };
        // Keeps the switch 4 px below the title if the title label is moved later.
        titleLabel.LocationChanged += (_, _) => toggle.Top = titleLabel.Top + 4;
        // With no callback, the switch changes only visually and nothing is saved.
        if (onChange is not null)
        {
            toggle.CheckedChanged += (_, _) => onChange(toggle.Checked);
        }
        host.Controls.Add(toggle);
        return toggle;
    }
}
