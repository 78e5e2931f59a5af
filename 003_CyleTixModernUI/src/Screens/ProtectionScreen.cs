/*
 * Builds the protection dashboard. The header carries a pill counting active modules, followed by
 * a four-tab bar. Tab 0 is a shields page with one row per engine module plus a scope card. Tabs 1
 * to 3 show pages of an embedded privacy screen. Every module's state comes from
 * CommercialFeatureStatus.Resolve against one runtime snapshot taken in the constructor, so the
 * header count and each row agree. Flipping a row's toggle writes to the engine and then asks
 * MainForm to rebuild the active screen, which produces a fresh snapshot.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;


internal sealed class ProtectionScreen : ScreenBase
{
    readonly PillTabBar _tabs = new();
    Panel? _shields;
    PrivacyProtectionScreen? _privacy;
    /// <summary>
    /// Capability flags captured once at construction; StateOf feeds them to the resolver for every
    /// module, so they only change when the screen is built again.
    /// </summary>
    CommercialFeatureRuntime _runtime;

    public ProtectionScreen(IScanEngine engine) : base(engine)
    {
        var health = ProductHealthSnapshot.From(engine, LicenseStatusResolver.HasActiveEntitlement());
        // The file-shield flag is true only when a shield instance exists, reports Running, and
        // has FileShieldEnabled set; a null Current gives false.
        _runtime = new CommercialFeatureRuntime(
            health.CanOnDemandScan,
            GuiRealtimeShield.Current?.Running == true && GuiRealtimeShield.FileShieldEnabled,
            GuiRealtimeShield.UsbScanEnabled,
            health.NetworkEnforcementActive,
            health.KernelEnforcementActive);
        var modules = engine.GetModules();
        var active = modules.Count(m => StateOf(m) == CommercialFeatureState.Active);
        var stat = L.T("prot.active_count", active, modules.Count);
        // Clamps the pill width to 160..240: a ContentWidth of 800 gives 200, 1200 gives 240, and
        // 400 gives 160.
        var pillWidth = Math.Min(240, Math.Max(160, ContentWidth / 4));
        // The font is shrunk, down to 7.5pt, to fit the width minus 28px left for the dot and
        // padding.
        var pill = new Pill
        {
            Text = stat,
            PillColor = active > 0 ? Theme.GreenSoft : Color.FromArgb(255, 244, 219),
            PillText = active > 0 ? Theme.Green : Theme.Amber,
            ShowDot = true,
            DotColor = active > 0 ? Theme.Green : Theme.Amber,
            Font = Draw.FitFont(stat, Theme.Small(9f, FontStyle.Bold), pillWidth - 28, 7.5f),
            Size = new Size(pillWidth, 30)
        };
        // AddHeader returns the y for the tab bar; pages start 54px lower, which is the 40px bar
        // plus a 14px gap.
        var tabsY = AddHeader(L.T("prot.title"), L.T("prot.subtitle"), pill);
        var pageY = tabsY + 54;

        _tabs.Location = new Point(0, tabsY); _tabs.Size = new Size(ContentWidth, 40);
        _tabs.SetTabs(L.T("privacy.tab.shields"), L.T("privacy.tab.banking"), L.T("privacy.tab.camera"), L.T("privacy.tab.folder"));
        Body.Controls.Add(_tabs);
        // Records what Body holds after the header and tabs. Everything AddModuleRow and
        // AddScopeCard add to Body after this point is later moved into the shields panel, so
        // those calls must stay between this snapshot and the move.
        var headerControls = Body.Controls.Cast<Control>().ToHashSet();

        var y = 0;
        foreach (var m in modules)
        {
            // Only these three ids get a manage button, which narrows the text area in their row.
            var hasManage = m.Id is "ips" or "web" or "firewall";
            var rowH = 72;
            AddModuleRow(y, m, rowH, hasManage);
            // Rows are 72px with a 6px gap, so n modules put the scope card at y = 78n. The rows
            // use y from 0 because the panel itself is offset to pageY.
            y += rowH + 6;
        }
        var scopeHeight = AddScopeCard(y); y += scopeHeight;

        // The panel height is the content height plus a 16px bottom margin.
        _shields = new Panel { Location = new Point(0, pageY), Size = new Size(ContentWidth, y + 16) };
        foreach (var ctrl in Body.Controls.Cast<Control>().Where(c => !headerControls.Contains(c)).ToArray())
        {
            Body.Controls.Remove(ctrl);
            _shields.Controls.Add(ctrl);
        }
        Body.Controls.Add(_shields);

        // PendingContentWidth holds this screen's ContentWidth only while the nested privacy
        // screen is constructed, then gets its earlier value back.
        var prev = PendingContentWidth;
        PendingContentWidth = ContentWidth;
        // The nested screen neither scrolls nor docks and has a fixed 1250px height, so only this
        // outer screen scrolls.
        _privacy = new PrivacyProtectionScreen(engine)
        {
            AutoScroll = false, Dock = DockStyle.None,
            Location = new Point(0, pageY), Size = new Size(ContentWidth, 1250),
            Visible = false
        };
        PendingContentWidth = prev;
        Body.Controls.Add(_privacy);

        _tabs.SelectedIndexChanged += (_, _) =>
        {
            // Scrolls back to the top so the newly chosen page starts in view.
            AutoScrollPosition = Point.Empty;
            _shields!.Visible = _tabs.SelectedIndex == 0;
            _privacy!.Visible = _tabs.SelectedIndex > 0;
            // Tab indexes 1..3 map to privacy pages 0..2.
            if (_tabs.SelectedIndex > 0) _privacy.ShowOnlyPage(_tabs.SelectedIndex - 1);
            // The content height follows whichever page is now visible.
            SetContentHeight(pageY + (_tabs.SelectedIndex == 0 ? _shields!.Height : _privacy!.Height) + 16);
        };
        SetContentHeight(pageY + _shields.Height + 16);
    }

    public void SelectTab(int tab) => _tabs.SelectedIndex = tab;

    // Index 0 = Shields; privacy sub-tabs follow at indexes 1..3.
    public void SelectPrivacyTab(int tab) => SelectTab(tab + 1);

    /// <summary>
    /// Adds a fixed 184px card with four labels at y 14, 38, 78 and 140. All but the title have
    /// AutoSize off and fixed heights, so longer text is clipped. Returns the height so the caller
    /// can advance y.
    /// </summary>
    int AddScopeCard(int y)
    {
        const int height = 184;
        var card = MakeCard(0, y, ContentWidth, height, Theme.FromHex("#F0F6FC"));
        // Leaves an 18px margin on each side, with a floor of 120.
        var innerWidth = Math.Max(120, ContentWidth - 36);

        var title = MakeLabel(L.T("prot.scope.title"), Theme.Heading(11f, FontStyle.Bold), Theme.TextDark,
            18, 14, innerWidth); title.Height = 22; card.Controls.Add(title);
        var body = MakeLabel(L.T("prot.scope.body"), Theme.Small(9f, FontStyle.Regular), Theme.TextDark, 18, 38, innerWidth);
        body.AutoSize = false; body.Height = 36; card.Controls.Add(body);
        var limits = MakeLabel(L.T("prot.recovery.scope"), Theme.Small(8.5f, FontStyle.Regular), Theme.TextDark,
            18, 78, innerWidth);
        limits.AutoSize = false; limits.Height = 58; card.Controls.Add(limits);
        var wsc = MakeLabel(L.T("prot.wsc.pending"), Theme.Small(8.5f, FontStyle.Regular), Theme.TextMuted,
            18, 140, innerWidth);
        wsc.AutoSize = false; wsc.Height = 30; card.Controls.Add(wsc);
        Body.Controls.Add(card);
        return height;
    }

    void AddModuleRow(int y, ProtectionModule m, int rowH, bool hasManage)
    {
        var card = MakeCard(0, y, ContentWidth, rowH);
        var iconColor = m.IsAi ? Theme.Purple : Theme.Primary;
        var iconBack = m.IsAi ? Theme.PurpleSoft : Theme.FromHex("#E7F0FB");
        var icon = ModuleIcons.TryGetValue(m.Id, out var f) ? f : "shield";
        card.Controls.Add(IconBadge(icon, iconColor, iconBack, 18, 15, 42));

        // x where the status chip starts. The toggle sits at right+120, and 192px is reserved at
        // the card's right edge for both.
        var right = ContentWidth - 176 - 16;
        // Width for the status line. With ContentWidth 800 and a manage button: right = 608, 608 −
        // 116 = 492, and 492 − 88 = 404.
        var nameMax = Math.Max(100, (hasManage ? right - 116 : right) - 76 - 12);
        var nameKey = "prot.mod." + m.Id;
        var moduleName = L.T(nameKey);
        // When the lookup returns the key unchanged, the module's own Name is used instead.
        if (moduleName == nameKey) moduleName = m.Name;
        var nameX = 76;
        if (m.IsAi)
        {
            var chip = new Pill
            {
                Text = "AI", PillColor = Theme.Purple, PillText = Color.White,
                Font = Theme.Small(8f, FontStyle.Bold), Size = new Size(38, 20), Location = new Point(76, 11)
            };
            card.Controls.Add(chip);
            // Moves the name past the 38px AI chip and drops a leading "AI " because the chip
            // already shows it.
            nameX = 122;
            if (moduleName.StartsWith("AI ", StringComparison.OrdinalIgnoreCase))
                moduleName = moduleName[3..].TrimStart();
        }
        // Capitalises what remains for AI modules, so "AI guard" becomes "Guard".
        if (m.IsAi && moduleName.Length > 0) moduleName = char.ToUpper(moduleName[0]) + moduleName[1..];
        var nameWidth = Math.Max(60, (hasManage ? right - 116 : right) - nameX - 12);
        var nameLabel = MakeLabel(moduleName, Theme.Body(10.5f, FontStyle.Bold), Theme.TextDark, nameX, 12, nameWidth);
        nameLabel.Height = 24; nameLabel.AutoEllipsis = true;
        card.Controls.Add(nameLabel);

        var state = StateOf(m);
        // Active picks a per-module text. Both "usb" and unknown ids fall back to
        // "prot.status.on".
        var statusKey = state switch
        {
            CommercialFeatureState.Active => m.Id == "rtshield" ? "prot.status.usermode_active"
                : m.Id == "aiguard" ? "prot.status.aiguard" : m.Id == "web" ? "prot.status.web"
                : m.Id == "firewall" ? "prot.status.firewall" : m.Id == "usb" ? "prot.status.on"
                : m.Id == "email" ? "prot.status.email" : m.Id == "ips" ? "prot.status.ips"
                : "prot.status.on",
            CommercialFeatureState.Monitoring => "prot.status.observe",
            CommercialFeatureState.RequiresDriver => "prot.status.unverified",
            _ => "prot.status.off"
        };
        var stateText = state == CommercialFeatureState.Off ? L.T("prot.status.off") : L.T(statusKey);
        // An active USB module shows its own Description rather than localised text.
        if (m.Id == "usb" && state == CommercialFeatureState.Active) stateText = m.Description;

        var descY = 38;
        var desc = MakeLabel(stateText, Theme.Small(8.75f, FontStyle.Regular), Theme.TextMuted, 76, descY, nameMax);
        // The font shrinks to fit nameMax, down to 7pt. The line always starts at x 76, even when
        // an AI chip shifts the name.
        desc.Font = Draw.FitFont(stateText, Theme.Small(8.75f, FontStyle.Regular), nameMax, 7f);
        desc.Height = 22; desc.AutoEllipsis = true;
        card.Controls.Add(desc);

        var (stateKey, stateFill, stateTextColor) = state switch
        {
            CommercialFeatureState.Active => ("prot.state.active", Theme.GreenSoft, Theme.Green),
            CommercialFeatureState.Monitoring => ("prot.state.observe", Color.FromArgb(255, 244, 219), Theme.Amber),
            CommercialFeatureState.RequiresDriver => ("prot.state.unverified", Color.FromArgb(255, 244, 219), Theme.Amber),
            _ => ("prot.state.off", Theme.FromHex("#EEF1F5"), Theme.TextMuted)
        };
        var stateLabel = L.T(stateKey);
        const int chipW = 112, chipH = 26;
        var chipY = 23;
        var statusChip = new Pill
        {
            Text = stateLabel, PillColor = stateFill, PillText = stateTextColor, ShowDot = true, DotColor = stateTextColor,
            Font = Draw.FitFont(stateLabel, Theme.Small(8.5f, FontStyle.Bold), chipW - 20, 7.5f),
            Size = new Size(chipW, chipH), Location = new Point(right, chipY)
        };
        card.Controls.Add(statusChip);

        // Shown as on only when the module is enabled and resolves to Active or Monitoring. The
        // toggle is disabled while the state is RequiresDriver.
        var toggle = new ToggleSwitch { Checked = m.Enabled && state is CommercialFeatureState.Active or CommercialFeatureState.Monitoring, Enabled = state != CommercialFeatureState.RequiresDriver, OnColor = Theme.Green, Location = new Point(right + 120, chipY - 1) };
        // Writes to the engine, then triggers a rebuild because _runtime and the labels are not
        // refreshed in place.
        toggle.CheckedChanged += (_, _) =>
        {
            Engine.SetModuleEnabled(m.Id, toggle.Checked);
            (FindForm() as MainForm)?.RebuildActiveScreen();
        };
        card.Controls.Add(toggle);

        if (hasManage)
        {
            var manageText = L.T("prot.manage");
            // "ips" routes to "ips"; "web" and "firewall" both route to "web".
            var targetRoute = m.Id == "ips" ? "ips" : "web";
            // Centred vertically: (72 − 28) / 2 = 22.
            var btn = new FlatButton
            {
                Text = manageText, Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
                Font = Draw.FitFont(manageText, Theme.Small(8.25f, FontStyle.Bold), 168, 7f),
                Size = new Size(108, 28), Location = new Point(right - 116, (rowH - 28) / 2)
            };
            btn.Click += (_, _) => OnNavigate?.Invoke(targetRoute);
            card.Controls.Add(btn);
        }
        Body.Controls.Add(card);
    }

    CommercialFeatureState StateOf(ProtectionModule module) =>
        CommercialFeatureStatus.Resolve(module, _runtime);

    /// <summary>
    /// Ids missing from this map fall back to the "shield" icon in AddModuleRow.
    /// </summary>
    static readonly Dictionary<string, string> ModuleIcons = new()
    {
        ["rtshield"] = "shield-check", ["aiguard"] = "brain", ["web"] = "globe", ["firewall"] = "fire",
        ["usb"] = "usb", ["email"] = "mail", ["ips"] = "shield-check"
    };
}
