/*
 * Builds the main window: a left sidebar holding a logo, a license status card and one button per
 * entry in the nav table, next to a fill-docked content host that keeps a single screen at a time.
 * NavigateTo disposes every other screen, then creates the selected one through CreateScreen, so
 * each visit builds its screen again. The IPS screen lives in its own _ips slot, and _activeIndex
 * is -1 while it shows. Screen routes, the tray menu, scheduled scans and Explorer or
 * drive-arrival requests all end in NavigateTo, and calls from other threads are posted to the UI
 * thread with BeginInvoke. Once EnableSystemTray has run, minimize and user close hide the window
 * to the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Fixed sidebar width in pixels; the logo separator, the license card and the nav buttons are
    /// all sized against it.
    /// </summary>
    private const int SidebarWidth = 232;

    /// <summary>
    /// Passed to every screen; the footer also asks it for the license on each paint.
    /// </summary>
    private readonly IScanEngine _engine;
    /// <summary>
    /// Created once and handed only to PerformanceScreen.
    /// </summary>
    private readonly IPerformanceService _performance = new WindowsPerformanceService();
    private readonly Panel _sidebar = new();
    private readonly Panel _contentHost = new();
    /// <summary>
    /// Holds the sidebar buttons in Nav order, so a list index equals a nav index. Item 0 is
    /// parented to _sidebar and the rest to _navHost.
    /// </summary>
    private readonly List<NavItem> _navItems = new();
    // Lazy: one screen instantiated per nav index on first visit.
    private readonly Dictionary<int, ScreenBase> _screens = new();
    // Container that holds the nav buttons positioned by our own layout code.
    private Panel? _navHost;
    /// <summary>
    /// Kept so RefreshLicenseUI and RebuildActiveScreen can repaint the card without rebuilding it.
    /// </summary>
    private Panel? _licenseFooter;
    /// <summary>
    /// Set by OpenIps. The next NavigateTo disposes it and sets it back to null.
    /// </summary>
    private IpsScreen? _ips;
    /// <summary>
    /// These three background services are created in OnLoad and disposed in OnFormClosed.
    /// </summary>
    private ScheduledScanHost? _scheduledScans;
    private ParentalAppGuard? _familyGuard;
    private ExtensionAutoBackupService? _extensionBackup;
    /// <summary>
    /// Nav index of the visible screen. It is -1 before the first navigation runs and while the IPS
    /// screen is showing.
    /// </summary>
    private int _activeIndex = -1;
    /// <summary>
    /// OnLoad and OnShown read this to boot hidden; RestoreFromTray clears it.
    /// </summary>
    public bool StartInTray { get; set; }
    /// <summary>
    /// When true, OnLoad and RestoreFromTray size the window to the monitor's working area.
    /// </summary>
    public bool AutoFitToWorkingArea { get; set; } = true;

    // Explorer/drive scan paths waiting for the scan screen to accept them.
    private readonly List<string> _explorerScans = new();

    /// <summary>
    /// The handle does not exist yet at this point, so NavigateTo(0) only subscribes to
    /// HandleCreated. The first screen is really built once the handle has been created.
    /// </summary>
    public MainForm(IScanEngine engine)
    {
        _engine = engine;
        AutoScaleMode = AutoScaleMode.None;
        Text = ProductEdition.WindowTitle;
        StartPosition = FormStartPosition.CenterScreen;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(500, 340);
        BackColor = Theme.AppBackground;
        Font = Theme.Body(9f);

        BuildSidebar();
        BuildContentHost();
        Controls.Add(_contentHost);
        Controls.Add(_sidebar);   // docked last so it lands on the far left
        NavigateTo(0);
    }

    /// <summary>
    /// Starts the background services unless the QA variable equals "1", then applies the tray
    /// start or the fit-to-screen size. Last it starts the scheduled-scan host, whose callback
    /// sends a route to the Scan screen.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") != "1")
        {
            _familyGuard = new ParentalAppGuard();
            _extensionBackup = new ExtensionAutoBackupService();
        }
        if (StartInTray)
        {
            // Boot straight into the system tray; OnShown hides the window.
            ShowInTaskbar = false;
            // Minimizing here together with the Hide in OnShown keeps the window from flashing on
            // screen.
            WindowState = FormWindowState.Minimized;
        }
        else if (AutoFitToWorkingArea)
        {
            FitToWorkingArea();
        }
        // Under the QA flag no scheduled-scan host is created either, so OnFormClosed finds all
        // three services null.
        if (Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA") == "1") return;
        try
        {
            // The callback may run off the UI thread, so it posts through BeginInvoke. A failure
            // to post, for example once the handle is gone, is swallowed.
            _scheduledScans = new ScheduledScanHost(route =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The Scan screen only exists after NavigateTo has built it, so the lookup
                        // must come after navigation. The route string reaches RunDashboardAction
                        // unchanged.
                        NavigateTo(Idx("Scan"));
                        if (_screens.TryGetValue(Idx("Scan"), out var s) && s is ScanScreen sc)
                            sc.RunDashboardAction(route);
                    }));
                }
                catch { }
            });
            // A failure while constructing or starting the host is ignored, so the window still
            // opens without scheduled scans.
            _scheduledScans.Start();
        }
        catch { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Null-conditional calls skip services that were never created. If one Dispose throws, the
        // calls after it in this try do not run.
        try { _extensionBackup?.Dispose(); _familyGuard?.Dispose(); _scheduledScans?.Dispose(); } catch { }
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Sizes the window to at most 1180x760 and 96% of the working area, never below MinimumSize,
    /// then centers it. Example: a 1366x728 area gives width min(1180, max(500, 1311)) = 1180 and
    /// height min(760, max(340, 698)) = 698. The left edge is then area.Left + (1366 - 1180) / 2 =
    /// area.Left + 93.
    /// </summary>
    private void FitToWorkingArea()
    {
        var area = Screen.FromHandle(Handle).WorkingArea;
        var width = Math.Min(1180, Math.Max(MinimumSize.Width, (int)(area.Width * .96)));
        var height = Math.Min(760, Math.Max(MinimumSize.Height, (int)(area.Height * .96)));
        // Caps the size at the working area itself. This only matters when MinimumSize is larger
        // than 96% of the area.
        width = Math.Min(width, area.Width);
        height = Math.Min(height, area.Height);
        // A working area narrower than 508 or shorter than 348 pixels cannot hold the minimum size
        // plus an 8-pixel margin, so the window is maximized instead.
        if (area.Width < MinimumSize.Width + 8 || area.Height < MinimumSize.Height + 8)
        {
            WindowState = FormWindowState.Maximized;
            return;
        }

        WindowState = FormWindowState.Normal;
        Size = new Size(width, height);
        // Centers using the Width and Height that actually result. Math.Max keeps the top-left
        // corner inside the working area.
        Location = new Point(
            area.Left + Math.Max(0, (area.Width - Width) / 2),
            area.Top + Math.Max(0, (area.Height - Height) / 2));
    }

    /// <summary>
    /// Width handed to new screens through PendingContentWidth and PrepareContentWidth.
    /// </summary>
    internal int ContentHostClientWidth => _contentHost.ClientSize.Width;

    private void BuildContentHost()
    {
        _contentHost.Dock = DockStyle.Fill;
        _contentHost.BackColor = Theme.AppBackground;
        // Content is built lazily per nav index (NavigateTo / OpenIps).
    }

    /// <summary>
    /// Creates the logo, the license footer and the nav host. FitNavigation is hooked to the size
    /// and layout events so the buttons stretch, or scroll, to fill the space between logo and
    /// footer. The host and item 0 are not docked, so only FitNavigation places them.
    /// </summary>
    private void BuildSidebar()
    {
        _sidebar.Dock = DockStyle.Left;
        _sidebar.Width = SidebarWidth;
        _sidebar.BackColor = Theme.SidebarNavy;

        var logo = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        // Draws the brand image when one is loaded. Otherwise it draws a rounded badge with an
        // icon and two text lines at fixed offsets.
        logo.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            using var line = new Pen(Color.FromArgb(28, 0, 0, 0));
            // Draws a faint separator along the bottom pixel row of the logo panel.
            g.DrawLine(line, 0, logo.Height - 1, SidebarWidth, logo.Height - 1);
            if (BrandAssets.Logo is not null)
            {
                BrandAssets.DrawLogo(g, new Rectangle(18, 8, 196, logo.Height - 16));
                return;
            }
            Draw.FillRoundedRect(g, new Rectangle(22, 22, 40, 42), 10, Theme.Primary);
            Icons.Draw(g, "shield-check", new RectangleF(29, 28, 26, 30), Color.White, 2.4f);
            TextRenderer.DrawText(g, "CyleTix", Theme.Title(14f, FontStyle.Bold),
                new Point(72, 28), Theme.TextDark, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "Total Security", Theme.Small(8.5f),
                new Point(74, 50), Theme.TextMuted, TextFormatFlags.NoPrefix);
        };

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 92,
            BackColor = Color.FromArgb(18, 32, 58),
            Cursor = Cursors.Hand,
            TabStop = true,
            AccessibleRole = AccessibleRole.PushButton,
            AccessibleName = "Licence status",
            Padding = new Padding(0)
        };
        _licenseFooter = footer;
        // Captured by the paint handler, which uses it to pick the lighter card fill while the
        // mouse is over the card.
        var footerHover = false;
        footer.MouseEnter += (_, _) => { footerHover = true; footer.Invalidate(); };
        footer.MouseLeave += (_, _) => { footerHover = false; footer.Invalidate(); };
        // Resolves the license again on every paint, so calling Invalidate is enough to refresh
        // the card. The dot colour and the first two lines come from ResolveFooterCopy; licensed
        // states add a third "manage" line.
        footer.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var cardRect = new Rectangle(10, 8, 212, footer.Height - 14);
            var cardFill = footerHover ? Color.FromArgb(28, 48, 82) : Color.FromArgb(22, 40, 70);
            Draw.FillRoundedRect(g, cardRect, 10, cardFill);
            using (var edge = new Pen(Color.FromArgb(50, 255, 255, 255)))
                g.DrawRectangle(edge, cardRect.X, cardRect.Y, cardRect.Width - 1, cardRect.Height - 1);

            var eff = LicenseStatusResolver.Resolve(_engine.GetLicense());
            var modeHint = "";
            // If the activation mode cannot be read, modeHint stays empty and ResolveFooterCopy
            // picks the mode text from the verification state.
            try
            {
                modeHint = ActivationModeStore.Get().Equals("OFFLINE", StringComparison.OrdinalIgnoreCase)
                    ? Localization.L.T("license.mode.offline") : Localization.L.T("license.mode.online");
            }
            catch { }
            var (color, status, sub) = ResolveFooterCopy(eff, modeHint);
            // Uses the same condition as the green branch of ResolveFooterCopy, but without that
            // method's earlier verification checks. It selects the lighter subline colour, the
            // regular weight and the extra manage line.
            var activatedLine = eff.Verification == LicenseVerification.ServerVerified
                || eff.Verification == LicenseVerification.OfflineGrace
                || eff.State == LicenseState.Licensed;
            var subLine = sub ?? "";
            // Text starts 26 pixels into the card, after the dot. Example: 212 - 36 = 176 pixels
            // wide, which ends 10 pixels before the card's right edge.
            var footerW = cardRect.Width - 36;
            var dot = new Rectangle(cardRect.X + 12, cardRect.Y + 15, 9, 9);
            using (var b = new SolidBrush(color)) g.FillEllipse(b, dot);
            var statusFont = Draw.FitFont(status, Theme.Small(9f, FontStyle.Bold), footerW, 7.5f);
            TextRenderer.DrawText(g, status, statusFont,
                new Rectangle(cardRect.X + 26, cardRect.Y + 8, footerW, 26),
                Color.White,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            var subColor = activatedLine ? Color.FromArgb(170, 205, 255)
                : Theme.TextOnDarkDim;
            // An Expired state overrides the colour chosen above with a warm tint.
            if (eff.State == LicenseState.Expired) subColor = Color.FromArgb(255, 190, 160);
            var subFont = Draw.FitFont(subLine, Theme.Small(8.25f, activatedLine ? FontStyle.Regular : FontStyle.Bold), footerW, 7f);
            TextRenderer.DrawText(g, subLine, subFont,
                new Rectangle(cardRect.X + 26, cardRect.Y + 34, footerW, 22), subColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (activatedLine)
            {
                var manage = Localization.L.T("license.manage.sub");
                var manageFont = Draw.FitFont(manage, Theme.Small(7.75f, FontStyle.Bold), footerW, 6.75f);
                TextRenderer.DrawText(g, manage, manageFont,
                    new Rectangle(cardRect.X + 26, cardRect.Y + 60, footerW, 22),
                    Color.FromArgb(140, 185, 255),
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        };
        // Mouse clicks and Enter or Space both lead to HandleLicenseFooterClick. TabStop lets the
        // panel take focus, which the key path needs.
        footer.Click += (_, _) => HandleLicenseFooterClick();
        footer.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { HandleLicenseFooterClick(); e.Handled = true; } };

        // Not docked; FitNavigation places it below item 0 and above the footer.
        _navHost = new Panel
        {
            Dock = DockStyle.None,
            BackColor = Theme.SidebarNavy,
            AutoScroll = true
        };
        var y = 0;
        for (var i = 0; i < Nav.Length; i++)
        {
            // Copied into a local so each click lambda captures its own index rather than the loop
            // variable.
            var index = i;
            var item = new NavItem
            {
                Text = Localization.L.T(Nav[i].LabelKey),
                IconName = Nav[i].Icon,
                Dock = DockStyle.None,
                Width = SidebarWidth - SystemInformation.VerticalScrollBarWidth,
                Location = new Point(0, y),
                Height = 32
            };
            item.Click += (_, _) => NavigateTo(index);
            if (i == 0)
            {
                // The first item sits directly on _sidebar, above the scrolling host.
                _sidebar.Controls.Add(item);
            }
            else
            {
                _navHost.Controls.Add(item);
            }
            _navItems.Add(item);
            // y only advances for items in the host, so item 1 starts at 0 inside it. These
            // positions are provisional, because FitNavigation rewrites every item's bounds.
            if (i > 0) y += item.Height + 2;
        }

        // Re-entrancy guard: the SetBounds calls inside FitNavigation raise Layout and size events
        // that would call it again.
        var fittingNavigation = false;
        _navHost.ClientSizeChanged += (_, _) => FitNavigation();
        _navHost.Layout += (_, _) => FitNavigation();

        _sidebar.Controls.Add(_navHost);
        // The controls added last are docked first, so the logo and footer claim the top and
        // bottom edges before the undocked host is placed.
        _sidebar.Controls.Add(footer);
        _sidebar.Controls.Add(logo);
        _sidebar.SizeChanged += (_, _) =>
        {
            FitNavigation();
            EnsureActiveNavigationVisible();
        };
        // Refits when docking moves the footer after the sidebar height changes.
        footer.LocationChanged += (_, _) => FitNavigation();
        FitNavigation();

        // Shares the height between logo, nav rows and footer. Example with a 700-pixel sidebar
        // and 15 items: logo 80, top 84, available 592, room 502, gap 2, row height (502 - 28) /
        // 15 = 31. Item 0 covers 84..115 and the host starts at 117 with height 469. Items 1 to 14
        // sit at multiples of 33 inside the host, ending at 460, so no scrolling is needed.
        void FitNavigation()
        {
            if (fittingNavigation || _navItems.Count == 0) return;
            fittingNavigation = true;
            try
            {
                var sidebarHeight = _sidebar.ClientSize.Height;
                // The logo shrinks in steps below 680 and below 520 pixels of sidebar height to
                // leave room for the nav rows.
                logo.Height = sidebarHeight < 520 ? 40 : sidebarHeight < 680 ? 68 : 80;
                // Overrides the 92-pixel height set at construction so the third card line fits.
                footer.Height = 108;
                var top = logo.Bottom + 4;
                var available = sidebarHeight - footer.Height;
                // Math.Max keeps room positive on very short sidebars, so the division below never
                // produces a negative height.
                var room = Math.Max(1, available - 6 - top);
                var gap = sidebarHeight < 520 ? 0 : sidebarHeight < 680 ? 1 : 2;
                // Integer division, clamped to a row height of 20 to 33 pixels.
                var height = Math.Clamp((room - (_navItems.Count - 1) * gap) / _navItems.Count, 20, 33);
                // Scrolling is turned on only when even 20-pixel rows cannot fit. Example: room
                // 250 with 15 items needs 300, so the host scrolls.
                var clipped = room < _navItems.Count * 20;
                _navHost.AutoScroll = clipped;
                if (!clipped)
                {
                    _navHost.AutoScrollMinSize = Size.Empty;
                    _navHost.AutoScrollPosition = Point.Empty;
                }
                else
                {
                    // The scroll extent covers items 1 to n-1 only, because item 0 sits outside
                    // the host.
                    _navHost.AutoScrollMinSize = new Size(0, (_navItems.Count - 1) * (height + gap) - gap);
                }
                // Buttons are narrowed by the scroll bar width only when the bar can appear.
                var navW = SidebarWidth - (clipped ? SystemInformation.VerticalScrollBarWidth : 0);
                _navItems[0].SetBounds(0, top, navW, height);
                var navTop = _navItems[0].Bottom + gap;
                _navHost.SetBounds(0, navTop, SidebarWidth,
                    Math.Max(1, available - 6 - navTop));
                // Inside a scrolling panel, child positions are relative to the scrolled origin.
                // Adding the current AutoScrollPosition.Y, which is zero or negative, keeps the
                // items where the user scrolled them.
                var scrollOffset = clipped ? _navHost.AutoScrollPosition.Y : 0;
                for (var i = 1; i < _navItems.Count; i++)
                    _navItems[i].SetBounds(0, (i - 1) * (height + gap) + scrollOffset, navW, height);
                // Only vertical scrolling is wanted; the horizontal bar is hidden and disabled.
                _navHost.HorizontalScroll.Visible = false;
                _navHost.HorizontalScroll.Enabled = false;
            }
            finally { fittingNavigation = false; }
        }
    }

    /// <summary>
    /// Reflows the visible screen, or the IPS screen when _activeIndex is -1, to the content width
    /// minus 32 pixels and the scroll bar. It never goes below 120. Example: with a 17-pixel bar,
    /// 948 becomes 899.
    /// </summary>
    internal void RefreshResponsiveLayout()
    {
        var active = _activeIndex < 0 ? _ips : _screens.GetValueOrDefault(_activeIndex);
        active?.ReflowContent(Math.Max(120, _contentHost.ClientSize.Width - 32 - SystemInformation.VerticalScrollBarWidth));
        EnsureActiveNavigationVisible();
    }

    /// <summary>
    /// True when every active item lies fully inside its parent's client area; it is also true when
    /// no item is active.
    /// </summary>
    internal bool ActiveNavigationVisible => _navItems.Where(n => n.Active).All(n => n.Parent!.ClientRectangle.Contains(n.Bounds));

    internal bool AllNavigationVisible => LayoutAudit.SidebarNavigationFits(_sidebar, _navItems);
    /// <summary>
    /// Checks only item 0, which is parented directly to _sidebar.
    /// </summary>
    internal bool DashboardVisible => _sidebar.ClientRectangle.Contains(_navItems[0].Bounds);
    /// <summary>
    /// Only items inside the scrolling host can be scrolled into view; item 0 on _sidebar is left
    /// as it is.
    /// </summary>
    internal void EnsureActiveNavigationVisible()
    {
        var active = _navItems.FirstOrDefault(n => n.Active);
        if (ReferenceEquals(active?.Parent, _navHost)) _navHost!.ScrollControlIntoView(active!);
    }

    /// <summary>
    /// False while a VAPT screen is still loading patches or a Web &amp; Firewall screen reports
    /// that its data is not ready. With neither screen present it is true.
    /// </summary>
    internal bool CaptureDataReady =>
        !_screens.Values.OfType<VaptScreen>().Any(s => s.PatchLoading)
        && _screens.Values.OfType<WebFirewallScreen>().All(s => s.CaptureDataReady);
    internal bool HasScreenLoadFailure => _screens.Values.Any(s => s is LoadFailureScreen);
    /// <summary>
    /// Requires a screen registered at _activeIndex whenever the IPS screen is not showing.
    /// </summary>
    internal Bitmap CaptureFullScreenContent() => ((_activeIndex < 0 && _ips is not null) ? (ScreenBase)_ips : _screens[_activeIndex]).CaptureFullContent();

    /// <summary>
    /// Defers itself until the handle exists and the call is on the UI thread, and ignores indexes
    /// outside Nav. It disposes every other screen and the IPS screen, then creates the target, or
    /// a LoadFailureScreen if creation throws. Last it sets visibility, the nav highlight and
    /// _activeIndex.
    /// </summary>
    public void NavigateTo(int index)
    {
        if (!IsHandleCreated)
        {
            // Defer until the handle exists.
            EventHandler? onCreated = null;
            // The handler unsubscribes itself before posting, so a later handle recreation does
            // not navigate again.
            onCreated = (_, __) =>
            {
                HandleCreated -= onCreated;
                BeginInvoke(new Action(() => NavigateTo(index)));
            };
            HandleCreated += onCreated;
            return;
        }
        if (InvokeRequired) { BeginInvoke(new Action(() => NavigateTo(index))); return; }
        // Checked against the current Nav, which is one entry shorter when the AI assistant is
        // disabled.
        if (index < 0 || index >= Nav.Length) return;
        // Selecting the current index again keeps the existing screen. RebuildActiveScreen resets
        // _activeIndex so that it gets past this check.
        if (index == _activeIndex) { EnsureActiveNavigationVisible(); return; }

        // Inactive screens are disposed; only the newly selected content is kept.
        foreach (var kv in _screens.Where(kv => kv.Key != index).ToArray())
        {
            // The ToArray snapshot lets entries be removed from _screens during the loop. Each
            // screen is taken out of the host before it is disposed.
            _screens.Remove(kv.Key);
            _contentHost.Controls.Remove(kv.Value);
            kv.Value.Dispose();
        }

        if (_ips is not null) { _contentHost.Controls.Remove(_ips); _ips.Dispose(); _ips = null; }

        if (!_screens.TryGetValue(index, out var screen))
        {
            try
            {
                // Set before construction so the new screen can read the content width while it is
                // being built. PrepareContentWidth passes the width again once the screen is
                // parented.
                ScreenBase.PendingContentWidth = ContentHostClientWidth;
                screen = CreateScreen(index);
                // Registered before it is added to the host, so the catch can find and dispose a
                // screen that failed after construction.
                _screens[index] = screen;
                _contentHost.Controls.Add(screen);
                screen.PrepareContentWidth(ContentHostClientWidth);
            }
            catch (Exception exc)
            {
                // A failing screen must not abort navigation: keep the shell
                // driveable and show a load-failure screen instead.
                if (_screens.Remove(index, out var partial))
                {
                    _contentHost.Controls.Remove(partial);
                    partial.Dispose();
                }
                try
                {
                    // The failure goes to trace output and is appended to gui-nav-error.log in a
                    // folder under LocalApplicationData, with a round-trip timestamp and the
                    // index. Errors while logging are ignored.
                    System.Diagnostics.Trace.WriteLine("CyleTix NavigateTo failed: " + exc);
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleTix");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "gui-nav-error.log"),
                        DateTime.Now.ToString("o") + " idx=" + index + " " + exc + Environment.NewLine);
                } catch { }
                // The placeholder takes the failed screen's slot, so _activeIndex and the nav
                // highlight still point at the requested entry.
                screen = new LoadFailureScreen(_engine, exc.GetType().Name + ": " + exc.Message);
                _screens[index] = screen;
                _contentHost.Controls.Add(screen);
            }
        }
        if (_ips is not null) _ips.Visible = false;
        // Only the target stays visible; after the disposals above it is normally the only entry
        // left.
        foreach (var kv in _screens) kv.Value.Visible = kv.Key == index;
        screen.BringToFront();

        for (var i = 0; i < _navItems.Count; i++) _navItems[i].Active = i == index;
        _activeIndex = index;
        EnsureActiveNavigationVisible();
    }

    /// <summary>Routes an in-app settings button to its control surface.</summary>
    public void ShowSettingsFeature(string id)
    {
        // Each Show method below relies on NavigateTo building the screen synchronously. Called
        // before the handle exists, or off the UI thread, navigation is posted, the lookup misses,
        // and the feature or tab is not applied.
        NavigateTo(Idx("Settings"));
        if (_screens.TryGetValue(Idx("Settings"), out var s) && s is SettingsScreen st)
            st.ShowFeature(id);
    }

    /// <summary>Selects an adapter mode in the Web/LAN screen.</summary>
    public void SelectLanMode(int mode)
    {
        // Does not navigate. The mode is applied only if the Web & Firewall screen is the one
        // currently held.
        if (_screens.TryGetValue(Idx("Web & Firewall"), out var s) && s is WebFirewallScreen f)
            f.SelectLanMode(mode);
    }

    /// <summary>Shows the Web/LAN screen on the given tab.</summary>
    public void ShowWebTab(int tab)
    {
        NavigateTo(Idx("Web & Firewall"));
        if (_screens.TryGetValue(Idx("Web & Firewall"), out var f) && f is WebFirewallScreen wfs) wfs.SelectTab(tab);
    }

    /// <summary>Shows the Vault screen on the given tab.</summary>
    public void ShowVaultTab(int tab)
    {
        NavigateTo(Idx("Vault"));
        if (_screens.TryGetValue(Idx("Vault"), out var s) && s is VaultScreen v) v.SelectTab(tab);
    }

    /// <summary>Shows the Performance screen on the given tab.</summary>
    public void ShowPerformanceTab(int tab)
    {
        NavigateTo(Idx("Performance"));
        if (_screens.TryGetValue(Idx("Performance"), out var s) && s is PerformanceScreen p) p.SelectTab(tab);
    }

    public void ShowPrivacyTab(int tab)
    {
        // Privacy tabs live on the Protection screen.
        NavigateTo(Idx("Protection"));
        if (_screens.TryGetValue(Idx("Protection"), out var s) && s is ProtectionScreen p) p.SelectPrivacyTab(tab);
    }

    // Land on a specific tab of the feature's hub screen.
    public void ShowFeatureTab(string title, int tab)
    {
        // The title is matched against nav labels, with "About" mapped to "Account". An unknown
        // title gives -1, which NavigateTo ignores and the lookup then misses.
        NavigateTo(Idx(title));
        if (!_screens.TryGetValue(Idx(title), out var s)) return;
        if (s is FeatureTabsScreen f) f.SelectTab(tab);
        if (s is ProtectionScreen p) p.SelectTab(tab);
    }

    /// <summary>
    /// This order sets both the sidebar order and the indexes used by _screens, _navItems and Idx.
    /// Label is also the key CreateScreen switches on.
    /// </summary>
    private static readonly (string Label, string Icon, string LabelKey)[] AllNav =
    {
        ("Dashboard", "dashboard", "nav.dashboard"), ("Scan", "scan", "nav.scan"), ("Protection", "shield", "nav.protection"),
        ("Web & Firewall", "globe", "nav.webfirewall"), ("Performance", "bolt", "nav.performance"),
        ("Parental Control", "shield", "nav.parental"), ("VAPT Audit", "shield-check", "nav.vapt"),
        ("OS Doctor & Tools", "settings", "nav.osdoctor"), ("Update", "update", "nav.update"), ("Vault", "lock", "nav.vault"),
        ("Logs", "file", "nav.logs"), ("AI Assistant", "chat", "nav.aiassistant"), ("Settings", "settings", "nav.settings"),
        ("Account", "lock", "nav.account"), ("Help", "chat", "nav.help"),
    };
    /// <summary>
    /// Recomputed on every access. With the AI assistant disabled, every entry after it moves up
    /// one index.
    /// </summary>
    private static (string Label, string Icon, string LabelKey)[] Nav =>
        AppFeatures.AiAssistantEnabled ? AllNav : AllNav.Where(n => n.Label != "AI Assistant").ToArray();
    /// <summary>
    /// Returns -1 for a label not in Nav, including "AI Assistant" when it is disabled.
    /// </summary>
    private int Idx(string title) => Array.FindIndex(Nav, n => n.Label == (title == "About" ? "Account" : title));

    /// <summary>Nav labels in sidebar order.</summary>
    public IReadOnlyList<string> ScreenNames => Nav.Select(n => n.Label).ToArray();

    public void ShowSettingsTab(int tab)
    {
        var idx = Array.FindIndex(Nav, n => n.Label == "Settings");
        NavigateTo(idx);
        if (_screens.TryGetValue(idx, out var s) && s is SettingsScreen settings) settings.SelectTab(tab);
    }

    private void RebuildOnHandleCreated(object? s, EventArgs e)
    {
        // One-shot handler: it unsubscribes before posting the rebuild.
        HandleCreated -= RebuildOnHandleCreated;
        try { BeginInvoke(new Action(RebuildActiveScreen)); } catch { }
    }

    private ScreenBase CreateScreen(int index)
    {
        // Maps a nav label to a new screen; any unmatched label falls back to a dashboard.
        var screen = Nav[index].Label switch
        {
            "Dashboard" => (ScreenBase)new DashboardScreen(_engine),
            "Scan" => new ScanScreen(_engine),
            "Protection" => new ProtectionScreen(_engine),
            "Web & Firewall" => new WebFirewallScreen(_engine),
            "Performance" => new PerformanceScreen(_engine, _performance),
            "Parental Control" => new ParentalControlScreen(_engine),
            "VAPT Audit" => new VaptScreen(_engine),
            "OS Doctor & Tools" => new OsDoctorScreen(_engine),
            "Account" => new AboutScreen(_engine),
            "Help" => new HelpScreen(_engine),
            "Update" => new UpdateScreen(_engine),
            "Vault" => new VaultScreen(_engine),
            "Logs" => new LogsScreen(_engine),
            "AI Assistant" => new AIAssistantScreen(_engine),
            "Settings" => new SettingsScreen(_engine),
            "About" => new AboutScreen(_engine),
            _ => new DashboardScreen(_engine),
        };
        // Lets the screen request navigation by route string without holding a reference to the
        // form.
        screen.OnNavigate = HandleRoute;
        return screen;
    }

    /// <summary>
    /// Turns route strings from screens into navigation. "ai" is ignored when that entry is
    /// disabled, and unknown routes do nothing. Scan routes are also passed on to the Scan screen
    /// once it has been built.
    /// </summary>
    private void HandleRoute(string route)
    {
        if (route == "ips") { OpenIps(); return; }
        if (route == "protection") { NavigateTo(Idx("Protection")); return; }
        if (route == "web") { NavigateTo(Idx("Web & Firewall")); return; }
        if (route == "ai") { var ai = Idx("AI Assistant"); if (ai >= 0) NavigateTo(ai); return; }
        if (route is "scan:quick" or "scan" or "scan:full" or "scan:custom" or "scan:usb")
        {
            NavigateTo(Idx("Scan"));
            if (_screens.TryGetValue(Idx("Scan"), out var s) && s is ScanScreen sc) sc.RunDashboardAction(route);
        }
    }

    /// <summary>
    /// Disposes every nav screen, creates the IPS screen on first use and shows it. Protection is
    /// highlighted while _activeIndex is -1, so a later NavigateTo to any index, Protection
    /// included, is not short-circuited.
    /// </summary>
    public void OpenIps()
    {
        foreach (var kv in _screens.ToArray()) { _screens.Remove(kv.Key); _contentHost.Controls.Remove(kv.Value); kv.Value.Dispose(); }

        if (_ips is null)
        {
            ScreenBase.PendingContentWidth = ContentHostClientWidth;
            // Created hidden and sized first, then shown below.
            _ips = new IpsScreen(_engine) { OnNavigate = HandleRoute, Visible = false };
            _contentHost.Controls.Add(_ips);
            _ips.PrepareContentWidth(ContentHostClientWidth);
        }
        foreach (var kv in _screens) kv.Value.Visible = false;
        _ips.Visible = true;
        _ips.BringToFront();

        var protectionIndex = Idx("Protection");
        for (var i = 0; i < _navItems.Count; i++) _navItems[i].Active = i == protectionIndex;
        _activeIndex = -1;
        EnsureActiveNavigationVisible();
    }

    /// <summary>Opens the IPS screen on a specific tab.</summary>
    public void OpenIpsTab(int tab)
    {
        OpenIps();
        // _ips is always set once OpenIps returns.
        _ips!.SelectTab(tab);
    }

    // ---- System tray ------------------------------------------------------
    // Closing the window only hides it to the tray.

    public void EnableSystemTray()
    {
        // Creates the tray icon and its menu, and shows network alerts as balloons. Minimize and
        // user close then hide the window to the tray. Only the Exit item sets _exiting, which
        // lets the next close go through.
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localization.L.T("tray.open"), null, (_, _) => RestoreFromTray());
        menu.Items.Add(Localization.L.T("tray.quickscan"), null, (_, _) =>
        {
            RestoreFromTray();
            NavigateTo(Idx("Scan")); // Quick Scan
        });
        // Does the same restore as the Open item.
        menu.Items.Add(Localization.L.T("tray.toggle"), null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localization.L.T("tray.exit"), null, (_, _) =>
        {
            // Set before Close so the FormClosing handler below lets this close proceed; the icon
            // is hidden first.
            _exiting = true;
            _tray!.Visible = false;
            Close();
        });

        // Falls back to the system shield icon when the form has no icon.
        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Shield,
            Text = ProductEdition.WindowTitle,
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();

        // Network alerts arrive from a background thread: marshal to the UI
        // first, then balloon. Unhooked on form disposal so the event can
        // never outlive _tray.
        Action<string> networkAlert = text =>
        {
            try
            {
                BeginInvoke(() =>
                    _tray?.ShowBalloonTip(3000, "CyleTix Total Security", text, ToolTipIcon.Warning));
            }
            catch { /* shutting down */ }
        };
        NetworkProtectionStatusProvider.NetworkAlert += networkAlert;
        Disposed += (_, _) => NetworkProtectionStatusProvider.NetworkAlert -= networkAlert;

        Resize += (_, _) =>
        {
            // Minimizing now hides the window fully, so it stays only in the tray.
            if (WindowState == FormWindowState.Minimized) HideToTray();
        };
        FormClosing += (_, e) =>
        {
            // Only user-started closes are cancelled. Other CloseReason values, and any close
            // after Exit, proceed.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
        };
    }

    private void HideToTray()
    {
        Hide();
        // The balloon appears only when the notification policy allows non-critical Protection
        // messages.
        if (NotificationPolicy.AllowNonCritical(NotifyCategory.Protection))
            _tray?.ShowBalloonTip(1500, "CyleTix Total Security", Localization.L.T("tray.balloon.body"), ToolTipIcon.Info);
    }

    // ------------------------------------------------------------------
    // Explorer quick-scan / removable-drive wiring.
    // ------------------------------------------------------------------

    public void RunPendingExplorerScans()
    {
        // Posts to the UI thread. Without a handle nothing is posted and nothing is drained.
        try
        {
            if (IsHandleCreated) BeginInvoke(new Action(StartExplorerScans));
        }
        catch { }
    }

    /// <summary>
    /// Adds newly drained paths to _explorerScans, skipping case-insensitive duplicates, then hands
    /// the whole list to the Scan screen. Example: with C:\A parked and c:\a, D:\, d:\ drained,
    /// only D:\ is added. A failed drain is ignored and any parked paths are still tried.
    /// </summary>
    private void StartExplorerScans()
    {
        try
        {
            _explorerScans.AddRange(ExplorerScanRequest.Drain().Except(
                _explorerScans, StringComparer.OrdinalIgnoreCase));
        }
        catch { }
        if (_explorerScans.Count == 0) return;
        NavigateTo(Idx("Scan"));
        // If the scan screen does not accept the paths yet, keep them parked
        // and retry shortly instead of dropping them.
        if (_screens.TryGetValue(Idx("Scan"), out var s) && s is ScanScreen sc
            && sc.RunExplorerTargets(_explorerScans))
        {
            _explorerScans.Clear();
            return;
        }
        // One timer is reused. Removing the handler before adding it keeps exactly one
        // subscription across retries.
        _explorerRetry ??= new System.Windows.Forms.Timer { Interval = 2000 };
        _explorerRetry.Tick -= RetryExplorerScans;
        _explorerRetry.Tick += RetryExplorerScans;
        // Retries after 2 seconds. Each tick stops the timer first, so retries continue only while
        // StartExplorerScans keeps restarting it.
        _explorerRetry.Start();
    }

    private System.Windows.Forms.Timer? _explorerRetry;

    private void RetryExplorerScans(object? sender, EventArgs e)
    {
        _explorerRetry?.Stop();
        StartExplorerScans();
    }

    /// <summary>One-click prompt for an inserted drive.</summary>
    public void PromptDriveScan(string root, string name)
    {
        try
        {
            // Without a handle the prompt is skipped and the drive is not queued.
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // Brings the window forward so the modal prompt is owned by a visible form.
                ForceRestoreAndFocus();
                var answer = MessageBox.Show(this,
                    Localization.L.T("scan.drive_arrival.prompt", name),
                    Localization.L.T("scan.drive_arrival.title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes) return;
                // An accepted drive root goes through the same queue as Explorer requests, so
                // StartExplorerScans drains it and starts the scan.
                ExplorerScanRequest.Enqueue(root);
                StartExplorerScans();
            }));
        }
        catch { /* shutting down */ }
    }

    /// <summary>
    /// The decision is taken on the calling thread, and the toast and sound are fired on the UI
    /// thread. Each has its own try, so one failing does not stop the other.
    /// </summary>
    public void NotifyDetection(ThreatHit hit)
    {
        if (hit == null) return;
        var decision = NotificationPolicy.Decide(NotifyCategory.Detection, true);
        try
        {
            if (InvokeRequired) BeginInvoke(new Action(Fire));
            else Fire();
        }
        catch { /* shutting down */ }
        void Fire()
        {
            if (decision.ShowToast)
            {
                try { new ThreatAlertToast(hit).ShowToast(); } catch { }
            }
            if (decision.PlaySound)
            {
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            }
        }
    }

    private void RestoreFromTray()
    {
        // Cleared so OnShown does not hide the window again.
        StartInTray = false;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        if (AutoFitToWorkingArea) FitToWorkingArea();
        Activate();
    }

    /// <summary>
    /// Repaints the footer and the current nav screen with its children. The IPS screen is not
    /// repainted, since _activeIndex is -1 then.
    /// </summary>
    public void RefreshLicenseUI()
    {
        try
        {
            if (InvokeRequired) { BeginInvoke(RefreshLicenseUI); return; }
            _licenseFooter?.Invalidate();
            if (_activeIndex >= 0 && _screens.TryGetValue(_activeIndex, out var s) && !s.IsDisposed)
                s.Invalidate(true);
        }
        catch { /* shutdown */ }
    }

    /// <summary>Recreate the visible screen's widgets from current license
    /// state. Plain Invalidate cannot change button text.</summary>
    public void RebuildActiveScreen()
    {
        // Disposes the current screen and navigates to the same index to build it again.
        // _rebuildingScreen drops nested calls, and while the IPS screen shows only the footer is
        // repainted.
        try
        {
            // The handler is detached again in RebuildOnHandleCreated, so it runs once.
            if (!IsHandleCreated) { HandleCreated += RebuildOnHandleCreated; return; }
            if (InvokeRequired) { BeginInvoke(RebuildActiveScreen); return; }
            if (_rebuildingScreen) return;
            _rebuildingScreen = true;
            try
            {
            _licenseFooter?.Invalidate();
            var idx = _activeIndex;
            if (idx < 0) { return; } // IPS has its own bind path
            if (_screens.TryGetValue(idx, out var existing))
            {
                _screens.Remove(idx);
                _contentHost.Controls.Remove(existing);
                try { existing.Dispose(); } catch { }
            }
            // Reset so NavigateTo does not short-circuit on the same index.
            _activeIndex = -1;
            NavigateTo(idx);
            // The host can be empty here, for example when idx is out of range for the current Nav
            // and NavigateTo returned early. A diagnostic screen then fills the slot.
            if (_contentHost.Controls.Count == 0)
            {
                var diag = new LoadFailureScreen(_engine, "Content host was empty after rebuild.");
                _screens[idx] = diag;
                _contentHost.Controls.Add(diag);
                diag.Visible = true;
                diag.BringToFront();
                // Restored because NavigateTo did not set it on that path.
                _activeIndex = idx;
            }
            }
            finally { _rebuildingScreen = false; }
        }
        catch
        {
            // Clears the guard even if an exception escaped outside the inner finally.
            _rebuildingScreen = false;
            /* shutdown */
        }
    }

    // Footer copy and status-dot colour for each license state.
    private static (Color color, string headline, string? subline) ResolveFooterCopy(
        LicenseStatusResolver.Effective eff, string modeHint)
    {
        // Checks run in priority order: the four special verification states first, then licensed
        // or verified (green), then trial expired, expired, and active trial. Anything left gets
        // the trial-expired copy. Example: State Trial with 5 days and NotActivated passes the
        // earlier checks and returns the amber trial headline with 5.
        if (eff.Verification == LicenseVerification.SeatLimit)
            return (Theme.Amber, Localization.L.T("about.state.seat_limit"), Localization.L.T("about.manage_devices"));
        if (eff.Verification == LicenseVerification.CacheInvalid)
            return (Theme.Red, Localization.L.T("license.invalid"), Localization.L.T("license.invalid.sub"));
        if (eff.Verification == LicenseVerification.RecheckRequired)
            return (Theme.Amber, Localization.L.T("license.licensed"), Localization.L.T("license.action_needed"));
        if (eff.Verification == LicenseVerification.EntitledPendingProtect)
            return (Theme.Amber, Localization.L.T("license.subscription_ready"), Localization.L.T("license.subscription_ready.sub"));

        if (eff.Verification == LicenseVerification.ServerVerified
            || eff.Verification == LicenseVerification.OfflineGrace
            || eff.State == LicenseState.Licensed)
        {
            // An empty hint, meaning the activation mode could not be read, falls back to offline
            // for OfflineGrace and to online otherwise.
            var mode = string.IsNullOrEmpty(modeHint)
                ? (eff.Verification == LicenseVerification.OfflineGrace
                    ? Localization.L.T("license.mode.offline")
                    : Localization.L.T("license.mode.online"))
                : modeHint;
            return (Theme.Green, Localization.L.T("license.licensed"), mode);
        }
        if (eff.Verification == LicenseVerification.NotActivated && eff.DaysRemaining <= 0)
            return (Theme.Amber, Localization.L.T("license.trial.expired"), Localization.L.T("license.trial.expired.sub"));
        // Activated with no days left counts as expired unless the state is still Trial. Example:
        // Activated, 0 days, State Trial skips this branch and reaches the final fallback.
        if (eff.State == LicenseState.Expired
            || (eff.Activated && eff.DaysRemaining <= 0 && eff.State != LicenseState.Trial))
            return (Theme.Red, Localization.L.T("license.expired"), Localization.L.T("license.expired.sub"));
        if (eff.State == LicenseState.Trial && eff.DaysRemaining > 0
            && eff.Verification != LicenseVerification.EntitledPendingProtect)
            return (Theme.Amber, Localization.L.T("license.trial", eff.DaysRemaining), Localization.L.T("license.trial.sub"));
        return (Theme.Amber, Localization.L.T("license.trial.expired"), Localization.L.T("license.trial.expired.sub"));
    }

    /// <summary>
    /// Picks an action from the same resolved state the footer draws. Pending activation opens
    /// Account with the activate flag set, and licensed opens Account unless it is already showing.
    /// Expired opens the renew link and falls back to Account if that throws. Anything else opens
    /// Account, or rebuilds it when it is already active.
    /// </summary>
    private void HandleLicenseFooterClick()
    {
        try
        {
            var eff = LicenseStatusResolver.Resolve(_engine.GetLicense());
            var aboutIdx = Idx("About");
            // Pending activation: open Account and request activation there.
            if (eff.Verification == LicenseVerification.EntitledPendingProtect)
            {
                // A static flag set on AboutScreen before the Account screen is created or
                // rebuilt.
                AboutScreen.PendingActivateRequest = true;
                if (_activeIndex == aboutIdx) RebuildActiveScreen();
                else NavigateTo(aboutIdx);
            }
            else if (eff.Verification == LicenseVerification.ServerVerified
                || eff.Verification == LicenseVerification.OfflineGrace
                || eff.State == LicenseState.Licensed)
            {
                // Licensed: open Account unless it is already showing.
                if (_activeIndex == aboutIdx) return;
                NavigateTo(aboutIdx);
            }
            else if (eff.State == LicenseState.Expired)
            {
                // Expired: the renew link is the recovery surface.
                try { LicenseLinks.Open(LicenseLinks.RenewUrl); }
                catch { NavigateTo(aboutIdx); }
            }
            else if (_activeIndex != aboutIdx)
            {
                NavigateTo(aboutIdx);
            }
            else
            {
                RebuildActiveScreen();
            }
        }
        catch
        {
            // Any failure above still lands on Account.
            try { NavigateTo(Idx("About")); } catch { }
        }
    }

    /// <summary>
    /// Brings the window out of the tray or minimized state and into the foreground. Setting
    /// TopMost and then restoring its old value raises the window above others without leaving it
    /// topmost.
    /// </summary>
    public void ForceRestoreAndFocus()
    {
        try
        {
            if (InvokeRequired) { BeginInvoke(ForceRestoreAndFocus); return; }
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // A failed clamp is ignored, leaving the window where it was.
            try { ClampToWorkingArea(); } catch { }
            Activate();
            bool top = TopMost;
            TopMost = true;
            TopMost = top;
            BringToFront();
            try { Focus(); } catch { }
        }
        catch { /* shutdown */ }
    }

    /// <summary>
    /// Enforces at least 640x480 and keeps the window reachable on the monitor that holds it.
    /// Example: a 1180-wide window at x = 3000 that touches no monitor's working area is centered
    /// on a 0..1920 area at x = (1920 - 1180) / 2 = 370.
    /// </summary>
    private void ClampToWorkingArea()
    {
        Rectangle wa = Screen.FromControl(this).WorkingArea;
        int w = Math.Max(Width, 640);
        int h = Math.Max(Height, 480);
        int x = Left;
        int y = Top;
        bool onScreen = false;
        foreach (Screen s in Screen.AllScreens)
        {
            if (new Rectangle(x, y, w, h).IntersectsWith(s.WorkingArea)) { onScreen = true; break; }
        }
        if (!onScreen)
        {
            x = wa.Left + Math.Max(0, (wa.Width - w) / 2);
            y = wa.Top + Math.Max(0, (wa.Height - h) / 2);
        }
        else
        {
            // Pulls the window back when its left or top edge is within 40 pixels of the area's
            // right or bottom. The next two checks handle a window that hangs off the left or top.
            if (x + 40 > wa.Right) x = wa.Right - Math.Min(w, wa.Width);
            if (y + 40 > wa.Bottom) y = wa.Bottom - Math.Min(h, wa.Height);
            if (x + w < wa.Left + 40) x = wa.Left;
            if (y + h < wa.Top + 40) y = wa.Top;
        }
        // The final size is also capped at the working area.
        SetBounds(x, y, Math.Min(w, wa.Width), Math.Min(h, wa.Height));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Hides the window the first show created when starting in the tray.
        if (StartInTray)
        {
            // Tray start: hide the window the first show created.
            Hide();
            return;
        }
    }

    /// <summary>
    /// Created only by EnableSystemTray, so it stays null otherwise and tray calls use
    /// null-conditional access.
    /// </summary>
    private NotifyIcon? _tray;
    /// <summary>
    /// Set only by the tray Exit item, which lets FormClosing proceed.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Guard against nested RebuildActiveScreen calls.
    /// </summary>
    private bool _rebuildingScreen;

} 
