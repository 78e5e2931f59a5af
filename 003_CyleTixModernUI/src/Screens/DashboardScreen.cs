using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

internal sealed class DashboardScreen : ScreenBase
{
    private const int SectionGap = 16;

    public DashboardScreen(IScanEngine engine) : base(engine)
    {
        var status = engine.GetStatus();
        var def = CyleTix.ModernUI.Engine.DefinitionVersion.Normalize(engine.GetDefinitions());
        bool engineOk = engine.IsEngineAvailable;
        bool defsOk = !string.IsNullOrEmpty(def.Version) && def.SignatureCount > 0;
        bool starting = engine is DeferredEngine d && d.IsStarting;

        if (starting)
        {
            // Engine is mid-initialise: poll until it is done, then rebuild the screen.
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, _) =>
            {
                // While the deferred engine still reports starting, the timer keeps ticking every
                // 1.5 s. It stops and disposes itself only once, on the first tick after startup
                // ends.
                if (engine is DeferredEngine x && x.IsStarting) return;
                t.Stop(); t.Dispose();
                (FindForm() as MainForm)?.RebuildActiveScreen();
            };
            t.Start();
        }

        _ = engine.GetModules().Count(m => m.Enabled);

        // One typed health snapshot drives every customer-facing surface. DB freshness remains visible as a
        // definitions fact below; it must not advertise a protected endpoint that Scan cannot claim.
        ProductHealthSnapshot health = ProductHealthSnapshot.From(engine, LicenseStatusResolver.HasActiveEntitlement());
        bool mayClaimProtected = health.MayClaimProtected;

        bool fileShield = health.CanOnDemandScan
                          && health.UserModeShieldObserving
                          && GuiRealtimeShield.FileShieldEnabled
                          && (GuiRealtimeShield.Current?.WatchedRoots.Count ?? 0) > 0;

        // A starting service counts as starting until protection can be claimed.
        ServiceProtectionState service = ServiceProtectionState.Read();
        // The starting flag is widened here from the service side. It stays set while the service
        // is loading and protection cannot yet be claimed, and it feeds the pill, hero, banner and
        // ticker colors.
        if (service.IsStarting && !mayClaimProtected) starting = true;

        // Green requires no live threats. It also requires either a claimable protected state, or
        // a running file shield with at least one watched root that is not in a starting phase.
        bool good = (mayClaimProtected || (!starting && fileShield))
                    && engine.GetLiveThreats().Count == 0;

        // Definitions are stale only when they are loaded, carry a real release time, and are more
        // than 8 days old in UTC. For example, a release 9 days ago is stale, while 8 days ago is
        // not.
        bool stale = defsOk
                     && def.Released > DateTime.MinValue
                     && (DateTime.UtcNow - def.Released.ToUniversalTime()).TotalDays > 8;

        // Track the shown state: a change rebuilds the screen, while an unchanged STARTING state
        // only refreshes the live percent label.
        string shownState = $"{mayClaimProtected}/{service.State}";
        Label? liveHeroTitle = null;
        int healthCheckBusy = 0;
        var healthTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        healthTimer.Tick += (_, _) =>
        {
            // Interlocked.Exchange serves as a re-entry guard. If the previous background check
            // has not finished, this tick is skipped, so a slow Read() never stacks up parallel
            // checks.
            if (Interlocked.Exchange(ref healthCheckBusy, 1) != 0) return;
            _ = Task.Run(() =>
            {
                ServiceProtectionState s = default;
                string cur;
                try
                {
                    s = ServiceProtectionState.Read();
                    cur = $"{ProductHealthSnapshot.From(engine, LicenseStatusResolver.HasActiveEntitlement()).MayClaimProtected}/{s.State}";
                }
                catch { cur = shownState; }
                // The busy flag is cleared before the disposed check. A disposed or handle-less
                // screen therefore still releases the guard.
                Interlocked.Exchange(ref healthCheckBusy, 0);
                // BeginInvoke needs a live window handle. After disposal there is nothing to
                // update, so the worker returns.
                if (IsDisposed || !IsHandleCreated) return;
                if (cur == shownState)
                {
                    // State unchanged — refresh the load percent label if STARTING and it still exists.
                    if (s.IsStarting)
                    {
                        try
                        {
                            BeginInvoke(() =>
                            {
                                // This delegate runs on the UI thread, and liveHeroTitle is
                                // assigned later in the constructor. The null check covers a tick
                                // that fires before the hero label exists.
                                if (liveHeroTitle != null) liveHeroTitle.Text = L.T("dash.state.starting_protection", s.LoadPercent);
                            });
                        }
                        catch { }
                    }
                    return;
                }
                // State changed: stop ticker then rebuild the screen.
                try { BeginInvoke(new Action(() => { healthTimer.Stop(); (FindForm() as MainForm)?.RebuildActiveScreen(); })); }
                catch { }
            });
        };
        // The health timer is tied to the screen's lifetime. Without this handler it would keep
        // ticking and reading service state after the screen is replaced.
        Disposed += (_, _) => { healthTimer.Stop(); healthTimer.Dispose(); };
        healthTimer.Start();

        // Top-right PILL — pill color derives from engine readiness + verdict so the user reads
        // "engine working normally" while the hero shield is still amber because definitions need an update.
        var enginePill = new Pill
        {
            Text = good && engineOk ? L.T("dash.pill.engine_ready")
                 : starting        ? L.T("dash.pill.engine_starting")
                 : engineOk        ? L.T("dash.pill.engine_ready")
                 : L.T("dash.pill.engine_offline"),
            PillColor = good ? Theme.Green : starting ? Theme.Primary : engineOk ? Theme.Green : Theme.Amber,
            Size = new Size(168, 28)
        };

        int y = AddHeader(L.T("greeting.line", TimeOfDayGreeting(), UserDisplayName()), null, enginePill);

        Color stateColor = good ? Theme.Green
            : starting ? Theme.Primary
            : status.State == ProtectionState.Scanning ? Theme.Primary : Theme.Amber;

        // Hierarchy: engine state is the hero; disk definitions are a subordinate persistent health row.
        string heroTitle = good
            ? L.T(mayClaimProtected ? "dash.state.monitoring"
                                    : "dash.state.local_monitoring")
            : service.IsStarting
            ? L.T("dash.state.starting_protection", service.LoadPercent)
            : starting ? L.T("dash.state.starting")
            : status.State == ProtectionState.Scanning ? L.T("dash.state.scanning")
            : health.CanOnDemandScan && engine.GetLiveThreats().Count == 0
                                  ? L.T("dash.state.ondemand")
                                  : L.T("dash.state.atrisk");

        string heroSub = good
            ? (stale ? L.T("dash.definitions_out_of_date")
                     : L.T(mayClaimProtected ? "dash.sub.monitoring_honest" : "dash.reco.monitoring"))
            : !starting
                ? engineOk
                    ? (defsOk
                        ? L.T("dash.sub.ondemand")
                        : (health.DefinitionsDetail ?? L.T("dash.def_line.none")))
                    : L.T("dash.sub.atrisk")
                : L.T("dash.sub.starting");

        int heroH = IsNarrow ? 136 : 152;
        var hero = MakeCard(0, y, ContentWidth, heroH, Theme.HeroNavy);
        // Shield badge is painted on the hero card.
        hero.Paint += (_, e) =>
        {
            // This early return skips painting before the card has its final width. The badge is
            // drawn at a fixed x, so painting at a smaller width could overlap the title.
            if (hero.Width < 400) return;      // skip while not laid out
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The 72 px badge is centered vertically on the card. With heroH 152 its top is at 40,
            // and with heroH 136 it is at 32.
            using (var b = new SolidBrush(stateColor))
                g.FillEllipse(b, 28, (heroH - 72) / 2, 72, 72);
            Icons.Draw(g, good || starting ? "shield-check" : "warning", new RectangleF(46, ((heroH - 72) / 2f) + 16, 36, 40), Color.White, 2.8f);
        };

        int tx = 120;
        // Title width uses full hero usable width minus trailing margin — non-fixed so it never clips.
        var heroT = MakeLabel(heroTitle, Theme.Display(20, FontStyle.Bold), Color.White,
            tx, 26, ContentWidth - tx - 24);
        heroT.AutoSize = false;
        // This hands the label to the health timer closure, which rewrites only the text with the
        // current load percent.
        liveHeroTitle = heroT;                  // referenced by healthTimer for live starting%
        heroT.Height = Math.Max(40, heroT.Font.Height + 8);
        hero.Controls.Add(heroT);
        // The subtitle is placed from the title's actual bottom, not a fixed y, so a taller title
        // font pushes it down instead of overlapping.
        int subtitleY = heroT.Bottom + 8;           // tact between title and subtitle; no overlap with long titles
        var heroSubLbl = MakeLabel(heroSub, Theme.Body(10), Theme.TextOnDarkDim,
            tx, subtitleY, ContentWidth - tx - 28);
        heroSubLbl.AutoSize = false;
        // The subtitle fills whatever space remains down to a gap above the card edge, but never
        // drops below 42 px.
        heroSubLbl.Height = Math.Max(42, heroH - subtitleY - SectionGap);
        hero.Controls.Add(heroSubLbl);
        Body.Controls.Add(hero);
        y += heroH + SectionGap;

        // Recommendation banner ("Fix Now") — warning tone only when non-green; no extra container = no gap.
        Color recoColor = good ? Theme.Green
            : (starting ? Theme.Primary : Theme.Amber);
        // The retry action appears only when nothing is green or starting and the engine is
        // unavailable. In that case the banner is 98 px instead of 108.
        bool showRecoAction = !good && !starting && !engineOk;
        int recoH = showRecoAction ? 98 : 108;
        var recoCard = MakeCard(0, y, ContentWidth, recoH, recoColor);
        recoCard.Controls.Add(IconBadge(good || starting ? "check" : "warning", Color.White, Color.FromArgb(60, 255, 255, 255), SectionGap, 15, 40));
        var recoT = MakeLabel(L.T(good ? "dash.definitions_loaded" : "dash.reco.title"),
            Theme.Body(9, FontStyle.Bold), Color.FromArgb(235, 240, 255), 68, 12, ContentWidth - 88);
        recoT.Height = 20;
        recoCard.Controls.Add(recoT);
        var recoS = MakeLabel(good ? L.T(mayClaimProtected ? "dash.sub.monitoring_honest" : "dash.reco.monitoring") : (starting
            ? L.T("dash.sub.starting")
            : (!service.IsOff && engineOk) ? L.T("dash.reco.monitoring")
            : health.CanOnDemandScan ? L.T("dash.reco.monitoring_off")
            : L.T("dash.reco.atrisk")), Theme.Body(10), Color.White, 68, 34, ContentWidth - 88);
        recoS.AutoSize = false;
        recoS.Height = 62;
        recoCard.Controls.Add(recoS);
        if (showRecoAction)
        {
            // Surface the real engine error so the user has signal, then give them a one-click path back.
            string reason = (engine as DeferredEngine)?.LastError
                            ?? L.T("dash.engine.offline_generic");
            // The subtitle text chosen above is replaced with the engine error. A generic message
            // is used when the engine is not deferred or has no error.
            recoS.Text = L.T("dash.engine.notready", reason);
            var retry = new FlatButton { Text = L.T("dash.engine.retry"), Kind = ButtonKind.Primary,
                                         AccentColor = Theme.Primary,
                                         Size = new Size(Math.Min(168, ContentWidth - 40), 34),
                                         Location = new Point(68, 58) };
            retry.Click += (_, __) =>
            {
                if (engine is DeferredEngine d)
                {
                    // A rebuild follows immediately, so the screen reflects the engine's state
                    // right after Retry() returns.
                    d.Retry();
                    (FindForm() as MainForm)?.RebuildActiveScreen();
                }
            };
            recoCard.Controls.Add(retry);
        }
        Body.Controls.Add(recoCard);
        y += recoH + SectionGap;

        // 4 icon tiles — fixed Tile size (no stretch when screen width grows), non-overlapping rows.
        int gap = 14;
        int cols = IsNarrow ? 2 : 4;             // tighten spacing on narrower widths
        int rows = IsNarrow ? 2 : 1;
        // This is the tile width after removing the gaps between columns. For example,
        // ContentWidth 700 with 4 columns gives (700 - 42) / 4 = 164.
        int tw = (ContentWidth - gap * (cols - 1)) / cols;
        int th = IsNarrow ? 120 : 116;  // narrower windows can wrap one more line
        string[] titles = {
            L.T("dash.quickscan"), L.T("dash.fullscan"), L.T("dash.aideepscan"), L.T("dash.usbscan")
        };
        string[] subs = {
            L.T("dash.quickscan.sub"), L.T("dash.fullscan.sub"), L.T("dash.aideepscan.sub"), L.T("dash.usbscan.sub")
        };
        string[] tileIcons = { "bolt", "scan", "file", "usb" };
        string[] routes = { "scan:quick", "scan:full", "scan:custom", "scan:usb" };
        for (int i = 0; i < 4; i++)
        {
            int col = i % cols;
            int row = i / cols;
            int x = col * (tw + gap);
            int tileY = y + row * (th + gap);
            // The last tile in each row absorbs the rounding remainder, so the row ends exactly at
            // ContentWidth. With 700 and 4 columns the last tile is 700 - 534 = 166.
            AddTile(x, tileY, col == cols - 1 ? ContentWidth - x : tw, th,
                titles[i], subs[i], tileIcons[i], Theme.Primary, routes[i]);
        }
        // The cursor advances past all tile rows and the gaps between them only. Wide layouts add
        // 116 + 16, and narrow layouts add 2*120 + 14 + 16.
        y += rows * th + (rows - 1) * gap + SectionGap;                          // advance past last row

        // Definitions and cloud ticker cards side by side (stacked when narrow).
        int tickerH = 74;
        // When narrow, both ticker cards take the full width and stack. Otherwise each card takes
        // half the width, minus the gap.
        int colW = IsNarrow ? ContentWidth : (ContentWidth - gap) / 2;
        var ticker = MakeCard(0, y, colW, tickerH);
        Color tickColor = defsOk ? Theme.Green : starting ? Theme.Primary : Theme.Amber;
        Color tickBg   = defsOk ? Theme.GreenSoft : starting ? Theme.FromHex("#E7F0FB") : Color.FromArgb(255, 244, 219);
        ticker.Controls.Add(IconBadge(defsOk || starting ? "check" : "warning", tickColor, tickBg, 14, 15, 42));
        int textW = Math.Max(80, colW - 80);
        var tTitle = MakeLabel(defsOk ? L.T("dash.definitions_loaded")
                     : starting ? L.T("dash.pill.engine_starting") : L.T("dash.definitions_none"),
            Theme.Body(10, FontStyle.Bold), Theme.TextDark, 66, 12, textW);
        tTitle.AutoEllipsis = true;
        ticker.Controls.Add(tTitle);
        // 7.5 auto-shrink floor so a long definitions line doesn't push the card edge; 7.5 stays readable while
        // still comfortably fitting the long "Bazı güvenlik tanımları 8 günden fazla eski" label.
        var tDetail = MakeLabelFit(defsOk
            ? L.T("dash.def_line.count", def.SignatureCount.ToString("N0"))
            : (starting ? L.T("dash.sub.starting") : L.T("dash.def_line.none")),
            Theme.Small(9), Theme.TextMuted, 66, tTitle.Bottom + 2, textW, 7.5f);
        ticker.Controls.Add(tDetail);
        Body.Controls.Add(ticker);

        var (cloudKey, cloudSubKey, cloudColor, cloudBg) = CloudCopy(status.CloudLookupEnabled);
        int cx = IsNarrow ? 0 : (colW + gap);
        int cy = IsNarrow ? y + tickerH + gap : y;
        // The cloud card spans to the right edge, so the odd pixel from halving lands on it.
        var cloudTicker = MakeCard(cx, cy, ContentWidth - cx, tickerH);
        cloudTicker.Controls.Add(IconBadge("cloud", cloudColor, cloudBg, 14, 15, 42));
        var cTitle = MakeLabel(L.T(cloudKey), Theme.Body(10, FontStyle.Bold), Theme.TextDark, 66, 12, textW);
        cTitle.AutoEllipsis = true;
        cloudTicker.Controls.Add(cTitle);
        var cDetail = MakeLabelFit(L.T(cloudSubKey),
            Theme.Small(9), Theme.TextMuted, 66, cTitle.Bottom + 2, textW, 7.5f);
        cloudTicker.Controls.Add(cDetail);
        Body.Controls.Add(cloudTicker);

        // Narrow layouts end below the second, stacked card. Wide layouts end below the shared
        // row.
        int lastY = IsNarrow ? cy + tickerH : y + tickerH;
        SetContentHeight(lastY + SectionGap);
    }

    /// <summary>
    /// Cloud ticker copy: localization keys plus icon colors for the current cloud reputation display.
    /// ActiveVerified and ObserveOnly use the primary tone; Offline, Degraded and Unavailable use amber.
    /// </summary>
    private static (string key, string sub, Color color, Color bg) CloudCopy(bool engineCloudLookupEnabled)
    {
        var display = CloudReputation.CurrentDisplay(engineCloudLookupEnabled);
        var (key, sub) = CloudReputation.LocalizationKeys(display);
        // Any display value not listed here falls through to the muted neutral tone.
        switch (display)
        {
            case CloudReputation.ProtectionDisplay.ActiveVerified:
                return (key, sub, Theme.Primary, Theme.FromHex("#E7F0FB"));
            case CloudReputation.ProtectionDisplay.ObserveOnly:
                return (key, sub, Theme.Primary, Theme.FromHex("#EEF1F5"));
            case CloudReputation.ProtectionDisplay.Offline:
            case CloudReputation.ProtectionDisplay.Degraded:
            case CloudReputation.ProtectionDisplay.Unavailable:
                return (key, sub, Theme.Amber, Color.FromArgb(255, 244, 219));
            default:
                return (key, sub, Theme.TextMuted, Theme.FromHex("#EEF1F5"));
        }
    }

    /// <summary>
    /// The card, title and subtitle each route clicks to the same destination, so a click anywhere
    /// on the tile navigates.
    /// </summary>
    private void AddTile(int x, int y, int w, int h, string title, string subtitle, string icon, Color accent, string route)
    {
        var c = MakeCard(x, y, w, h);
        c.Cursor = Cursors.Hand;
        c.Click += (_, __) => OnNavigate?.Invoke(route);
        c.Controls.Add(IconBadge(icon, accent, Blend(accent, Color.White, 0.86f), SectionGap, 12, 36));
        var titleLabel = MakeLabel(title, Theme.Body(10, FontStyle.Bold), Theme.TextDark, SectionGap, 52, w - 28);
        titleLabel.AutoEllipsis = true;
        titleLabel.Cursor = Cursors.Hand;
        titleLabel.Click += (_, __) => OnNavigate?.Invoke(route);
        c.Controls.Add(titleLabel);
        // 8.5f → never loses the descriptive noun; 7.5f floor avoids clipping under DPI narrowing.
        var subLabel = MakeLabelFit(subtitle, Theme.Small(8.5f), Theme.TextMuted, SectionGap, titleLabel.Bottom + 2, w - 28, 7.5f);
        subLabel.Cursor = Cursors.Hand;
        subLabel.Click += (_, __) => OnNavigate?.Invoke(route);
        c.Controls.Add(subLabel);
        Body.Controls.Add(c);
    }

    /// <summary>Linear mix of two colors — 0 keeps <c>a</c>, 1 keeps <c>b</c>.</summary>
    private static Color Blend(Color a, Color b, float t) =>
        Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t));

}
