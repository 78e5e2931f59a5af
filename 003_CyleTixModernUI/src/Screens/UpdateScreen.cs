/*
 * Builds a Windows Forms screen that shows threat-definition freshness, the automatic-update
 * schedule, proxy settings and the application's own update state. The constructor computes a
 * local freshness baseline from the loaded definitions and stacks four cards by advancing a
 * running vertical offset. It then queries the engine's status pipe once and passes the result to
 * ApplyStatus. Later status reports arrive through a pipe listener callback and are marshalled to
 * the UI thread before ApplyStatus redraws the pill, headline and schedule lines. Schedule
 * controls save local settings first and send the change to the service, reverting to the last
 * reported schedule when a send fails, with sync flags keeping those reversions from re-firing the
 * handlers. The application card checks for a newer version the first time the screen is shown,
 * then offers download or install, and one busy flag covers both install and rollback.
 */
using System.Drawing;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;
using CyleTix.Detection;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Update screen — premium-security dashboard: a hero status card with the
/// protection visual and definitions/engine facts, a version history card,
/// a settings card with schedule and proxy options, and an application
/// update card. The engine's update state is reflected live over the
/// adapter command pipe.
/// </summary>
internal sealed class UpdateScreen : ScreenBase
{
    /// <summary>
    /// Index-aligned with the interval dropdown: item i means IntervalMins[i] minutes, so index 3
    /// maps to 720. The dropdown has a sixth item, "Manual only", with no minute value, so every
    /// lookup here must be bounds-checked against these five entries.
    /// </summary>
    private static readonly int[] IntervalMins = { 60, 120, 240, 720, 1440 };
    /// <summary>
    /// Settings.Interval is matched against these English strings rather than the localized
    /// dropdown text. A string that matches none of them selects index 1, "Every 2 hours".
    /// </summary>
    private static readonly string[] IntervalEnglish =
        { "Every hour", "Every 2 hours", "Every 4 hours", "Every 12 hours", "Daily", "Manual only" };
    /// <summary>Index of the interval dropdown's "Manual only" item — the only state that turns auto-update off.</summary>
    private const int ManualOnlyIndex = 5;

    /// <summary>
    /// Normalized once in the constructor. Its Version, SignatureCount, Released and UpToDate
    /// fields feed the history card, the hero version line and the fallback freshness in
    /// ApplyStatus.
    /// </summary>
    private readonly DefinitionInfo _defs;
    /// <summary>
    /// Baseline from the installed definitions. ApplyStatus prefers it over a service report that
    /// is Unavailable or whose release time is not newer.
    /// </summary>
    private readonly FreshnessSnapshot _localFreshness;
    /// <summary>
    /// Last freshness state chosen by ApplyStatus. The hero Paint handler reads it to choose
    /// between a green check and a muted warning, and ApplyStatus invalidates the hero card after
    /// setting it.
    /// </summary>
    private string _freshnessState = "Unavailable";
    private readonly Pill _pill;
    private readonly Label _heroHeadline;
    private readonly Label _heroVersionLine;
    private readonly Label _heroScheduleLine;
    private readonly Label _heroRecoveryLine;
    private readonly FlatButton _check;
    private readonly ToggleSwitch _autoToggle;
    private readonly ComboBox _interval;
    /// <summary>
    /// Sends SetAutoUpdate, SetCheckInterval and RequestUpdate to the service and delivers status
    /// reports to OnLiveStatus. It is started when the screen becomes visible, stopped when it is
    /// hidden, and disposed in Dispose.
    /// </summary>
    private readonly Adapter.PavUpdateStatusListener _listener;

    /// <summary>True while an engine check/download/verify/apply cycle is in flight.</summary>
    private bool _updating;
    /// <summary>Suppresses the handlers when syncing controls from engine state.</summary>
    private bool _syncingToggle, _syncingInterval;
    /// <summary>Last schedule the service reported — reverts the controls when a set fails.</summary>
    private bool? _lastKnownEnabled;
    /// <summary>
    /// May become null when a service report carries no interval; SyncInterval then falls back to
    /// dropdown index 1.
    /// </summary>
    private int? _lastKnownInterval;

    // ── Application update (only on the Update screen) ──
    private readonly Label _appLatest, _appStatus, _appChangelog, _appMeta, _appWarn;
    /// <summary>
    /// Both buttons start hidden. ApplyAppVersion shows Download for any offered update and shows
    /// Install only when the offered build is signed.
    /// </summary>
    private readonly FlatButton _appDownloadBtn, _appInstallBtn;
    /// <summary>
    /// Non-null only while ApplyAppVersion is offering an update. RunAppInstallAsync returns
    /// immediately while it is null, so an earlier result cannot be installed after a re-check says
    /// otherwise.
    /// </summary>
    private AppVersionInfo? _lastAppInfo;
    /// <summary>
    /// Makes the automatic application version check run once, on the first time the screen becomes
    /// visible.
    /// </summary>
    private bool _appVerChecked;
    /// <summary>
    /// Shared by the install and rollback handlers, so neither starts while the other is running.
    /// </summary>
    private bool _appInstallBusy;
    /// <summary>
    /// The Download button opens the setup URL when one is set and the changelog URL otherwise;
    /// when both are empty, clicking does nothing.
    /// </summary>
    private string _appSetupUrl = "";    // backend may provide setup URL/sha256
    private string _appChangelogUrl = "";

    /// <summary>
    /// Each card is placed at y, and y then advances by the card's height plus an 18-pixel gap. The
    /// settings card's height is only known after its proxy grid has laid out, so the application
    /// card's position depends on that step running first.
    /// </summary>
    public UpdateScreen(IScanEngine engine) : base(engine)
    {
        // Normalize also reports through cloudCurrent whether the definitions are current. The
        // baseline counts as authenticated only when that flag is true and at least one signature
        // is loaded.
        _defs = DefinitionVersion.Normalize(engine.GetDefinitions(),
            out var cloudCurrent);
        // Released is relabelled as UTC whatever Kind it carries, so the stored clock value is
        // read as UTC rather than converted.
        var localDefinitionTime = new DateTimeOffset(
            DateTime.SpecifyKind(_defs.Released, DateTimeKind.Utc));
        // The expiry passed in is eight days after release, and Evaluate is given the current UTC
        // time to judge the state against that window.
        _localFreshness = DefinitionFreshness.Evaluate(
            cloudCurrent && _defs.SignatureCount > 0, localDefinitionTime,
            "Authenticated Cloud Threat Definitions", localDefinitionTime.AddDays(8), DateTimeOffset.UtcNow);
        // Starts with the "unavailable" text. ApplyStatus overwrites its text and colours when it
        // runs at the end of the constructor.
        _pill = new Pill
        {
            Text = L.T("update.freshness.unavailable"), PillColor = Theme.FromHex("#EEF1F5"),
            PillText = Theme.TextMuted, ShowDot = true,
            Font = Theme.Small(9, FontStyle.Bold), Size = new Size(160, 30)
        };

        // AddHeader returns the y offset just below the header, where the first card begins.
        int y = AddHeader(L.T("update.title"), L.T("update.subtitle"), _pill);

        // ── Hero status card — icon badge, status, definitions/engine facts,
        // and the primary action.
        var hero = MakeCard(0, y, ContentWidth, 212, Theme.HeroNavy);
        // Draws the status badge on the left of the hero card. Drawing is skipped when the card is
        // narrower than 400 pixels.
        hero.Paint += (_, e) =>
        {
            if (hero.Width < 400) return;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The circle is green and the icon is a check only when _freshnessState is exactly
            // "Fresh"; every other state gets the muted colour and the warning icon.
            using var b = new SolidBrush(_freshnessState == "Fresh" ? Theme.Green : Theme.TextMuted);
            g.FillEllipse(b, 36, 40, 70, 70);
            Icons.Draw(g, _freshnessState == "Fresh" ? "check" : "warning", new RectangleF(54, 58, 34, 34),
                Color.White, 3.5f);
        };
        // Placeholder headline. ApplyStatus replaces the text and refits the font with
        // Draw.FitFont each time a status is applied.
        _heroHeadline = MakeLabelFit(L.T("update.freshness.unavailable"),
            Theme.Title(16, FontStyle.Bold), Color.White, 128, 28, MinContentWidth, 11);
        hero.Controls.Add(_heroHeadline);
        _heroVersionLine = MakeLabelFit(DefinitionLine(_defs),
            Theme.Body(10), Theme.TextOnDarkDim, 130, 74, MinContentWidth, 9);
        // DefinitionLine yields two lines, the signature count and then the version, so auto-size
        // is turned off and a fixed 44-pixel height holds both.
        _heroVersionLine.AutoSize = false;
        _heroVersionLine.Size = new Size(MinContentWidth, 44);
        hero.Controls.Add(_heroVersionLine);
        hero.Controls.Add(MakeLabelFit(L.T("update.application_engine", "1.0.4.1"),
            Theme.Small(9), Theme.TextOnDarkDim, 130, 124, MinContentWidth, 8));
        _heroScheduleLine = MakeLabelFit(L.T("update.schedule.unknown"),
            Theme.Small(9), Theme.TextOnDarkDim, 130, 146, MinContentWidth, 8);
        hero.Controls.Add(_heroScheduleLine);
        // Stays empty until ApplyStatus sees a non-empty rollback reason; the fixed 38-pixel
        // height leaves room for a wrapped sentence.
        _heroRecoveryLine = MakeLabelFit("", Theme.Small(9), Theme.TextOnDarkDim, 130, 168,
            MinContentWidth, 8);
        _heroRecoveryLine.AutoSize = false;
        _heroRecoveryLine.Size = new Size(MinContentWidth, 38);
        hero.Controls.Add(_heroRecoveryLine);

        _check = new FlatButton
        {
            Text = L.T("update.check_button"), Kind = ButtonKind.Soft,
            AccentColor = Theme.Primary, IconName = "update", Size = new Size(190, 44)
        };
        // The button is sized to its content first because its Location on the next line is
        // computed from the resulting Width, keeping it 20 pixels from the card's right edge.
        _check.SizeToContent(160);
        _check.Location = new Point(ContentWidth - _check.Width - 20, 52);
        _check.Click += (_, _) => OnCheckClicked();
        hero.Controls.Add(_check);
        Body.Controls.Add(hero);
        y += hero.Height + 18;

        // ── Version history — the current version line.
        var history = MakeCard(0, y, ContentWidth, 120);
        history.Controls.Add(MakeLabel(L.T("update.history"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        // Shows the version row only when the version string is non-empty and at least one
        // signature is loaded; otherwise a single "empty" message appears.
        if (!string.IsNullOrEmpty(_defs.Version) && _defs.SignatureCount > 0)
        {
            history.Controls.Add(IconBadge("update", Theme.Primary, Theme.FromHex("#E7F0FB"), 22, 58, 34));
            // Adds a "v" prefix only when the version starts with a digit, so "3.2" becomes "v3.2"
            // while a version starting with a letter is shown unchanged.
            var ver = _defs.Version.Length > 0 && char.IsDigit(_defs.Version[0])
                ? "v" + _defs.Version : _defs.Version;
            history.Controls.Add(MakeLabel(ver, Theme.Body(10, FontStyle.Bold), Theme.TextDark, 66, 58));
            history.Controls.Add(MakeLabel(L.T("update.history.current"),
                Theme.Small(9), Theme.TextMuted, 66, 78));
        }
        else
            history.Controls.Add(MakeLabel(L.T("update.history.empty"),
                Theme.Body(9.5f), Theme.TextMuted, 22, 58));
        Body.Controls.Add(history);
        y += history.Height + 18;

        // ── Settings card ──
        var settings = engine.GetUpdateSettings();
        // The 230 here is provisional; the height is reassigned from the proxy grid's bottom once
        // that grid has been laid out.
        var settingsCard = MakeCard(0, y, ContentWidth, 230);   // height set by proxyGrid below
        settingsCard.Controls.Add(MakeLabel(L.T("update.settings"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        settingsCard.Controls.Add(MakeLabel(L.T("update.auto"), Theme.Body(10, FontStyle.Bold), Theme.TextDark, 22, 52, ContentWidth - 110));
        settingsCard.Controls.Add(MakeLabel(L.T("update.auto.sub"), Theme.Small(8.5f), Theme.TextMuted, 22, 76, ContentWidth - 110));
        _autoToggle = new ToggleSwitch
        {
            Checked = settings.AutoUpdate, OnColor = Theme.Green,
            Location = new Point(ContentWidth - 74, 58)
        };
        // Changes made by SyncToggle are ignored here, so syncing the switch to a service report
        // never sends a command back to the service.
        _autoToggle.CheckedChanged += (_, _) => { if (!_syncingToggle) OnAutoToggle(_autoToggle.Checked); };
        settingsCard.Controls.Add(_autoToggle);

        settingsCard.Controls.Add(MakeLabel(L.T("update.interval"), Theme.Small(9, FontStyle.Bold), Theme.TextDark, 22, 108));
        _interval = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(10), Location = new Point(22, 128), Width = 200
        };
        // The font is fitted to the 12-hour item's text within 172 pixels, and every item then
        // uses that one font.
        _interval.Font = Draw.FitFont(L.T("update.interval.12h"), Theme.Body(10), 172, 8.5f);
        _interval.Items.AddRange(new object[]
        {
            L.T("update.interval.hourly"), L.T("update.interval.2h"), L.T("update.interval.4h"),
            L.T("update.interval.12h"), L.T("update.interval.daily"), L.T("update.interval.manual")
        });
        // No match, including a null interval, gives -1, which selects index 1.
        int idx = Array.IndexOf(IntervalEnglish, settings.Interval);
        _interval.SelectedIndex = idx >= 0 ? idx : 1;
        // Changes made by SyncInterval are ignored, in the same way as for the toggle above.
        _interval.SelectedIndexChanged += (_, _) => { if (!_syncingInterval) OnIntervalChanged(_interval.SelectedIndex); };
        settingsCard.Controls.Add(_interval);

        // ── Proxy settings — persisted via the proxy configuration
        var proxyGrid = new FlowLayoutPanel
        {
            Location = new Point(22, 168), Width = ContentWidth - 44, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Margin = Padding.Empty, Padding = Padding.Empty,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // Index 1 means HTTP; the save handler treats every other index as no proxy.
        var proxy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = Theme.Body(10) };
        proxy.Items.AddRange(new object[] { L.T("update.proxy.none"), "HTTP" });
        proxy.SelectedIndex = UpdateProxyConfig.Kind == ProxyKind.Http ? 1 : 0;
        // Builds a two-row cell with the caption above the input and appends it to proxyGrid. The
        // input's Parent becomes this cell, which the flow break set further down relies on.
        Control WithLabel(string key, Control input, int width)
        {
            var cell = new TableLayoutPanel
            {
                Width = width, Height = 64, ColumnCount = 1, RowCount = 2,
                Margin = new Padding(0, 0, 12, 8)
            };
            cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var caption = MakeLabel(L.T(key), Theme.Small(9, FontStyle.Bold), Theme.TextMuted, 0, 0);
            caption.AutoSize = false;
            caption.Margin = Padding.Empty;
            caption.Dock = DockStyle.Fill;
            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(0, 4, 0, 0);
            cell.Controls.Add(caption, 0, 0);
            cell.Controls.Add(input, 0, 1);
            proxyGrid.Controls.Add(cell);
            return cell;
        }
        WithLabel("update.proxy", proxy, 140);
        var hostInput = new TextBox { Font = Theme.Body(10), Text = UpdateProxyConfig.Host };
        // The host field takes the width left after the 140-pixel proxy cell and the 68-pixel port
        // cell plus three 12-pixel right margins (152 + 80 + 12 = 244), but never less than 160
        // pixels.
        WithLabel("update.proxy.host", hostInput, Math.Max(160, proxyGrid.Width - 244));
        var portBox = new TextBox { Font = Theme.Body(10), Text = UpdateProxyConfig.Port.ToString() };
        WithLabel("update.proxy.port", portBox, 68);
        var userBox = new TextBox { Font = Theme.Body(10), Text = UpdateProxyConfig.User };
        var passBox = new TextBox { Font = Theme.Body(10), UseSystemPasswordChar = true };
        // User and password share the grid width minus 24 pixels of margins, at least 160 each; a
        // 700-pixel grid gives each one 338 pixels.
        int halfWidth = Math.Max(160, (proxyGrid.Width - 24) / 2);
        WithLabel("update.proxy.user", userBox, halfWidth);
        WithLabel("update.proxy.pass", passBox, halfWidth);
        var saveProxy = new FlatButton
        {
            Text = L.T("update.proxy.save"), Kind = ButtonKind.Soft,
            AccentColor = Theme.Primary
        };
        // The width is the measured label width plus 32 pixels of padding, with a 140-pixel
        // minimum.
        saveProxy.Size = new Size(Math.Max(140, TextRenderer.MeasureText(
            L.T("update.proxy.save"), Theme.Body(9.5f)).Width + 32), 36);
        var buttonRow = new FlowLayoutPanel
        {
            Width = proxyGrid.Width, Height = 44, AutoSize = true, Margin = Padding.Empty
        };
        buttonRow.Controls.Add(saveProxy);
        proxyGrid.Controls.Add(buttonRow);
        // passBox.Parent is the cell WithLabel built around it. Breaking the flow after that cell
        // puts the save button row on its own line.
        proxyGrid.SetFlowBreak(passBox.Parent!, true);
        saveProxy.Click += (_, _) =>
        {
            // The port falls back to 8080 whenever the trimmed text does not parse as an integer,
            // for example when it is blank.
            var kind = proxy.SelectedIndex == 1 ? ProxyKind.Http : ProxyKind.None;
            int port = int.TryParse(portBox.Text.Trim(), out int parsedPort) ? parsedPort : 8080;
            // An empty box passes null, while choosing no proxy passes an explicit empty string,
            // so Save receives different values in those two cases.
            string? password = passBox.Text.Length == 0 ? null : passBox.Text;
            if (kind == ProxyKind.None) password = "";   // clear the stored secret
            UpdateProxyConfig.Save(kind, hostInput.Text, port, userBox.Text, password);
            // The box is cleared after every save, whatever the result.
            passBox.Text = "";   // never keep a typed secret resident in UI memory
            // The log entry records only the host, or "none" when the proxy is off; user and
            // password are not logged.
            ActivityLogProvider.Log("Info", "Update", "Proxy settings saved",
                kind == ProxyKind.None ? "none" : hostInput.Text);
        };
        var httpOnly = MakeLabel(L.T("update.proxy.http_only"),
            Theme.Small(8.5f), Theme.TextMuted, 0, 0, proxyGrid.Width);
        // Measures the note's word-wrapped height at the grid width so the label grows to show
        // every line, plus 8 pixels of space.
        var textSize = TextRenderer.MeasureText(httpOnly.Text, httpOnly.Font, new Size(httpOnly.Width, 0),
            TextFormatFlags.WordBreak);
        httpOnly.Height = textSize.Height + 8;
        proxyGrid.Controls.Add(httpOnly);
        settingsCard.Controls.Add(proxyGrid);
        // Forces the auto-sizing flow panel to lay out now, so its Bottom is accurate before the
        // card height is computed from it.
        proxyGrid.PerformLayout();
        settingsCard.Height = proxyGrid.Bottom + 18;
        Body.Controls.Add(settingsCard);
        y += settingsCard.Height + 18;

        // ── Application update card — newest-version check, local install
        // and rollback. The newest logic is NOT duplicated here; it uses the
        // shared AppVersionClient.
        var appUpdateCard = MakeCard(0, y, ContentWidth, 312);
        appUpdateCard.Controls.Add(MakeLabel(L.T("appupd.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 16));
        appUpdateCard.Controls.Add(MakeLabel(L.T("appupd.subtitle"), Theme.Small(8.5f), Theme.TextMuted, 22, 40));
        appUpdateCard.Controls.Add(MakeLabel(L.T("appupd.current", AppBuildInfo.Display), Theme.Body(10, FontStyle.Bold), Theme.TextDark, 22, 68));
        _appLatest = MakeLabel(L.T("appupd.checking"), Theme.Body(10), Theme.TextMuted, 22, 92, ContentWidth - 240);
        appUpdateCard.Controls.Add(_appLatest);
        _appStatus = MakeLabel("", Theme.Body(10, FontStyle.Bold), Theme.TextMuted, 22, 116, ContentWidth - 240);
        appUpdateCard.Controls.Add(_appStatus);
        _appChangelog = MakeLabel("", Theme.Small(9), Theme.TextMuted, 22, 142, ContentWidth - 240);
        appUpdateCard.Controls.Add(_appChangelog);
        _appMeta = MakeLabel("", Theme.Small(8.5f), Theme.TextMuted, 22, 162, ContentWidth - 240);
        appUpdateCard.Controls.Add(_appMeta);
        _appWarn = MakeLabel("", Theme.Small(8.5f), Theme.Amber, 22, 184, ContentWidth - 44);
        appUpdateCard.Controls.Add(_appWarn);

        // Background coordinator state — available even before the first
        // app version check. The latest-version fetch below may overwrite
        // the status lines shortly afterwards.
        try
        {
            // With no coordinator the service line is skipped entirely.
            var coord = AppUpdateCoordinator.Current;
            if (coord != null)
            {
                // The offered version appears only when it parses and is newer than the running
                // build; otherwise the line shows the same fixed version string the hero card
                // uses.
                var offered = Version.TryParse(coord.LastOfferedVersion, out var ov) && ov > new Version(AppBuildInfo.VersionNumeric)
                    ? ov.ToString() : "1.0.4.1";
                // Shows the "today" text when the last check's local date is today, the general
                // short date and time otherwise, and "pending" when no check has been recorded.
                var lastCheck = coord.LastCheckUtc is { } lc
                    ? (lc.ToLocalTime().Date == DateTime.Today ? L.T("update.today")
                        : lc.ToLocalTime().ToString("g"))
                    : L.T("update.pending");
                // Any status other than the three listed is shown with the "checking" text.
                var svcStatus = coord.LastStatus switch
                {
                    "up_to_date" => "appupd.uptodate",
                    "checking" => "appupd.checking",
                    "update_available" => "appupd.update_available",
                    _ => "appupd.checking"
                };
                var svcText = L.T("appupd.coord_clean", L.T(svcStatus), offered, lastCheck);
                var svcLine = MakeLabel(svcText, Theme.Small(8.5f), Theme.TextMuted, 22, 216, ContentWidth - 44);
                svcLine.AutoSize = false;
                svcLine.Height = 28;
                appUpdateCard.Controls.Add(svcLine);
                if (coord.RestartRequired)
                {
                    appUpdateCard.Controls.Add(MakeLabel(L.T("appupd.restart_required"),
                        Theme.Small(8.5f), Theme.Amber, 22, 250, ContentWidth - 44));
                }
            }
        }
        catch { /* discovery state never throws */ }

        // Notification marker from a completed background update.
        var appNotice = BackgroundApplicationUpdateStatus.ReadNotificationKey();
        // The marker is a localization key and goes through L.T like every other label text.
        if (appNotice != null)
        {
            appUpdateCard.Controls.Add(MakeLabel(L.T(appNotice), Theme.Small(8), Theme.Amber,
                22, 278, ContentWidth - 44));
        }

        _appDownloadBtn = new FlatButton
        {
            Text = L.T("appupd.download"), Kind = ButtonKind.Soft,
            AccentColor = Theme.Primary, Size = new Size(200, 38),
            Location = new Point(ContentWidth - 220, 58), Visible = false
        };
        _appDownloadBtn.Click += (_, _) =>
        {
            var target = !string.IsNullOrEmpty(_appSetupUrl) ? _appSetupUrl : _appChangelogUrl;
            if (!string.IsNullOrEmpty(target))
                LicenseLinks.Open(target);
        };
        appUpdateCard.Controls.Add(_appDownloadBtn);

        _appInstallBtn = new FlatButton
        {
            Text = L.T("appupd.install"), Kind = ButtonKind.Primary,
            AccentColor = Theme.Green, Size = new Size(200, 38),
            Location = new Point(ContentWidth - 220, 100), Visible = false
        };
        // The click handler awaits the install, so exceptions not caught inside RunAppInstallAsync
        // surface on the UI thread.
        _appInstallBtn.Click += async (_, _) => await RunAppInstallAsync();
        appUpdateCard.Controls.Add(_appInstallBtn);

        var recheckButton = new FlatButton
        {
            Text = L.T("appupd.recheck"), Kind = ButtonKind.Soft,
            AccentColor = Theme.Primary, Size = new Size(200, 38),
            Location = new Point(ContentWidth - 220, 142)
        };
        // Starts a new check without awaiting it; the result is applied later through BeginInvoke
        // in RunAppVersionCheckAsync.
        recheckButton.Click += (_, _) => RunAppVersionCheckAsync();
        appUpdateCard.Controls.Add(recheckButton);

        // ── Single-step rollback to the previous version — shown only when
        // a rollback to it is possible.
        if (CyleTix.ModernUI.Engine.AppUpdateRollback.CanRollbackTo("1.0.4.1", "1.0.2"))
        {
            // Reserve room for the Rollback button before the card bottom is measured.
            appUpdateCard.Height = 370;
            // The button sits at y 312, below the other rows; the card height of 370 set just
            // above makes the SetContentHeight call include it.
            FlatButton rollbackButton = new FlatButton
            {
                Text = L.T("appupd.rollback_previous", "1.0.2"),
                Kind = ButtonKind.Soft,
                AccentColor = Theme.Primary,
                Font = Theme.Small(9),
                Size = new Size(ContentWidth - 44, 42),
                Location = new Point(22, 312)
            };
            // Rollback flow: return if an install or rollback is running, ask for confirmation,
            // set the shared busy flag, prepare the baseline rollback marker, start the rollback
            // and report the outcome. Exceptions show the failure text, and the finally block
            // always clears the busy flag.
            rollbackButton.Click += async (_, _) =>
            {
                if (_appInstallBusy) return;
                // Button2 (No) is the default, so pressing Enter on the dialog does not start a
                // rollback.
                if (MessageBox.Show(this, L.T("appupd.rollback_confirm", "1.0.2"),
                    L.T("appupd.rollback_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes)
                    return;
                _appInstallBusy = true;
                rollbackButton.Enabled = false;
                _appStatus.Text = L.T("appupd.rollback_verifying");
                try
                {
                    var marker = await CyleTix.ModernUI.Engine.AppUpdateRollback.PrepareBaselineRollbackAsync();
                    // The screen may have been disposed while the marker was prepared; the return
                    // still runs the finally block, which clears the busy flag.
                    if (IsDisposed) return;
                    var started = CyleTix.ModernUI.Engine.AppUpdateRollback.StartBaselineRollback(marker);
                        _appStatus.Text = L.T(started
                            ? "appupd.rollback_started" : "appupd.rollback_failed");
                    // On success elevation proceeds; on failure the user sees the error line.
                }
                catch
                {
                    if (!IsDisposed)
                        _appStatus.Text = L.T("appupd.rollback_failed");
                }
                finally
                {
                    _appInstallBusy = false;
                    if (!IsDisposed) rollbackButton.Enabled = true;
                }
            };
            appUpdateCard.Controls.Add(rollbackButton);
        }

        Body.Controls.Add(appUpdateCard);
        // Total scroll height is the application card's top offset plus its final height plus 10
        // pixels.
        SetContentHeight(y + appUpdateCard.Height + 10);

        // Reports arrive through OnLiveStatus; the VisibleChanged handler below starts and stops
        // the listener.
        _listener = new Adapter.PavUpdateStatusListener(OnLiveStatus, "BrinoZoPipe");
        // Seeds the last known schedule from local settings, so a failed change sent before any
        // service report reverts the controls to these values.
        _lastKnownEnabled = settings.AutoUpdate;
        // Clamping maps the "Manual only" index 5 to index 4, so that choice seeds 1440 minutes.
        _lastKnownInterval = IntervalMins[Math.Clamp(_interval.SelectedIndex, 0, IntervalMins.Length - 1)];
        // A single synchronous query. When it yields null, an idle snapshot carrying the loaded
        // definitions version is used instead.
        var snap = Adapter.PavUpdateStatusClient.TryQuery("BrinoZoPipe", 300, 1500);
        snap ??= new Adapter.UpdateStatusSnapshot("update.status.idle", _defs.Version, null, null,
            null, null, "", null, "", null);
        // Schedule fields the service did not report are filled from local settings, so
        // ScheduledEnabled always has a value here and the first ApplyStatus sets the schedule
        // line and controls.
        snap = snap with
        {
            ScheduledEnabled = snap.ScheduledEnabled ?? settings.AutoUpdate,
            IntervalMinutes = snap.IntervalMinutes ?? _lastKnownInterval
        };
        ApplyStatus(snap);

        // Showing the screen clears any leftover busy state, re-enables Check and starts the
        // listener; hiding it stops the listener.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                _updating = false;   // re-sync a stuck "busy" if an earlier apply was lost
                _check.Enabled = true;
                _listener.Start();
                // Fetch the application latest-version the first time the screen
                // is shown. Subsequent visits re-use the cached line until the
                // user presses Re-check.
                if (!_appVerChecked)
                {
                    _appVerChecked = true;
                    RunAppVersionCheckAsync();
                }
            }
            else _listener.Stop();
        };
    }

    /// <summary>Manual check. Without the service it falls back to a direct
    /// manifest check and reports the result instead of spinning forever.</summary>
    private void OnCheckClicked()
    {
        // _updating is set by ApplyStatus from the status key, so the click is ignored while a
        // status reports work in flight.
        if (_updating) return;
        // One manual action drives the application update check and the
        // threat-definition refresh together.
        ThreatFeedUpdater.CheckAsync();
        // Neither this call nor the feed update above is awaited, so the method returns without
        // waiting for their results.
        AppUpdateCoordinator.EnsureStarted().CheckOnceAsync();
        // Shows "checking" at once; ApplyStatus marks that key busy, which disables Check until a
        // non-busy status arrives.
        ApplyStatus(new Adapter.UpdateStatusSnapshot("update.status.checking", "", null, null,
            null, null, "", null, "", null));
        // RequestUpdate() only succeeds when the service has its pipe up; when
        // it returns false, fall back to a direct, non-elevated manifest check
        // so the button never stays spinning.
        if (!_listener.RequestUpdate())
            RunManualManifestCheckAsync();
    }

    /// <summary>
    /// The idle snapshots applied here carry no schedule, so ApplyStatus leaves the schedule line
    /// alone and the result text written afterwards stays visible.
    /// </summary>
    private async Task RunManualManifestCheckAsync()
    {
        ManifestCheck result;
        try
        {
            result = await new UpdateManifestClient(null).CheckStableAsync(null);
        }
        catch { result = new ManifestCheck(false, "", "", "", false, false, false, "error"); }
        // An unreachable manifest, including one that threw, clears the busy state and reports
        // "unreachable" on the schedule line.
        if (!result.Reachable)
        {
            ApplyStatus(new Adapter.UpdateStatusSnapshot("update.status.idle", "", null, null,
                null, null, "", null, "", null));
            _heroScheduleLine.Text = L.T("update.check.unreachable");
            return;
        }
        ApplyStatus(new Adapter.UpdateStatusSnapshot("update.status.idle", "", null, null,
            null, null, "", null, "", null));
        // Current means the manifest signature is verified and the cleaned local version sorts
        // ordinally at or after the cleaned base version; local "1.5" against base "1.4" counts as
        // current.
        bool current = result.SignatureVerified && String.Compare(
            DefinitionVersion.Clean(_defs.Version),
            DefinitionVersion.Clean(result.BaseVersion), StringComparison.Ordinal) >= 0;
        // The "active and current" message needs both a current version and a Fresh state.
        // Otherwise a verified manifest reports a new version and an unverified one reports
        // "unreachable".
        _heroScheduleLine.Text = current && _freshnessState == "Fresh"
            ? L.T("update.active_current", _defs.SignatureCount.ToString("N0"))
            : L.T(result.SignatureVerified ? "update.new_available" : "update.check.unreachable");
    }

    /// <summary>Runs the application newest-version check via the shared
    /// <see cref="AppVersionClient"/> — all parsing/freshness/downgrade logic
    /// lives there, not duplicated in this screen.</summary>
    private async Task RunAppVersionCheckAsync()
    {
        AppVersionInfo info;
        try
            {
            // The label reset is wrapped so an exception here does not stop the check itself.
            _appLatest.Text = L.T("appupd.checking");
            _appStatus.Text = "";
            }
        catch { }
        // The client is kept and passed to ApplyAppVersion because its IsStaleOrOlderThanCurrent
        // and ShouldOfferUpdate decide what the card shows.
        var client = new AppVersionClient(null, null);
        try
        {
            info = await client.CheckAsync(null);
        }
        catch
        {
            // Any exception turns into a result with Reachable false, which ApplyAppVersion shows
            // as "cannot check".
            info = new AppVersionInfo(false, "", 0, "", "", "", 0, "", "", "", false, null, false, "", "", "", "");
        }
        // The check may finish after the screen has gone; BeginInvoke then moves the update onto
        // the UI thread.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => ApplyAppVersion(client, info))); } catch { }
    }

    /// <summary>
    /// Four outcomes, tested in order: unreachable, stale or older than the running build, nothing
    /// to offer, and an offer. Each non-offer outcome clears _lastAppInfo and hides both buttons.
    /// </summary>
    private void ApplyAppVersion(AppVersionClient client, AppVersionInfo info)
    {
        if (IsDisposed) return;
        if (!info.Reachable)
        {
            _appLatest.Text = L.T("appupd.latest_unknown");
            _appStatus.ForeColor = Theme.Amber;
            _appStatus.Text = L.T("appupd.cannot_check");
            _appChangelog.Text = "";
            _appMeta.Text = "";
            _appWarn.Text = "";
            _appDownloadBtn.Visible = false;
            _appInstallBtn.Visible = false;
            _lastAppInfo = null;
            return;
        }
        // The display version is preferred when it has text; otherwise the raw latest version is
        // shown.
        var shown = !string.IsNullOrWhiteSpace(info.DisplayVersion) ? info.DisplayVersion : info.LatestVersion;
        _appLatest.Text = L.T("appupd.latest", shown);
        // Stale or older than current → unavailable, never the newest-version banner.
        if (client.IsStaleOrOlderThanCurrent(info))
        {
            _appStatus.ForeColor = Theme.Amber;
            _appStatus.Text = L.T("appupd.stale_channel");
            _appChangelog.Text = "";
            _appMeta.Text = "";
            _appWarn.ForeColor = Theme.Amber;
            // Without a channel name the warning falls back to the "cannot check" text.
            _appWarn.Text = string.IsNullOrWhiteSpace(info.Channel)
                ? L.T("appupd.cannot_check")
                : L.T("appupd.channel_note", info.Channel);
            _appDownloadBtn.Visible = false;
            _appInstallBtn.Visible = false;
            _lastAppInfo = null;
            return;
        }
        if (!client.ShouldOfferUpdate(info))
        {
            _appStatus.ForeColor = Theme.Green;
            _appStatus.Text = L.T("appupd.uptodate");
            _appChangelog.Text = "";
            _appMeta.Text = "";
            _appWarn.Text = "";
            _appDownloadBtn.Visible = false;
            _appInstallBtn.Visible = false;
            _lastAppInfo = null;
            return;
        }
        _lastAppInfo = info;
        // The URLs are stored only when an update is offered; earlier values remain otherwise.
        _appSetupUrl = info.SetupUrl;
        _appChangelogUrl = info.ChangelogUrl;
        _appStatus.ForeColor = Theme.Primary;
        _appStatus.Text = L.T(info.Mandatory ? "appupd.update_required" : "appupd.update_available");
        _appChangelog.Text = info.ChangelogSummary;
        // An empty size string is shown as a dash.
        var mb = AppVersionClient.SizeMb(info.SetupSizeBytes);
        _appMeta.Text = L.T("appupd.meta", mb.Length > 0 ? mb : "—", AppVersionClient.ShortSha(info.SetupSha256));
        // Signed users are guided; unsigned builds get a clear amber warning and
        // never an install button.
        _appWarn.ForeColor = info.Signed ? Theme.TextMuted : Theme.Amber;
        _appWarn.Text = L.T(info.Signed ? "appupd.signed_note" : "appupd.unsigned_warn");
        _appDownloadBtn.Visible = true;
        // Download is offered for every update, but Install only for signed builds.
        _appInstallBtn.Visible = info.Signed;
    }

    /// <summary>
    /// Two gates run in sequence. DownloadAndGateAsync must succeed, and its detail string (a
    /// failure code on error) is then passed to StartSilentInstall. Any exception shows the generic
    /// failure with "error".
    /// </summary>
    private async Task RunAppInstallAsync()
    {
        // Also blocks a second click while an install or rollback is running.
        if (_appInstallBusy || _lastAppInfo is null) return;
        _appInstallBusy = true;
        _appInstallBtn.Enabled = false;
        _appStatus.ForeColor = Theme.TextMuted;
        _appStatus.Text = L.T("appupd.installing");
        try
        {
            var (ok, detail) = await AppUpdateInstaller.DownloadAndGateAsync(_lastAppInfo);
            if (!ok)
            {
                    _appStatus.ForeColor = Theme.Amber;
                    _appStatus.Text = FriendlyInstallFail(detail);
                return;
            }
            _appStatus.Text = L.T("appupd.waiting_uac");
            // The target version is UpdateVersion when it has text, otherwise LatestVersion.
            var targetVersion = !string.IsNullOrWhiteSpace(_lastAppInfo.UpdateVersion)
                ? _lastAppInfo.UpdateVersion : _lastAppInfo.LatestVersion;
            if (!AppUpdateInstaller.StartSilentInstall(detail, null, targetVersion))
            {
                _appStatus.ForeColor = Theme.Amber;
                _appStatus.Text = FriendlyInstallFail("uac_or_start_failed");
                return;
            }
            _appStatus.ForeColor = Theme.Green;
            _appStatus.Text = L.T("appupd.installing_progress");
        }
        catch
        {
            _appStatus.ForeColor = Theme.Amber;
            _appStatus.Text = L.T("appupd.install_fail", "error");
        }
        finally
        {
            // Runs on every path, including early returns and success, so the button is enabled
            // again afterwards.
            _appInstallBusy = false;
            _appInstallBtn.Enabled = true;
        }
    }

    /// <summary>Maps an install gate/failure code to a clear end-user message.
    /// Unknown codes are passed as an argument to the generic failure line.</summary>
    private static string FriendlyInstallFail(string? code)
    {
        // A null code becomes "error", and surrounding whitespace is trimmed before matching.
        var c = (code ?? "error").Trim();
        // Five exact codes map to their own keys. Any code beginning with "download_failed" in any
        // letter case, such as "download_failed:timeout", maps to the download key, and everything
        // else gets an empty key.
        var key = c switch
        {
            "url_not_https" => "appupd.fail.url_not_https",
            "sha256_mismatch" => "appupd.fail.sha256_mismatch",
            "wrong_publisher" => "appupd.fail.wrong_publisher",
            "unsigned_or_unreadable" => "appupd.fail.unsigned_or_unreadable",
            "uac_or_start_failed" => "appupd.fail.uac_or_start_failed",
            _ => c.StartsWith("download_failed", StringComparison.OrdinalIgnoreCase)
                ? "appupd.fail.download_failed" : ""
        };
        if (key.Length > 0)
        {
            var friendly = L.T(key);
            // When L.T returns the key unchanged, the text is treated as missing and the generic
            // line is used.
            if (friendly != key) return friendly;
        }
        // The generic line carries the trimmed code, so unknown failures still show their raw
        // code.
        return L.T("appupd.install_fail", c);
    }

    /// <summary>
    /// The local setting is written before the service call. On failure the switch returns to the
    /// last reported state, or to the opposite of the request when none is known.
    /// </summary>
    private void OnAutoToggle(bool enabled)
    {
        GuiLocalSettings.SetBool("update.auto", enabled);   // instant UI truth
        if (!_listener.SetAutoUpdate(enabled))
        {
            SyncToggle(_lastKnownEnabled ?? !enabled);   // revert to the engine's real state
            _heroScheduleLine.Text = L.T("update.error.service");
        }
    }

    /// <summary>
    /// The flag is reset in finally so an exception cannot leave the toggle handler muted.
    /// </summary>
    private void SyncToggle(bool on)
    {
        _syncingToggle = true;
        try { _autoToggle.Checked = on; }
        finally { _syncingToggle = false; }
    }

    /// <summary>
    /// Index 5 turns polling off; indexes 0 to 4 set the interval and also re-enable polling when
    /// it was not known to be on.
    /// </summary>
    private void OnIntervalChanged(int index)
    {
        // Store the choice locally first; the controls revert to the service's
        // last known state when the service rejects the change.
        GuiLocalSettings.SetBool("update.auto", index != ManualOnlyIndex);
        // Only indexes 0 to 4 have a minute value to store; "Manual only" records just the auto
        // flag.
        if (index >= 0 && index < IntervalMins.Length)
            GuiLocalSettings.SetString("update.interval",
                IntervalMins[index].ToString());
        if (index == ManualOnlyIndex)   // "Manual only" = automatic polling off
        {
            if (!_listener.SetAutoUpdate(false))
            {
                SyncInterval(_lastKnownEnabled, _lastKnownInterval);
                _heroScheduleLine.Text = L.T("update.error.service");
            }
            return;
        }
        if (index < 0 || index >= IntervalMins.Length) return;
        // Switching from "Manual only" to "Daily" sends 1440 and then SetAutoUpdate(true) because
        // the last known enabled state was not true. A null state also triggers the second call.
        bool ok = _listener.SetCheckInterval(IntervalMins[index]);
        if (ok && _lastKnownEnabled != true)
            ok = _listener.SetAutoUpdate(true);       // re-enable polling
        // Either failed call reverts both the enabled state and the interval to the last reported
        // values.
        if (!ok)
        {
            SyncInterval(_lastKnownEnabled, _lastKnownInterval);
            _heroScheduleLine.Text = L.T("update.error.service");
        }
    }

    /// <summary>
    /// Selects "Manual only" only when enabled is explicitly false. A null or true state selects
    /// the minute value, and an unknown or null interval selects index 1.
    /// </summary>
    private void SyncInterval(bool? enabled, int? minutes)
    {
        _syncingInterval = true;
        try
        {
            if (enabled == false) _interval.SelectedIndex = ManualOnlyIndex;
            else
            {
                int i = Array.IndexOf(IntervalMins, minutes ?? -1);
                _interval.SelectedIndex = i >= 0 ? i : 1;
            }
        }
        finally { _syncingInterval = false; }
    }

    /// <summary>
    /// Listener callbacks may run off the UI thread, so the update is posted with BeginInvoke.
    /// </summary>
    private void OnLiveStatus(Adapter.UpdateStatusSnapshot snap)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => ApplyStatus(snap))); }
        catch { }   // handle raced to recreation — the screen redraws on next show
    }

    /// <summary>
    /// Precedence for pill and headline: a busy status key wins, then an age warning, then the
    /// freshness state. The schedule controls change only when the snapshot reports
    /// ScheduledEnabled.
    /// </summary>
    private void ApplyStatus(Adapter.UpdateStatusSnapshot snap)
    {
        if (IsDisposed) return;
        // An empty status key is treated as idle.
        string key = string.IsNullOrEmpty(snap.StatusKey) ? "update.status.idle" : snap.StatusKey;
        // The local baseline replaces the report when the baseline is known and the report is
        // Unavailable or not newer. A report released 11:00 against a local release at 12:00 keeps
        // the local baseline, while a 13:00 report is kept.
        FreshnessSnapshot freshness = snap.FirstPartyFreshness ?? new FreshnessSnapshot();
        // The installed first-party definitions are authenticated on startup;
        // do not let a cached yet-unclassified or older service report mask
        // that baseline.
        if (_localFreshness.State != "Unavailable" &&
            (freshness.State == "Unavailable" ||
             (DateTimeOffset.TryParse(freshness.ReleaseTime, out var remote) &&
              DateTimeOffset.Parse(_localFreshness.ReleaseTime) >= remote)))
            freshness = _localFreshness;
        // Fall back to the loaded definition package when no freshness is known.
        if (freshness.State == "Unavailable" && _defs.SignatureCount > 0 && _defs.UpToDate)
            freshness = DefinitionFreshness.Evaluate(true,
                new DateTimeOffset(DateTime.SpecifyKind(_defs.Released, DateTimeKind.Utc)), "Loaded definitions",
                new DateTimeOffset(DateTime.SpecifyKind(_defs.Released, DateTimeKind.Utc)).AddDays(8),
                DateTimeOffset.UtcNow);
        // Stored for the hero Paint handler, which the invalidate call further down triggers.
        _freshnessState = freshness.State;
        // PillFor gives the status-based look, which the next block replaces whenever the key is
        // not busy.
        var (pillKey, pillFill, pillText) = PillFor(key);
        _pill.Text = L.T(pillKey); _pill.PillColor = pillFill; _pill.PillText = pillText;
        if (!IsBusy(key))
        {
            _pill.Text = L.T(freshness.State == "Fresh" ? "update.pill.uptodate"
                : "update.freshness." + freshness.State.ToLowerInvariant());
            _pill.PillColor = freshness.State == "Fresh" ? Theme.GreenSoft : Theme.FromHex("#EEF1F5");
            _pill.PillText = freshness.State == "Fresh" ? Theme.Green : Theme.TextMuted;
        }
        // Age is 0 when freshness is Unavailable or the release time does not parse, so no warning
        // appears in those cases.
        int age = freshness.State == "Unavailable"
            || !DateTimeOffset.TryParse(freshness.ReleaseTime, out var releaseTime) ? 0
            : DefinitionFreshness.AgeDays(releaseTime, DateTimeOffset.UtcNow);
        // Level 2 uses the red colours below and any other positive level the amber ones; 0 means
        // no warning.
        int warning = DefinitionFreshness.AgeLevel(age);
        string warningText = string.Format(L.T("update.age.warning"), age);
        // An age warning overrides the freshness pill, but never a busy status.
        if (!IsBusy(key) && warning > 0)
        {
            _pill.Text = warningText;
            _pill.PillColor = Theme.FromHex(warning == 2 ? "#FBE4E4" : "#FFF3D6");
            _pill.PillText = Theme.FromHex(warning == 2 ? "#B42318" : "#8A5A00");
        }
        // The check mark shows only when the status is idle, freshness is Fresh and there is no
        // age warning; otherwise a dot in the pill's text colour is shown.
        _pill.ShowCheck = !IsBusy(key) && freshness.State == "Fresh" && warning == 0;
        _pill.ShowDot = !_pill.ShowCheck; _pill.DotColor = _pill.PillText; _pill.Invalidate();

        string headline = IsBusy(key) ? L.T(key)
            : ((warning > 0) ? warningText : L.T(freshness.State == "Fresh" ? "update.pill.uptodate"
                : "update.freshness." + freshness.State.ToLowerInvariant()));
        _heroHeadline.Font = Draw.FitFont(headline, Theme.Title(16, FontStyle.Bold), MinContentWidth, 11);
        _heroHeadline.Text = headline;
        // The version line reads "verified" whenever the local baseline is not Unavailable,
        // independent of the service report.
        string versionLine = DefinitionLine(_defs, _localFreshness.State != "Unavailable");
        _heroVersionLine.Font = Draw.FitFont(versionLine, Theme.Body(10), MinContentWidth, 9);
        _heroVersionLine.Text = versionLine;
        // Customer recovery is stated only when a rollback reason is reported.
        _heroRecoveryLine.Text = freshness.RollbackReason.Length > 0
            ? L.T("update.recovery.customer") : "";
        // Repaints the hero card so its badge follows the new _freshnessState.
        _heroVersionLine.Parent?.Invalidate();
        // Schedule text, the last known values and both controls change only when the report
        // carries an enabled state; SyncToggle and SyncInterval keep the handlers from firing.
        if (snap.ScheduledEnabled.HasValue)
        {
            string schedText = ScheduleText(snap);
            _heroScheduleLine.Font = Draw.FitFont(schedText, Theme.Small(9), MinContentWidth, 8);
            _heroScheduleLine.Text = schedText;
            _lastKnownEnabled = snap.ScheduledEnabled;
            SyncToggle(snap.ScheduledEnabled.Value);
            _lastKnownInterval = snap.IntervalMinutes;
            SyncInterval(snap.ScheduledEnabled, snap.IntervalMinutes);
        }
        // Check is blocked only while an operation is genuinely in flight.
        bool busy = IsBusy(key);
        // Check stays disabled, and clicks are ignored, until a report with a non-busy key
        // arrives.
        _updating = busy;
        _check.Enabled = !busy;
    }

    /// <summary>
    /// The four in-flight keys; every other key, including error keys, counts as not busy.
    /// </summary>
    private static bool IsBusy(string key)
        => key is "update.status.checking" or "update.status.downloading"
               or "update.status.verifying" or "update.status.applying";

    /// <summary>
    /// With scheduling on, the interval name is lowercased and 120 minutes, like any unlisted
    /// value, reads as every two hours. A deferred or skipped key takes the extra slot before the
    /// next-check time; for example, 240 minutes with a next check gives the four-hour text, a
    /// separator, then the next time.
    /// </summary>
    internal static string ScheduleText(Adapter.UpdateStatusSnapshot snap)
    {
        string sched = snap.ScheduledEnabled == true
            ? L.T("update.schedule.enabled_interval", L.T(snap.IntervalMinutes switch
            {
                60 => "update.interval.hourly", 240 => "update.interval.4h",
                720 => "update.interval.12h", 1440 => "update.interval.daily",
                _ => "update.interval.2h"
            }).ToLowerInvariant())
            : L.T("update.schedule.disabled");
        string extra = "";
        if (snap.ScheduleKey is "update.sched.deferred" or "update.sched.skipped")
            extra = L.T(snap.ScheduleKey);
        else if (snap.ScheduledEnabled == true && snap.NextCheck is not null)
            extra = L.T("update.schedule.next", snap.NextCheck.Value.ToString("dd MMM yyyy, HH:mm"));
        return extra.Length > 0 ? sched + "  ·  " + extra : sched;
    }

    protected override void Dispose(bool disposing)
    {
        // The listener is released only on an explicit dispose, before the base class tears down
        // the controls.
        if (disposing) _listener?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Any key beginning with "update.error" gets the error style before the switch; unlisted keys
    /// fall to the idle style.
    /// </summary>
    private static (string key, Color pillFill, Color pillText) PillFor(string statusKey)
    {
        if (!string.IsNullOrEmpty(statusKey) && statusKey.StartsWith("update.error"))
            return ("update.pill.error", Theme.FromHex("#FBE7E7"), Theme.FromHex("#C0392B"));
        switch (statusKey)
        {
            case "update.status.checking": case "update.status.downloading":
            case "update.status.verifying": case "update.status.applying":
                return ("update.pill.busy", Theme.FromHex("#E7F0FB"), Theme.Primary);
            case "update.status.uptodate": case "update.status.success":
                return ("update.pill.uptodate", Theme.GreenSoft, Theme.Green);
            default:
                return ("update.pill.idle", Theme.FromHex("#EEF1F5"), Theme.TextMuted);
        }
    }

    /// <summary>
    /// No signatures gives the "unknown" text. Otherwise the count uses N0 grouping, where 1234567
    /// becomes "1,234,567" in an English culture, and the second line shows the release date when
    /// one is set or the version string when it is not.
    /// </summary>
    private static string DefinitionLine(DefinitionInfo defs, bool verified = false)
    {
        if (defs.SignatureCount <= 0) return L.T("update.version_unknown");
        return L.T("update.defs_loaded_count", defs.SignatureCount.ToString("N0")) + "\n" +
            L.T(verified ? "update.verified_version" : "update.loaded_version",
                defs.Released > DateTime.MinValue ? defs.Released.ToString("yyyy.MM.dd") : defs.Version);
    }
    /// <summary>
    /// Times that do not parse, and an empty source, are shown with the "unknown" text; parsed
    /// times are shown in UTC.
    /// </summary>
    private static string FreshnessLine(FreshnessSnapshot freshness)
    {
        string Time(string value)
            => DateTimeOffset.TryParse(value, out var parsed) ? parsed.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'")
                : L.T("update.freshness.unknown");
        return L.T("update.firstparty.details",
            L.T("update.freshness." + freshness.State.ToLowerInvariant()), Time(freshness.ReleaseTime),
            freshness.Source.Length == 0 ? L.T("update.freshness.unknown") : freshness.Source,
            Time(freshness.Expiry));
    }
}
