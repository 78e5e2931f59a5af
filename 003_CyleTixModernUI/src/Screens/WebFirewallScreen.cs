/*
 * Builds a four-tab screen for web protection, firewall settings, trusted-site exclusions and an
 * embedded LAN inspector, all hosted in one panel under a header pill that summarizes protection
 * state. The constructor reads protection status from a shared provider, builds each tab's panel
 * once, and shows only the selected one. Two things resize the host panel and the scrollable
 * content: tab switches and the inspector's own layout changes. The exclusions tab rebuilds its
 * list from the engine after every add or remove. Settings toggles write through to the provider
 * and the engine, then ask the realtime shield to reapply its settings.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

internal sealed class WebFirewallScreen : ScreenBase
{
    private readonly Panel _host = new();
    private readonly Panel[] _panels;
    private readonly PillTabBar _tabs = new();
    /// <summary>
    /// Shared status and settings source; the header, overview and settings tabs all read from this
    /// one instance.
    /// </summary>
    private readonly NetworkProtectionStatusProvider _net = new();
    private LanInspectorScreen? _lan;

    /// <summary>
    /// Reports the embedded inspector's readiness, and falls back to true when no inspector exists.
    /// </summary>
    public bool CaptureDataReady => _lan?.CaptureDataReady ?? true;

    public void SelectLanMode(int mode)
    {
        _lan?.SelectMode(mode);
    }

    /// <summary>
    /// Setting the index raises the tab bar's change event, so visibility and host height follow
    /// through the handlers wired in the constructor.
    /// </summary>
    public void SelectTab(int index)
    {
        _tabs.SelectedIndex = index;
    }

    public WebFirewallScreen(IScanEngine engine) : base(engine)
    {
        // Status is refreshed before it is read, so the pill reflects current values. Protection
        // counts as active only when enforcement, web protection and firewall are all on.
        NetworkProtectionStatusProvider.RefreshReadOnlyStatus();
        var active = _net.EnforcementActive && _net.WebProtectionEnabled && _net.FirewallEnabled;
        var pill = new Pill
        {
            Text = active ? L.T("web.pill.active") : L.T("web.pill.inactive"),
            PillColor = active ? Theme.GreenSoft : Color.FromArgb(255, 244, 219),
            PillText = active ? Theme.Green : Theme.Amber,
            ShowDot = true,
            DotColor = active ? Theme.Green : Theme.Amber,
            Font = Theme.Small(9, FontStyle.Bold),
            Size = new Size(190, 30)
        };
        var headerBottom = AddHeader(L.T("web.title"), L.T("web.subtitle"), pill);

        _tabs.Location = new Point(0, headerBottom);
        _tabs.Size = new Size(ContentWidth, 40);
        _tabs.SetTabs([L.T("web.tab.overview"), L.T("web.tab.settings"), L.T("web.tab.exclusions"), L.T("lan.tab")]);
        Body.Controls.Add(_tabs);
        // The 50-pixel offset leaves the 40-pixel tab bar plus a 10-pixel gap above the host
        // panel.
        var hostY = headerBottom + 50;
        _host.Location = new Point(0, hostY);
        _host.Size = new Size(ContentWidth, 580);
        _host.BackColor = Theme.AppBackground;
        Body.Controls.Add(_host);

        // The pending width is set to this screen's content width only while the inspector is
        // constructed. The previous value is restored right after.
        var savedPendingWidth = PendingContentWidth;
        PendingContentWidth = ContentWidth;
        _lan = new LanInspectorScreen(engine)
        {
            AutoScroll = false,
            Dock = DockStyle.None,
            Size = new Size(ContentWidth, 1080)
        };
        _lan.ShowEmbeddedPages();
        PendingContentWidth = savedPendingWidth;
        // The inspector is placed undocked inside a wrapper panel, so its height can be copied
        // onto the wrapper whenever the inspector relayouts.
        var lanPage = NewPanel();
        lanPage.Height = 1100;
        lanPage.Controls.Add(_lan);
        // Array order must match the tab labels, because the tab index is used directly as an
        // index into _panels.
        _panels = [BuildOverview(), BuildSettings(), BuildExclusions(), lanPage];
        foreach (var panel in _panels) { panel.Visible = false; _host.Controls.Add(panel); }
        _panels[0].Visible = true;
        // Visibility handler, subscribed before the sizing handler below. On a switch, panels are
        // shown or hidden before heights are recalculated.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            for (var index = 0; index < _panels.Length; index++)
            {
                _panels[index].Visible = index == _tabs.SelectedIndex;
            }
        };
        // The inspector can change its own height after a page switch; the host grows to match
        // only while the inspector tab (index 3) is shown, and the other tabs go back to their own
        // panel height, never less than 580.
        _lan.PageLayoutChanged += () =>
        {
            lanPage.Height = _lan.Height;
            // Example: on the exclusions tab with three sites, that panel is 350 high, so the host
            // stays at Math.Max(580, 350) = 580.
            _host.Height = _tabs.SelectedIndex == 3 ? _lan.Height : Math.Max(580, _panels[_tabs.SelectedIndex].Height);
            // The extra 10 pixels leave a bottom margin below the host within the scrollable
            // content.
            SetContentHeight(hostY + _host.Height + 10);
        };
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            lanPage.Height = _lan.Height;
            _host.Height = _tabs.SelectedIndex == 3 ? _lan.Height : Math.Max(580, _panels[_tabs.SelectedIndex].Height);
            SetContentHeight(hostY + _host.Height + 10);
        };
        // Runs the same sizing once at construction, so the initial content height matches tab 0
        // before any event fires.
        lanPage.Height = _lan.Height;
        _host.Height = _tabs.SelectedIndex == 3 ? _lan.Height : Math.Max(580, _panels[_tabs.SelectedIndex].Height);
        SetContentHeight(hostY + _host.Height + 10);
    }

    private Panel NewPanel() { var p = new Panel(); p.Size = new Size(ContentWidth, 580); p.BackColor = Theme.AppBackground; return p; }

    /// <summary>
    /// Built once during construction, so the counts and banner text show values from that moment
    /// and are not refreshed on later tab switches.
    /// </summary>
    private Panel BuildOverview()
    {
        var panel = NewPanel();
        NetworkProtectionStatusProvider.RefreshReadOnlyStatus();
        var active = _net.EnforcementActive && _net.WebProtectionEnabled && _net.FirewallEnabled;
        var connections = NetworkProtectionStatusProvider.ActiveTcpConnectionCount();
        var banner = MakeCard(0, 0, ContentWidth, 76, active ? Theme.GreenSoft : Color.FromArgb(255, 244, 219));
        banner.Controls.Add(IconBadge(active ? "shield-check" : "warning", active ? Theme.Green : Theme.Amber, Color.White, 16, 16, 40));
        var bannerLabel = MakeLabel(L.T(active ? "web.active_banner" : "web.check_banner"), Theme.Small(9), Theme.TextDark, 68, 16, ContentWidth - 88);
        bannerLabel.AutoSize = false; bannerLabel.Height = 46; banner.Controls.Add(bannerLabel);
        panel.Controls.Add(banner);

        const int gap = 16;
        // Two equal columns split by a 16-pixel gap. For example, a content width of 800 gives two
        // columns of 392.
        var columnW = (ContentWidth - gap) / 2;
        const int y = 92;
        AddStatCard(panel, 0, y, columnW, "globe", Theme.Primary, L.T("web.web_protection"), _net.BlockedThisMonth.ToString("N0"), L.T("web.blocked_month"));
        AddStatCard(panel, columnW + gap, y, columnW, "fire", Theme.Green, L.T("web.firewall"), connections.ToString("N0"), L.T("web.tcp_observed"));
        var events = MakeCard(0, y + 140, ContentWidth, 220);
        events.Controls.Add(MakeLabel(L.T("web.recent_events"), Theme.Heading(11.5f, FontStyle.Bold), Theme.TextDark, 22, 16));
        var firewallStatus = NetworkProtectionStatusProvider.FirewallProfileStatus;
        // The guard line reads as active only when IPS is enabled and at least six verified rules
        // are reported. Otherwise the pending text is used.
        var log = MakeLabel(L.T("web.live_profiles", firewallStatus) + "\n\n" + L.T(active ? "web.live_indicators" : "web.live_indicators_inactive", NetworkProtectionStatusProvider.LoadedIndicatorCount.ToString("N0")) + "\n\n" + L.T(_net.IpsEnabled && NetworkProtectionStatusProvider.VerifiedRuleCount >= 6 ? "web.live_guard" : "web.live_guard_pending"), Theme.Body(9.5f), Theme.TextDark, 22, 54, ContentWidth - 44);
        log.AutoSize = false; log.Height = 146;
        events.Controls.Add(log);
        panel.Controls.Add(events);
        return panel;
    }

    private Panel BuildSettings()
    {
        var panel = NewPanel();
        // Each row pairs localization keys with a getter and setter. Web protection, firewall and
        // IPS also switch the matching engine module, while the other three only change the
        // provider.
        var items = new (string TitleKey, string SubtitleKey, Func<bool> Get, Action<bool> Set)[]
        {
            ("web.web_protection", "web.web_protection.sub", () => _net.WebProtectionEnabled, v => { _net.WebProtectionEnabled = v; Engine.SetModuleEnabled("web", v); }),
            ("web.https", "web.https.sub", () => _net.HttpsScanningEnabled, v => _net.HttpsScanningEnabled = v),
            ("web.download_intel", "web.download_intel.sub", () => _net.DownloadIntelEnabled, v => _net.DownloadIntelEnabled = v),
            ("web.alerts", "web.alerts.sub", () => _net.NetworkAlertsEnabled, v => _net.NetworkAlertsEnabled = v),
            ("web.firewall", "web.firewall.sub", () => _net.FirewallEnabled, v => { _net.FirewallEnabled = v; Engine.SetModuleEnabled("firewall", v); }),
            ("web.ips", "web.ips.sub", () => _net.IpsEnabled, v => { _net.IpsEnabled = v; Engine.SetModuleEnabled("ips", v); })
        };
        // Rows are stacked 90 pixels apart (80 high plus a 10 gap), so the six rows end at 530 and
        // fit inside the 580-high panel.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            const int h = 80;
            var row = MakeCard(0, i * (h + 10), ContentWidth, h);
            row.Controls.Add(IconBadge("globe", Theme.Primary, Theme.FromHex("#E7F0FB"), 18, 15, 42));
            // Text width is held at a minimum of 120 so labels stay usable on narrow layouts.
            var textWidth = Math.Max(120, ContentWidth - 160);
            var title = MakeLabel(L.T(item.TitleKey), Theme.Body(10, FontStyle.Bold), Theme.TextDark, 74, 14, textWidth);
            row.Controls.Add(title);
            var desc = MakeLabel(L.T(item.SubtitleKey), Theme.Small(8.5f), Theme.TextMuted, 74, title.Bottom + 2, textWidth);
            row.Controls.Add(desc);
            // The initial state comes from the getter. (80 - 28) / 2 = 26 centers the 28-high
            // switch vertically in the row.
            var toggle = new ToggleSwitch { Checked = item.Get(), Location = new Point(ContentWidth - 72, (h - 28) / 2) };
            toggle.CheckedChanged += (_, _) =>
            {
                // Item is declared inside the loop, so each handler captures its own row's setter.
                // The shield reapply runs after the new value is stored.
                item.Set(toggle.Checked);
                GuiRealtimeShield.Current?.ApplySetting();
            };
            row.Controls.Add(toggle);
            panel.Controls.Add(row);
        }
        return panel;
    }

    private Panel BuildExclusions()
    {
        var panel = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 360);
        card.Controls.Add(MakeLabel(L.T("web.trusted.title"), Theme.Heading(11.5f, FontStyle.Bold), Theme.TextDark, 22, 16, ContentWidth - 44));
        card.Controls.Add(MakeLabel(L.T("web.trusted.sub"), Theme.Small(9), Theme.TextMuted, 22, 42, ContentWidth - 44));
        var input = new TextBox { Font = Theme.Body(9.5f), Location = new Point(22, 72), Size = new Size(Math.Max(180, ContentWidth - 180), 30), PlaceholderText = "example.com" };
        card.Controls.Add(input);
        var listHost = new Panel { Location = new Point(22, 114), Size = new Size(ContentWidth - 44, 224), AutoScroll = false, BackColor = Color.White };
        card.Controls.Add(listHost);

        // Rebuild disposes the current rows and recreates them from the engine's list. The card,
        // panel, host and content heights are then resized to fit.
        void Rebuild()
        {
            DisposeAndClearControls(listHost.Controls);
            var list = Engine.GetUrlExclusions();
            // With an empty list, the list area shrinks to 52 and the card to 184, and only a
            // placeholder label is shown.
            if (list.Count == 0) { listHost.Height = 52; card.Height = 184; listHost.Controls.Add(MakeLabel(L.T("web.trusted.empty"), Theme.Small(9), Theme.TextMuted, 4, 8, listHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 16)); return; }
            var y = 4;
            foreach (var site in list)
            {
                // Row width leaves room for a vertical scrollbar, so the remove button sits to the
                // left of it.
                var row = new Panel { Location = new Point(0, y), Size = new Size(listHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 20, 34), BackColor = Theme.AppBackground };
                var label = MakeLabel(site, Theme.Mono(9), Theme.TextDark, 10, 7, row.Width - 110);
                label.AutoSize = false;
                label.AutoEllipsis = true;
                label.Height = 22;
                row.Controls.Add(label);
                var remove = new FlatButton { Text = L.T("web.trusted.remove"), Kind = ButtonKind.Soft, AccentColor = Theme.Red, Size = new Size(84, 26), Location = new Point(row.Width - 92, 4) };
                // The handler captures this row's site string, removes it through the engine, then
                // rebuilds the whole list.
                remove.Click += (_, _) => { Engine.RemoveUrlExclusion(site); Rebuild(); };
                row.Controls.Add(remove);
                listHost.Controls.Add(row);
                y += 40;
            }
            // Rows advance 40 pixels each from y = 4. Three sites end at y = 124, so the list is
            // Math.Max(200, 132) = 200 high.
            listHost.Height = Math.Max(200, y + 8);
            card.Height = listHost.Bottom + 20;
            panel.Height = card.Bottom + 16;
            // The host only grows here, never shrinks. Shrinking happens through the tab-switch
            // sizing handler.
            _host.Height = Math.Max(_host.Height, panel.Height);
            SetContentHeight(_host.Bottom + 16);
        }
        var add = new FlatButton { Text = L.T("web.trusted.add"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary, Size = new Size(124, 32), Location = new Point(ContentWidth - 146, 70) };
        // Input is trimmed, and blank input is ignored. The box is cleared and the list rebuilt
        // only after a successful add call.
        add.Click += (_, _) => { var value = input.Text.Trim(); if (!string.IsNullOrEmpty(value)) { Engine.AddUrlExclusion(value); input.Text = ""; Rebuild(); } };
        card.Controls.Add(add);
        Rebuild();
        panel.Controls.Add(card);
        return panel;
    }

    private void AddStatCard(Panel host, int x, int y, int w, string icon, Color accent, string title, string big, string sub)
    {
        var card = MakeCard(x, y, w, 124);
        card.Controls.Add(IconBadge(icon, accent, Blend(accent, Color.White, 0.86f), 18, 18, 46));
        var titleLabel = MakeLabel(title, Theme.Body(9.5f, FontStyle.Bold), Theme.TextMuted, 76, 16, w - 92);
        titleLabel.Height = 20;
        card.Controls.Add(titleLabel);
        var bigLabel = MakeLabel(big, Theme.Display(22, FontStyle.Bold), Theme.TextDark, 76, 40, w - 92);
        // The big value label is at least 44 high, or taller if the display font needs more than
        // 36 pixels.
        bigLabel.Height = Math.Max(44, bigLabel.Font.Height + 8);
        card.Controls.Add(bigLabel);
        var subLabel = MakeLabel(sub, Theme.Small(8.5f), Theme.TextMuted, 76, 86, w - 92);
        subLabel.Height = 32;
        card.Controls.Add(subLabel);
        host.Controls.Add(card);
    }

    /// <summary>
    /// Linear interpolation of each RGB channel from a toward b by t; alpha falls back to opaque.
    /// With t = 0.86, a channel at 0 blending toward 255 gives (int)(255 * 0.86) = 219.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) => Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
