/*
 * Builds an intrusion-prevention screen from a back button, a status pill, a three-tab strip and
 * three panels stacked in one shared host panel, and shows only the panel whose index matches the
 * selected tab. The pill and the initial toggle states are read from a
 * NetworkProtectionStatusProvider. The blocked-connection list and the IP exclusions come from the
 * scan engine given to the base class. The settings toggles write straight back to the provider,
 * while the exclusions panel adds and removes entries through the engine and rebuilds its list
 * after each change. Panels that outgrow their default size enlarge the shared host but never
 * shrink it.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Localization;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Screens;

internal sealed class IpsScreen : ScreenBase
{
    private readonly Panel _host = new();
    private readonly TabStrip _tabs = new();
    /// <summary>
    /// Held in tab order (settings, blocked, exclusions), so an index into this array matches the
    /// tab strip's SelectedIndex.
    /// </summary>
    private readonly Panel[] _panels;
    private readonly NetworkProtectionStatusProvider _net = new();

    /// <summary>
    /// Only sets the tab index; the panel swap happens in the SelectedIndexChanged handler the
    /// constructor attaches.
    /// </summary>
    public void SelectTab(int index) => _tabs.SelectedIndex = index;

    public IpsScreen(IScanEngine engine) : base(engine)
    {
        var back = new FlatButton { Text = L.T("nav.protection"), IconName = "shield", Kind = ButtonKind.Outline, AccentColor = Theme.Primary, Size = new Size(150, 34), Location = new Point(0, 0) };
        back.Click += (_, _) => OnNavigate?.Invoke("protection");
        Body.Controls.Add(back);

        // The pill counts as active only when both flags are true; the value is computed once and
        // is not recomputed while the screen exists.
        bool networkProtected = _net.EnforcementActive && _net.IpsEnabled;
        var title = MakeLabel(L.T("prot.mod.ips"), Theme.Display(20, FontStyle.Bold), Theme.TextDark, 0, 44, ContentWidth - 210);
        // Grows the title with its font: for example, a font height of 36 gives 44, but the height
        // never drops below 40.
        title.Height = Math.Max(40, title.Font.Height + 8);
        Body.Controls.Add(title);
        Body.Controls.Add(new Pill
        {
            Text = networkProtected ? L.T("web.pill.active") : L.T("web.pill.inactive"),
            PillColor = networkProtected ? Theme.GreenSoft : Color.FromArgb(255, 244, 219),
            PillText = networkProtected ? Theme.Green : Theme.Amber,
            ShowDot = true,
            DotColor = networkProtected ? Theme.Green : Theme.Amber,
            Font = Theme.Small(9, FontStyle.Bold),
            Size = new Size(190, 28),
            Location = new Point(ContentWidth - 190, 46),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        });
        var subtitle = MakeLabel(L.T("ips.subtitle"), Theme.Body(9.5f), Theme.TextMuted, 2, 82, ContentWidth - 10);
        subtitle.Height = 22;
        Body.Controls.Add(subtitle);

        _tabs.Location = new Point(0, 114);
        _tabs.Size = new Size(ContentWidth, 40);
        _tabs.SetTabs(new[] { L.T("ips.tab.settings"), L.T("ips.tab.blocked"), L.T("ips.tab.exclusions") });
        Body.Controls.Add(_tabs);

        _host.Location = new Point(0, 164);
        _host.Size = new Size(ContentWidth, MinContentWidth);
        _host.BackColor = Theme.AppBackground;
        Body.Controls.Add(_host);

        // The panels are built after the host has been placed, because the exclusions panel's
        // first Refresh reads _host.Bottom to set the content height.
        _panels = new[] { BuildSettings(), BuildBlocked(), BuildExclusions() };
        foreach (var p in _panels)
        {
            p.Visible = false;
            _host.Controls.Add(p);
        }
        _panels[0].Visible = true;
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            // Shows exactly the panel at the selected index; an index outside 0 to 2 hides all
            // three.
            for (var i = 0; i < _panels.Length; i++) _panels[i].Visible = i == _tabs.SelectedIndex;
        };

        // Runs after the panels are built, so this fixed height replaces the one the exclusions
        // panel's initial Refresh set.
        SetContentHeight(694);
    }

    private Panel NewPanel() => new() { Size = new Size(ContentWidth, MinContentWidth), BackColor = Theme.AppBackground };

    private Panel BuildSettings()
    {
        var p = NewPanel();
        // Each tuple holds a title key, a subtitle key, a getter and a setter, all closing over
        // the shared provider.
        var toggles = new[]
        {
            ("ips.sig", "ips.sig.sub", new Func<bool>(() => _net.IntrusionSignaturesEnabled), new Action<bool>(v => _net.IntrusionSignaturesEnabled = v)),
            ("ips.rap", "ips.rap.sub", new Func<bool>(() => _net.RemoteAccessProtectionEnabled), new Action<bool>(v => _net.RemoteAccessProtectionEnabled = v)),
            ("ips.blockip", "ips.blockip.sub", new Func<bool>(() => _net.MaliciousIpBlockingEnabled), new Action<bool>(v => _net.MaliciousIpBlockingEnabled = v)),
            ("ips.alerts", "ips.alerts.sub", new Func<bool>(() => _net.IpsAlertsEnabled), new Action<bool>(v => _net.IpsAlertsEnabled = v)),
        };
        for (var i = 0; i < toggles.Length; i++)
        {
            var t = toggles[i];
            const int rowH = 80;
            // Rows are 90 pixels apart: the third row (i = 2) starts at y = 180.
            var row = MakeCard(0, i * (rowH + 10), ContentWidth, rowH);
            row.Controls.Add(IconBadge("shield-check", Theme.Primary, Theme.FromHex("#E7F0FB"), 18, 15, 42));
            // With a ContentWidth of 700 the text gets 540 pixels, and it never gets fewer than
            // 120.
            var textWidth = Math.Max(120, ContentWidth - 160);
            var name = MakeLabel(L.T(t.Item1), Theme.Body(10f, FontStyle.Bold), Theme.TextDark, 74, 14, textWidth);
            row.Controls.Add(name);
            var sub = MakeLabel(L.T(t.Item2), Theme.Small(8.5f), Theme.TextMuted, 74, name.Bottom + 2, textWidth);
            row.Controls.Add(sub);
            // Centres the 28-pixel switch in the 80-pixel row at y = 26. Checked is set before the
            // handler is attached, so the initial value is not written back.
            var toggle = new ToggleSwitch { Checked = t.Item3(), Location = new Point(ContentWidth - 72, (rowH - 28) / 2) };
            // t is a fresh local on each pass, so each switch calls only its own setter.
            toggle.CheckedChanged += (_, _) => t.Item4(toggle.Checked);
            row.Controls.Add(toggle);
            p.Controls.Add(row);
        }
        return p;
    }

    private Panel BuildBlocked()
    {
        var p = NewPanel();
        // Read once when the screen is built; the list does not refresh afterwards.
        var blocked = Engine.GetBlockedConnections();
        var card = MakeCard(0, 0, ContentWidth, 320);
        card.Controls.Add(MakeLabel(L.T("ips.blocked.title"), Theme.Heading(11.5f), Theme.TextDark, 22, 18));
        if (blocked.Count == 0)
        {
            var empty = MakeCard(22, 56, ContentWidth - 44, 114, Theme.AppBackground);
            // Centres the 48-pixel badge by taking half the inner width and subtracting half the
            // badge width.
            empty.Controls.Add(IconBadge("shield-check", Theme.Green, Theme.GreenSoft, (ContentWidth - 44) / 2 - 24, 16, 48));
            var emptyLabel = MakeLabel(L.T("ips.blocked.empty"), Theme.Body(10.5f, FontStyle.Bold), Theme.TextDark, 0, 72, ContentWidth - 44);
            emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
            empty.Controls.Add(emptyLabel);
            card.Controls.Add(empty);
        }
        else
        {
            // Entries start 56 pixels down and are spaced 50 pixels apart inside a card of at least
            // 320-pixel height.
            var y = 56;
            foreach (var c in blocked)
            {
                card.Controls.Add(IconBadge("shield", Theme.Red, Theme.RedSoft, 22, y, 36));
                card.Controls.Add(MakeLabel(c.RemoteIp, Theme.Mono(10f, FontStyle.Bold), Theme.TextDark, 68, y));
                card.Controls.Add(MakeLabel(c.Reason + " · " + L.T("ips.attempts", c.Attempts), Theme.Small(8.5f), Theme.TextMuted, 68, y + 22));
                y += 50;
            }
            // Seven entries end at y = 406, which gives a height of 420; five entries end at 306,
            // so the 320 minimum applies.
            card.Height = Math.Max(320, y + 14);
            // The panel and the host only ever grow here, so a taller panel stays fully reachable.
            p.Height = Math.Max(p.Height, card.Bottom + 16);
            _host.Height = Math.Max(_host.Height, p.Height);
        }
        p.Controls.Add(card);
        return p;
    }

    private Panel BuildExclusions()
    {
        var p = NewPanel();
        var card = MakeCard(0, 0, ContentWidth, 340);
        card.Controls.Add(MakeLabel(L.T("ips.trusted.title"), Theme.Heading(11.5f), Theme.TextDark, 22, 16, ContentWidth - 44));
        card.Controls.Add(MakeLabel(L.T("ips.trusted.sub"), Theme.Small(9f), Theme.TextMuted, 22, 42, ContentWidth - 44));
        TextBox input = new() { Font = Theme.Body(9.5f), Location = new Point(22, 72), Size = new Size(Math.Max(180, ContentWidth - 180), 30), PlaceholderText = "192.168.1.10" };
        card.Controls.Add(input);
        Panel listHost = new() { Location = new Point(22, 114), Size = new Size(ContentWidth - 44, 200), AutoScroll = false, BackColor = Color.White };
        card.Controls.Add(listHost);
        // Rebuilds the list from the engine, first disposing the old rows. It runs once at build
        // time and again after every add or remove.
        void Refresh()
        {
            DisposeAndClearControls(listHost.Controls);
            var exclusions = Engine.GetIpExclusions();
            if (exclusions.Count == 0)
            {
                // Returns early, so an empty list leaves the card, panel and host heights as they
                // were.
                listHost.Controls.Add(MakeLabel(L.T("ips.trusted.empty"), Theme.Small(9f), Theme.TextMuted, 4, 8, listHost.ClientSize.Width - 24));
                return;
            }
            var y = 4;
            foreach (var ip in exclusions)
            {
                var row = new Panel { Location = new Point(0, y), Size = new Size(listHost.ClientSize.Width - 24, 34), BackColor = Theme.AppBackground };
                var label = MakeLabel(ip, Theme.Mono(9f), Theme.TextDark, 10, 7, row.Width - 110);
                label.AutoEllipsis = true;
                row.Controls.Add(label);
                var remove = new FlatButton { Text = L.T("web.trusted.remove"), Kind = ButtonKind.Soft, AccentColor = Theme.Red, Size = new Size(84, 26), Location = new Point(row.Width - 92, 4) };
                // Each button captures its own ip, removes that entry and then rebuilds the whole
                // list.
                remove.Click += (_, _) => { Engine.RemoveIpExclusion(ip); Refresh(); };
                row.Controls.Add(remove);
                listHost.Controls.Add(row);
                y += 40;
            }
            // Rows are 40 pixels apart: five entries end at y = 204, which gives 212, while
            // shorter lists keep the 200 minimum.
            listHost.Height = Math.Max(200, y + 8);
            card.Height = listHost.Bottom + 20;
            // The panel height is reassigned here and can shrink, but the host height below only
            // grows.
            p.Height = card.Bottom + 16;
            _host.Height = Math.Max(_host.Height, p.Height);
            SetContentHeight(_host.Bottom + 16);
        }
        var add = new FlatButton { Text = L.T("ips.add"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary, Size = new Size(124, 32), Location = new Point(ContentWidth - 146, 70) };
        add.Click += (_, _) =>
        {
            var value = input.Text.Trim();
            // Blank or whitespace-only input is ignored; apart from trimming, the text reaches the
            // engine as typed.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            Engine.AddIpExclusion(value);
            // The box is cleared before the list is rebuilt, so the new entry appears once the
            // engine has stored it.
            input.Text = "";
            Refresh();
        };
        card.Controls.Add(add);
        Refresh();
        p.Controls.Add(card);
        return p;
    }
}
