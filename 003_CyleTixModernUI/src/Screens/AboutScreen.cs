/*
 * Builds the licence and account screen as a vertical stack of cards inside Body. Which cards and
 * buttons appear is decided by flags derived once from the engine's licence through
 * LicenseStatusResolver. Layout runs top to bottom with running offsets (y, licY, nextY), and
 * SetContentHeight finally receives the bottom of the last card. Sign-in, key activation, offline
 * import and mode switching call the activation clients, write their results to
 * AccountSessionStore, DiscoveredEntitlementStore, LicenseStore or ActivationModeStore, and then
 * ask MainForm to rebuild the active screen so the constructor runs again from those stores.
 * Handlers and local functions share the controls, a captured token and a subscription list, while
 * two static flags keep expanded sections open across rebuilds.
 */
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Every control and handler is created in the constructor. Apart from the static fields, state
/// lives in the controls and in variables captured by the handlers, so a rebuild discards it.
/// </summary>
internal sealed class AboutScreen : ScreenBase
{
    /// <summary>
    /// Static so it outlives the instance that a rebuild replaces. The advanced buttons set it to
    /// true and nothing in this class sets it back, so once opened the offline tools stay expanded
    /// for the rest of the process.
    /// </summary>
    private static bool s_offlineToolsExpanded;
    /// <summary>
    /// Static for the same reason: the compact options button sets it to true, and the
    /// switch-account link resets it to false.
    /// </summary>
    private static bool s_otherOptionsExpanded;

    // Set by the dashboard: on opening, protect this device for a pending subscription,
    // or point the user at the sign-in panel when no session is available.
    public static bool PendingActivateRequest;

    /// <summary>
    /// Edit-control message that sets the grey placeholder text. SetCueBanner passes wParam 1 so
    /// the hint stays visible while the box has focus.
    /// </summary>
    private const int EM_SETCUEBANNER = 0x1501;

    /// <summary>
    /// Unicode marshalling sends the hint as a wide string, as the cue-banner message expects.
    /// SetCueBanner is the only caller.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

    /// <summary>
    /// Construction order matters. The hero card's final height feeds every later offset, and
    /// handlers created near the end capture controls made earlier, such as statePill,
    /// keyMaskedLabel and the sign-in fields.
    /// </summary>
    public AboutScreen(IScanEngine engine) : base(engine)
    {
        // The raw licence is still read for AppVersion, Build and EngineVersion, while every
        // display decision reads the resolved effective status.
        var lic = engine.GetLicense();
        var effective = LicenseStatusResolver.Resolve(lic);
        // AddHeader returns the first free y below the header; the hero, definition and sign-in
        // cards are placed relative to it.
        int y = AddHeader(L.T("about.title"), L.T("about.subtitle") + " · " + L.T("about.ownership"));

        // Brand hero card.
        var hero = MakeCard(0, y, ContentWidth, 168, Theme.HeroNavy);
        // The lamp circle turns amber only in a seat-limit state and is green otherwise, whatever
        // the licence. The white shield icon is drawn over it.
        hero.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var light = new System.Drawing.SolidBrush(
                       effective.Verification == LicenseVerification.SeatLimit
                           ? Theme.Amber
                           : Theme.Green))
                g.FillEllipse(light, 34, 40, 78, 78);
            Icons.Draw(g, "shield-check", new System.Drawing.RectangleF(54, 58, 38, 42), System.Drawing.Color.White, 3f);
        };
        // seatLimit takes priority in the pill text, the manage-card title and the
        // device-management link, and it suppresses the whole activation-mode section further
        // down.
        var seatLimit = effective.Verification == LicenseVerification.SeatLimit;
        bool licensedOrVerified = effective.State == LicenseState.Licensed ||
            effective.Verification == LicenseVerification.ServerVerified ||
            effective.Verification == LicenseVerification.OfflineGrace;
        // Marks a signed-in subscription that is not yet bound to this device; it selects the
        // Protect + Manage hero buttons and the pending-sync note.
        bool entitledPendingProtect = effective.Verification == LicenseVerification.EntitledPendingProtect;
        // All of these must hold: not licensed or verified, not pending, not activated, trial or
        // NotActivated, and no days left. Example: State Trial, Activated false and DaysRemaining
        // 0 give true; the same with DaysRemaining 3 gives false.
        bool trialEnded = !licensedOrVerified && !entitledPendingProtect && !effective.Activated &&
            (effective.State == LicenseState.Trial || effective.Verification == LicenseVerification.NotActivated) &&
            effective.DaysRemaining <= 0;
        // Precedence is seat limit first, then the verification value, and only for other
        // verification values the licence state. Example: Verification NotActivated, State Trial,
        // DaysRemaining 5 falls to the default arm and yields about.state.trial. With
        // DaysRemaining 0 it yields about.state.trial_ended through either of the last two arms.
        var stateKey = seatLimit ? "about.state.seat_limit"
            : (effective.Verification switch
            {
                LicenseVerification.ServerVerified => "about.state.verified",
                LicenseVerification.OfflineGrace => "about.state.grace",
                LicenseVerification.RecheckRequired => "about.state.recheck",
                LicenseVerification.CacheInvalid => "about.state.invalid",
                LicenseVerification.EntitledPendingProtect => "about.state.subscription_ready",
                _ => effective.State == LicenseState.Licensed ? "about.state.licensed"
                   : effective.State == LicenseState.Expired ? "about.state.expired"
                   : trialEnded ? "about.state.trial_ended"
                   : effective.DaysRemaining > 0 ? "about.state.trial"
                   : "about.state.trial_ended"
            });
        // Drives the pill colour: green for ServerVerified or OfflineGrace, amber otherwise, so a
        // seat-limit pill is amber.
        bool serverVerified =
            effective.Verification == LicenseVerification.ServerVerified ||
            effective.Verification == LicenseVerification.OfflineGrace;
        // Licensed look applies only to an activated, server-confirmed licence (or a seat-limit state).
        bool licensedLook = (effective.Activated && serverVerified) || seatLimit;
        Card? manageCardRef = null;
        Card? activateRef = null;
        string stateText = L.T(stateKey);

        // Pill sizes to its localized text. The title is anchored clear of the pill with a
        // computed width, so no fixed-width label or Pill.AutoSize can engulf or overlap localized status.
        int pillW = System.Math.Clamp(
            TextRenderer.MeasureText(stateText, Theme.Small(8.5f, FontStyle.Bold)).Width + 20, 96,
            System.Math.Max(96, System.Math.Min(220, ContentWidth - 300)));
        // The pill width is the measured text plus 20, clamped between 96 and min(220,
        // ContentWidth - 300). Math.Max keeps that upper bound at 96 or more, so Clamp never gets
        // a minimum above its maximum. The title starts at x 132 and ends 24 px before the pill.
        // Example: ContentWidth 700 and 110 px of text give pillW 130 and titleW 700 - 132 - 130 -
        // 24 = 414. ContentWidth 350 pins pillW at 96 and titleW at its floor of 120.
        int titleW = System.Math.Max(120, ContentWidth - 132 - pillW - 24);
        // Anchored top-right, 16 px from the card edge. FitFont shrinks the bold font, down to 7
        // pt, until the text fits the pill width less 12 px of padding.
        var statePill = new Pill
        {
            Text = stateText,
            PillColor = serverVerified ? Theme.Green : Theme.Amber,
            Font = Draw.FitFont(
                stateText,
                Theme.Small(8.5f, FontStyle.Bold),
                pillW - 12,
                7f),
            Size = new System.Drawing.Size(pillW, 28),
            CenterText = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new System.Drawing.Point(ContentWidth - pillW - 16, 20)
        };
        // Placed right of the lamp circle with the width computed above. AutoEllipsis trims a long
        // localized name instead of letting it run under the pill.
        var name = MakeLabel(L.T("about.product_name"), Theme.Title(16, FontStyle.Bold), System.Drawing.Color.White, 132, 18, titleW);
        name.AutoEllipsis = true;
        // Height follows the font so a larger localized title font is not clipped; 32 px is the
        // floor.
        name.Height = System.Math.Max(32, name.Font.Height + 8);
        hero.Controls.Add(name);
        hero.Controls.Add(statePill);
        // Brought to front so that at narrow widths the pill draws over the title label rather
        // than under it.
        statePill.BringToFront();
        // Top of the first detail line under the product title; licLineY continues from here in 24
        // px steps.
        int contentY = 56;

        // Masked key — only when actually activated.
        var maskLine = (effective.Activated && !System.String.IsNullOrWhiteSpace(effective.KeyMasked))
            ? L.T("about.active_key", effective.KeyMasked) : "";
        // Created and added even when empty and hidden, because the sign-in, activation, protect
        // and offline-import handlers later write a masked key into it and show it.
        var keyMaskedLabel = MakeLabel(maskLine, Theme.Mono(9), Theme.TextOnDarkDim, 134, contentY, ContentWidth - 160);
        keyMaskedLabel.AutoEllipsis = true;
        keyMaskedLabel.Visible = effective.Activated && !System.String.IsNullOrWhiteSpace(effective.KeyMasked);
        hero.Controls.Add(keyMaskedLabel);
        // An Expires value equal to DateTime.MinValue means no date is known, so no expiry line
        // appears. Otherwise the expiry line shows for a licensed look, a pending subscription, or
        // a trial with days left.
        bool showExpiry = (licensedLook || entitledPendingProtect || (effective.State == LicenseState.Trial && effective.DaysRemaining > 0))
            && effective.Expires > System.DateTime.MinValue;
        // Without an expiry line, licensed and pending states show nothing here; every other state
        // shows the no-licence text.
        string line = showExpiry
            ? L.T("about.expires", effective.Expires.ToString("dd MMM yyyy"), effective.DaysRemaining)
            : (licensedLook || entitledPendingProtect)
                ? ""
                : L.T("about.no_licence");
        // licLineY is the next free row: 56 when the key line is hidden, 80 when it is shown. It
        // grows by 24 for each line added below.
        int licLineY = keyMaskedLabel.Visible ? contentY + 24 : contentY;
        // An empty line adds no label and leaves licLineY unchanged.
        if (!string.IsNullOrEmpty(line))
        {
            var l = MakeLabel(line, Theme.Body(10), Theme.TextOnDarkDim, 134, licLineY, ContentWidth - 160);
            l.AutoEllipsis = true;
            hero.Controls.Add(l);
            licLineY += 24;
        }
        // The seat count needs a positive total and either an activated licence or a pending
        // subscription. Example: SeatsUsed 1 and SeatsTotal 3 pass 1 and 3 to the devices text.
        if (effective.SeatsTotal > 0 && (effective.Activated || entitledPendingProtect))
        {
            var l = MakeLabel(L.T("about.devices", effective.SeatsUsed, effective.SeatsTotal), Theme.Body(10), Theme.TextOnDarkDim, 134, licLineY, ContentWidth - 160);
            l.AutoEllipsis = true;
            hero.Controls.Add(l);
            licLineY += 24;
        }

        // A pending subscription is not activated, so the key line was hidden above; here it is
        // shown with the subscription's masked key.
        if (entitledPendingProtect && !string.IsNullOrWhiteSpace(effective.KeyMasked) && !keyMaskedLabel.Visible)
        {
            keyMaskedLabel.Text = L.T("about.active_key", effective.KeyMasked);
            keyMaskedLabel.Visible = true;
            // licLineY is raised to at least 108 before the button row is placed from it.
            licLineY = System.Math.Max(licLineY, 108);
        }

        // A calm verification line beneath the activation lines.
        if (effective.Activated)
        {
            // The server-verified line shows the last verification time converted to local time.
            // The other listed values map to fixed texts, and any other value gives an empty
            // string, which adds no label.
            string verifyLine = effective.Verification switch
            {
                LicenseVerification.SeatLimit => L.T("about.verify.seat_limit"),
                LicenseVerification.ServerVerified => L.T("about.verify.server",
                    effective.LastVerifiedUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm")),
                LicenseVerification.OfflineGrace => L.T("about.verify.grace"),
                LicenseVerification.RecheckRequired => L.T("about.verify.recheck"),
                LicenseVerification.CacheInvalid => L.T("about.verify.invalid"),
                _ => ""
            };
            if (verifyLine.Length > 0)
            {
                var vl = MakeLabel(verifyLine, Theme.Small(8.5f, FontStyle.Regular), Theme.TextOnDarkDim, 134, licLineY, ContentWidth - 160);
                vl.AutoEllipsis = true;
                hero.Controls.Add(vl);
                licLineY += 20;
            }
        }
        // Once the text passes 140 px, the hero grows to licLineY + 36 to keep a margin under the
        // last line.
        if (licLineY > 140)
            hero.Height = Math.Max(hero.Height, licLineY + 36);

        // Hero action buttons: licensed → Manage + Renew; pending protection → Protect + Manage;
        // otherwise Buy + Activate.
        int btnW = IsNarrow
            ? System.Math.Max(120, ContentWidth - 160)
            : System.Math.Min(148, System.Math.Max(110, (ContentWidth - 60) / 3));
        int btnH = 36;
        // Buttons start at y 118 or 8 px under the last text line, whichever is lower. btnW:
        // narrow layouts use ContentWidth - 160 with a 120 floor; wide ones use a third of
        // ContentWidth - 60, held between 110 and 148. Example: ContentWidth 700 gives 640 / 3 =
        // 213, capped to 148.
        int btnY = System.Math.Max(licLineY + 8, 118);
        // The hero is first sized to one button row plus 16 px; each branch below grows it again
        // if its buttons stack.
        hero.Height = Math.Max(hero.Height, btnY + btnH + 16);
        {
            // licensedLook also covers seat limit, which switches the primary button's text and
            // link to device management.
            if (licensedLook)
            {
                var mgr = new FlatButton
                {
                    Text = L.T(seatLimit ? "about.manage_devices" : "about.manage_account"),
                    Kind = ButtonKind.Primary,
                    AccentColor = Theme.Primary,
                    Size = new System.Drawing.Size(btnW, btnH),
                    Location = new System.Drawing.Point(134, btnY)
                };
                mgr.Click += (_, _) => LicenseLinks.Open(seatLimit ? LicenseLinks.ManageDevicesUrl : LicenseLinks.ManageUrl);
                hero.Controls.Add(mgr);

                // In narrow layouts Renew sits under Manage at the same x; otherwise it sits 8 px
                // to its right.
                int renewX = IsNarrow ? 134 : 134 + btnW + 8;
                int renewY = IsNarrow ? btnY + btnH + 8 : btnY;
                var renewButton = new FlatButton
                {
                    Text = L.T("about.renew_online"),
                    Kind = ButtonKind.Soft,
                    AccentColor = Theme.Primary,
                    Size = new System.Drawing.Size(btnW, btnH),
                    Location = new System.Drawing.Point(renewX, renewY)
                };
                renewButton.Click += (_, _) => LicenseLinks.Open(LicenseLinks.RenewUrl);
                hero.Controls.Add(renewButton);
                // Renew may be on a second row in narrow layouts, so the hero is grown to its
                // bottom plus 16 px.
                hero.Height = Math.Max(hero.Height, renewY + btnH + 16);
            }
            else if (entitledPendingProtect)
            {
                // Signed in with a subscription; this button binds the device (wired below).
                var protectButton = new FlatButton
                {
                    Text = L.T("about.signin.protect"),
                    Kind = ButtonKind.Primary,
                    AccentColor = Theme.Green,
                    Size = new System.Drawing.Size(System.Math.Min(220, btnW + 60), btnH),
                    Location = new System.Drawing.Point(134, btnY),
                    Name = "heroActivateDevice"
                };
                // This button gets no click handler here. It is found later by its Name and wired
                // to ProtectPickedDeviceAsync, which needs sign-in controls that are created
                // further down.
                hero.Controls.Add(protectButton);
                // The manage button's x follows the wider protect button, min(220, btnW + 60) plus
                // a 10 px gap; narrow layouts stack it below instead.
                var manage = new FlatButton
                {
                    Text = L.T("about.manage_account"),
                    Kind = ButtonKind.Soft,
                    AccentColor = Theme.Primary,
                    Size = new System.Drawing.Size(btnW, btnH),
                    Location = new System.Drawing.Point(IsNarrow ? 134 : 134 + System.Math.Min(220, btnW + 60) + 10, IsNarrow ? btnY + btnH + 10 : btnY)
                };
                manage.Click += (_, _) => LicenseLinks.Open(LicenseLinks.ManageUrl);
                hero.Controls.Add(manage);
                var protectStatus = MakeLabel("", Theme.Small(8.5f, FontStyle.Regular), Theme.TextOnDarkDim,
                    134, btnY + btnH + 6, ContentWidth - 340);
                hero.Controls.Add(protectStatus);
                // Moved under the manage button, which is lower than the protect row when stacked,
                // so the status text sits clear of both buttons.
                protectStatus.Top = manage.Bottom + 6;
                hero.Height = Math.Max(hero.Height, protectStatus.Bottom + 12);
                // The status label rides on the button's Tag so the later lookup can retrieve
                // both, and SetSignInStatus can mirror messages here.
                protectButton.Tag = protectStatus;
            }
            else
            {
                // First activation: buy online or activate with a key.
                var buy = new FlatButton { Text = L.T("about.buy_online"), Kind = ButtonKind.Primary, AccentColor = Theme.Green,
                    Size = new System.Drawing.Size(btnW, btnH), Location = new System.Drawing.Point(134, btnY) };
                // The buy button opens the purchase page; its partner button only scrolls within
                // this screen.
                buy.Click += (_, _) => LicenseLinks.Open(LicenseLinks.BuyUrl);
                hero.Controls.Add(buy);
                var act = new FlatButton { Text = L.T("about.activate_btn"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
                    Size = new System.Drawing.Size(btnW, btnH), Location = new System.Drawing.Point(IsNarrow ? 134 : 134 + btnW + 10, IsNarrow ? btnY + btnH + 10 : btnY) };
                // Scrolls to the first card in Body that holds a label whose text equals the
                // localized activation or sign-in title. Matching by text relies on L.T returning
                // the same string on each call. Errors during the search are swallowed.
                act.Click += (_, _) =>
                {
                    try
                    {
                        foreach (Control c in Body.Controls)
                        {
                            if (c is Card card && card.Controls.OfType<Label>().Any(l =>
                                l.Text == L.T("about.activate") || l.Text == L.T("about.signin.title")))
                            {
                                Body.ScrollControlIntoView(card);
                                break;
                            }
                        }
                    }
                    catch { }
                };
                hero.Controls.Add(act);
                // act.Bottom already reflects the stacked position in narrow layouts, so the hero
                // ends 16 px under the lowest button.
                hero.Height = Math.Max(hero.Height, act.Bottom + 16);
            }
        }

        // Added before the cards below it; ShiftBelow later moves only controls whose Top lies
        // below the sign-in card.
        Body.Controls.Add(hero);

        // ---- Definition database (signature count inline) ----
        var db = CyleTix.ModernUI.Engine.DefinitionVersion.Normalize(engine.GetDefinitions());
        // Short provenance line only.
        int defH = 0;
        // The definition card appears only with at least one signature. defH 60 is its 48 px
        // height plus a 12 px gap, and it pushes the sign-in card down.
        if (db.SignatureCount > 0)
        {
            // Sits 12 px under the hero.
            var defCard = MakeCard(0, y + hero.Height + 12, ContentWidth, 48);
            defCard.Controls.Add(MakeLabelFit(L.T("dash.def_line.count", db.SignatureCount.ToString("N0")),
                Theme.Body(10, FontStyle.Bold), Theme.TextDark,
                22, 14, ContentWidth - 44, 7.5f));
            Body.Controls.Add(defCard);
            defH = 60;
        }

        // ---- "Sign in to your account" ----
        int licY = y + hero.Height + 18 + defH;
        // The sign-in card sits at y + hero height + 18 + defH. Example: y 80, hero 180 and a
        // definition card give 80 + 180 + 18 + 60 = 338. Narrow layouts stack email, password and
        // button, so the card starts at 236 px instead of 144.
        int signInH = IsNarrow ? 236 : 144;
        var signIn = MakeCard(0, licY, ContentWidth, signInH);
        var signInTitle = MakeLabel(L.T("about.signin.title"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 14);
        var signInNote = MakeLabel(L.T("about.signin.note"), Theme.Small(8.5f), Theme.TextMuted, 22, 38, ContentWidth - 44);
        signIn.Controls.Add(signInTitle);
        signIn.Controls.Add(signInNote);

        // The wide layout places email (260 px) at x 22, password (200 px) at x 292 and the
        // sign-in button at 292 + 200 + 12 = 504, all at y 62.
        int siFieldW = IsNarrow ? ContentWidth - 44 : 260;
        var siBox = new Card { Location = new System.Drawing.Point(22, 62), Size = new System.Drawing.Size(siFieldW, 36),
            CornerRadius = 10, FillColor = Theme.AppBackground };
        var siEmail = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body(10), BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark, Location = new System.Drawing.Point(12, 9), Width = siFieldW - 24 };
        // The placeholder is set once the native handle exists, since SetCueBanner does nothing
        // before that.
        siEmail.HandleCreated += (_, __) => SetCueBanner(siEmail, L.T("about.signin.email"));
        siBox.Controls.Add(siEmail);
        signIn.Controls.Add(siBox);

        int siPwX = IsNarrow ? 22 : 292, siPwY = IsNarrow ? 106 : 62,
            siPwW = IsNarrow ? ContentWidth - 44 : 200;
        var siPwBox = new Card { Location = new System.Drawing.Point(siPwX, siPwY), Size = new System.Drawing.Size(siPwW, 36),
            CornerRadius = 10, FillColor = Theme.AppBackground };
        var siPw = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body(10), BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark, Location = new System.Drawing.Point(12, 9), Width = siPwW - 24 };
        // Masks the typed password with the system password character.
        siPw.UseSystemPasswordChar = true;
        siPw.HandleCreated += (_, __) => SetCueBanner(siPw, L.T("about.signin.password"));
        siPwBox.Controls.Add(siPw);
        signIn.Controls.Add(siPwBox);

        // In the wide layout the button follows the password box with a 12 px gap, using that
        // box's x and width.
        var siBtn = new FlatButton { Text = L.T("about.signin.btn"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(IsNarrow ? System.Math.Min(160, ContentWidth - 44) : 120, 36),
            Location = new System.Drawing.Point(IsNarrow ? 22 : siPwX + siPwW + 12, IsNarrow ? 150 : 62) };
        // Links: forgot password + My Account.
        var forgotLink = new LinkLabel { Text = L.T("about.signin.forgot"), AutoSize = true, Font = Theme.Small(8.5f),
            LinkColor = Theme.Primary, ActiveLinkColor = Theme.Primary, Location = new System.Drawing.Point(22, IsNarrow ? 196 : 102) };
        forgotLink.LinkClicked += (_, __) => LicenseLinks.Open(LicenseLinks.ForgotPasswordUrl);
        var myAccountLink = new LinkLabel { Text = L.T("about.signin.myaccount"), AutoSize = true, Font = Theme.Small(8.5f),
            LinkColor = Theme.Primary, ActiveLinkColor = Theme.Primary, Location = new System.Drawing.Point(160, IsNarrow ? 196 : 102) };
        myAccountLink.LinkClicked += (_, __) => LicenseLinks.Open(LicenseLinks.ManageUrl);
        // Shared message line for sign-in, protect and session states; SetSignInStatus also copies
        // its text to the hero.
        var siStatus = MakeLabel("", Theme.Body(9), Theme.TextMuted, 22, IsNarrow ? 220 : 124, ContentWidth - 44);
        // Subscriptions after login: a dropdown to pick which one protects this PC.
        var siList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(9.5f), Location = new System.Drawing.Point(22, IsNarrow ? 246 : 154),
            Width = System.Math.Min(480, ContentWidth - 44), Visible = false };
        // Hidden until a sign-in returns subscriptions or a saved snapshot is restored. At y 152
        // it lines up with the list once the card has grown.
        var siProtect = new FlatButton { Text = L.T("about.signin.protect"), Kind = ButtonKind.Primary,
            AccentColor = Theme.Green, Size = new System.Drawing.Size(System.Math.Min(200, ContentWidth - 44), 38),
            Location = new System.Drawing.Point(IsNarrow ? 22 : System.Math.Max(22, ContentWidth - 222), IsNarrow ? 246 : 152),
            Visible = false };
        signIn.Controls.Add(siBtn);
        signIn.Controls.Add(forgotLink);
        signIn.Controls.Add(myAccountLink);
        signIn.Controls.Add(siStatus);
        signIn.Controls.Add(siList);
        signIn.Controls.Add(siProtect);
        // deviceAuthToken and subOptions are shared by the sign-in handler, the session restore
        // below and ProtectPickedDeviceAsync. Entry i of siList corresponds to subOptions[i].
        string? deviceAuthToken = null;
        var subOptions = new System.Collections.Generic.List<AccountSignInActivationClient.SubscriptionOption>();
        siBtn.Click += async (_, __) =>
        {
            // Signing in lists the account's subscriptions; "Protect this PC" then binds the chosen one.
            signIn.Height = IsNarrow ? 306 : 212;
            // The card grows before the request so the list and protect button have room. signInH
            // is updated to match, and ShiftBelow pushes the cards below down by the difference.
            signInH = signIn.Height;
            ShiftBelow();
            // Disabled to block a second submit while the request is pending; the finally block
            // re-enables it on every path.
            siBtn.Enabled = false;
            siStatus.ForeColor = Theme.TextMuted;
            siStatus.Text = L.T("about.signin.checking");
            try
            {
                var client = new AccountSignInActivationClient(true);
                // The email is trimmed, but the password is sent as typed, together with this
                // machine's hardware id.
                var res = await client.SignInAsync(siEmail.Text.Trim(), siPw.Text,
                    HardwareId.Get());
                // Emptied right after the call and again in the catch block, so the password box
                // is cleared whether sign-in succeeds or fails.
                siPw.Clear();
                // A failed result or a missing token counts as failure. The error code is turned
                // into a user message, and the finally block re-enables the button.
                if (!res.Ok || string.IsNullOrEmpty(res.Token))
                {
                    siStatus.ForeColor = Theme.Amber;
                    siStatus.Text = AccountSignInActivationClient.UserMessageForError(res.ErrorCode);
                    return;
                }
                deviceAuthToken = res.Token;
                subOptions = res.Subscriptions.ToList();

                siList.Items.Clear();
                // Each row shows product, plan, seats used/total, expiry and masked key. Rows are
                // added in subOptions order, keeping the indices aligned.
                foreach (var o in subOptions)
                    siList.Items.Add($"{o.Product} · {o.Plan} · {o.SeatsUsed}/{o.SeatsTotal} · exp {o.Expiry} · {o.KeyMasked}");
                // No subscriptions: any stale entitlement snapshot is cleared and the session is
                // saved with purchase id 0, so the rebuilt screen's account view shows the
                // no-subscription message.
                if (siList.Items.Count == 0)
                {
                    // Signed in, but no licence on the account yet.
                    CyleTix.ModernUI.Engine.DiscoveredEntitlementStore.Clear();
                    // The session expires ExpiresInSeconds after the current UTC time; for
                    // example, 3600 gives one hour.
                    CyleTix.ModernUI.Engine.AccountSessionStore.Save(
                        deviceAuthToken, 0, siEmail.Text.Trim(),
                        HardwareId.Get(), System.DateTime.UtcNow.AddSeconds(res.ExpiresInSeconds));
                    (FindForm() as MainForm)?.RebuildActiveScreen();
                    return;
                }

                // The first subscription is selected by default and saved both as the entitlement
                // snapshot and as the session's purchase id. A rebuilt screen can then restore it
                // without another network call.
                siList.SelectedIndex = 0;
                siList.Visible = siProtect.Visible = true;
                var opt = subOptions[0];
                // The last argument records whether this device is already bound to the chosen
                // subscription.
                CyleTix.ModernUI.Engine.DiscoveredEntitlementStore.SaveFromSignIn(
                    siEmail.Text.Trim(), opt, opt.ThisDeviceBound);
                AccountSessionStore.Save(
                    deviceAuthToken, opt.PurchaseId, siEmail.Text.Trim(),
                    HardwareId.Get(), System.DateTime.UtcNow.AddSeconds(res.ExpiresInSeconds));
                // "Ready to protect this PC" — sign-in succeeded, this PC is not (yet) in the licence.
                statePill.Text = L.T("about.state.subscription_ready");
                // The hero pill and key line switch to the ready-to-protect look at once, ahead of
                // the rebuild.
                statePill.PillColor = Theme.Amber;
                if (!string.IsNullOrWhiteSpace(opt.KeyMasked))
                {
                    keyMaskedLabel.Text = L.T("about.active_key", opt.KeyMasked);
                    keyMaskedLabel.Visible = true;
                }
                siStatus.ForeColor = Theme.Green;
                siStatus.Text = opt.ThisDeviceBound
                    ? L.T("about.signin.ok_bound")
                    : L.T("about.signin.ok");
                // The button offers sync instead of protect when this device is already bound or
                // every seat is taken. Example: 3/3 gives sync, while 0/0 keeps protect because a
                // zero total does not count as full.
                siProtect.Text = opt.ThisDeviceBound || (opt.SeatsUsed >= opt.SeatsTotal && opt.SeatsTotal > 0)
                    ? L.T("about.signin.protect_sync")
                    : L.T("about.signin.protect");
                (FindForm() as MainForm)?.RebuildActiveScreen();
            }
            catch
            {
                // Any exception, including a network failure, clears the password and shows the
                // generic message for the code UNKNOWN.
                siPw.Clear();
                siStatus.ForeColor = Theme.Amber;
                siStatus.Text = AccountSignInActivationClient.UserMessageForError("UNKNOWN");
            }
            finally { siBtn.Enabled = true; }
        };
        // The hero protect button exists only in the pending-subscription branch. Both references
        // stay null otherwise, and every later use checks for null.
        Label? heroActStatusRef = null;
        FlatButton? heroActivateBtnRef = null;
        foreach (Control c in hero.Controls)
        {
            if (c is FlatButton fb && fb.Name == "heroActivateDevice")
            {
                heroActivateBtnRef = fb;
                heroActStatusRef = fb.Tag as Label;
                break;
            }
        }
        // Both protect buttons run the same binding routine, so the hero and the sign-in card
        // behave alike.
        siProtect.Click += async (_, __) => await ProtectPickedDeviceAsync();
        if (heroActivateBtnRef != null)
            heroActivateBtnRef.Click += async (_, __) => await ProtectPickedDeviceAsync();
        // A saved account session replaces the sign-in form with the signed-in account view.
        bool canWireProtect = false;
        // The saved session and entitlement snapshot are read once here to decide how the sign-in
        // card looks at build time.
        var session = CyleTix.ModernUI.Engine.AccountSessionStore.Load();
        var snapshot = CyleTix.ModernUI.Engine.DiscoveredEntitlementStore.Load();
        // A missing snapshot counts as able to protect. The buttons are hidden only when a
        // snapshot says the device is neither bound nor allowed.
        bool cachedCanProtect = snapshot == null || snapshot.ThisDeviceBound || snapshot.CanProtect;

        // With a saved session the sign-in form is hidden and the same card becomes an account
        // view. The saved token becomes deviceAuthToken, so protecting needs no new sign-in.
        if (session != null)
        {
            deviceAuthToken = session.Token;
            siEmail.Clear();
            siPw.Clear();
            siBox.Visible = false; siPwBox.Visible = false; siBtn.Visible = false;
            forgotLink.Visible = false; signInNote.Visible = false;
            signInTitle.Text = L.T("about.account.title");
            siStatus.Location = new System.Drawing.Point(22, 88);
            siStatus.ForeColor = Theme.TextMuted;
            // With a purchase, the checks run in order: licensed look shows licence active, then
            // bound, then can-protect, then device limit. A purchase id of 0 shows the
            // no-subscription message.
            siStatus.Text = session.PurchaseId > 0
                ? (licensedLook
                    ? L.T("about.account.licence_active")
                    : snapshot?.ThisDeviceBound == true ? L.T("about.signin.ok_bound")
                    : (cachedCanProtect ? L.T("about.signin.ok") : L.T("about.signin.device_limit")))
                : L.T("about.signin.none");
            var signedIn = MakeLabel(L.T("about.signin.signed_in_as", session.Email), Theme.Body(9.5f), Theme.TextDark, 22, 48, ContentWidth - 44);
            signIn.Controls.Add(signedIn);
            var switchLink = new LinkLabel { Text = L.T("about.signin.switch_account"), AutoSize = true,
                Font = Theme.Small(8.5f), LinkColor = Theme.Primary, ActiveLinkColor = Theme.Primary,
                Location = new System.Drawing.Point(22, 118) };
            // Switching account clears both stores and collapses the other-options card, so the
            // rebuilt screen shows the empty sign-in form.
            switchLink.LinkClicked += (_, __) =>
            {
                AccountSessionStore.Clear();
                DiscoveredEntitlementStore.Clear();
                s_otherOptionsExpanded = false;
                (FindForm() as MainForm)?.RebuildActiveScreen();
            };
            signIn.Controls.Add(switchLink);
            myAccountLink.Location = new System.Drawing.Point(190, 118);
            // The snapshot is reused only when its purchase id equals the session's, so a snapshot
            // left from another purchase is ignored. canWireProtect then lets a pending dashboard
            // request start protection on its own.
            if (entitledPendingProtect && !licensedLook
                && snapshot is not null && snapshot.PurchaseId == session.PurchaseId)
            {
                // Restore the chosen licence row from the saved snapshot (no network needed).
                canWireProtect = cachedCanProtect;
                // The restored option counts as allowed when the snapshot says the device can
                // protect or is already bound.
                subOptions = new System.Collections.Generic.List<AccountSignInActivationClient.SubscriptionOption>
                {
                    new(snapshot.PurchaseId, snapshot.Product, snapshot.Plan, snapshot.Status,
                        snapshot.ExpiryYmd, snapshot.SeatsUsed, snapshot.SeatsTotal, snapshot.KeyMasked,
                        snapshot.CanProtect || snapshot.ThisDeviceBound, snapshot.ThisDeviceBound)
                };
                siList.Items.Clear();
                siList.Items.Add($"{snapshot.Product} · {snapshot.Plan} · {snapshot.SeatsUsed}/{snapshot.SeatsTotal} · exp {snapshot.ExpiryYmd} · {snapshot.KeyMasked}");
                siList.SelectedIndex = 0;
                // The list stays hidden because it holds only the restored row. Keeping index 0
                // selected lets ProtectPickedDeviceAsync pick subOptions[0].
                siList.Visible = false;
                siProtect.Visible = cachedCanProtect;
                siProtect.Text = L.T("about.signin.protect");
                siProtect.Location = new System.Drawing.Point(22, 146);
            }
            // When the snapshot rules out protecting this device, the hero protect button is
            // hidden too.
            if (!cachedCanProtect && heroActivateBtnRef != null)
                heroActivateBtnRef.Visible = false;
            // 198 px leaves room for the protect button at y 146; the plain account view needs
            // 166. signInH follows, so the cards below are placed under it.
            signIn.Height = entitledPendingProtect && !licensedLook ? 198 : 166;
            signInH = signIn.Height;
        }
        // Records the height the layout was built with; ShiftBelow compares the current height
        // against it to find how far to move the cards below.
        signIn.Tag = signIn.Height;

        // A licensed install shows the account panel only when a session exists.
        signIn.Visible = !licensedLook || session is not null;
        // A licensed look without a session leaves this card hidden; the change-key and
        // mode-switch handlers can show it again.
        Body.Controls.Add(signIn);

        // The flag is read and cleared here, so a dashboard request is consumed by the first build
        // after it is set. Protection starts only when the restored snapshot allows it. A pending
        // subscription without that gets the need-session message and a scroll to the card.
        if (PendingActivateRequest)
        {
            PendingActivateRequest = false;
            // BeginInvoke defers the call to the message loop, so protection starts after the
            // constructor has finished building the screen; the returned task is discarded.
            if (entitledPendingProtect && canWireProtect)
                BeginInvoke(new Action(() => _ = ProtectPickedDeviceAsync()));
            else if (entitledPendingProtect)
            {
                SetSignInStatus(L.T("about.signin.need_session"), Theme.Amber);
                try { Body.ScrollControlIntoView(signIn); } catch { }
            }
        }

        // Uses signInH, which already holds the account view's height when a session was found.
        int nextY = licY + signInH + 14;
        // The activate, manage and compact options cards share this top position. Visibility
        // decides which one shows, and nextY is then advanced by that card's height.
        int activateCardY = nextY;

        // ---- Activate card ----
        var activate = MakeCard(0, nextY, ContentWidth, 250);
        // Held so ProtectPickedDeviceAsync can hide the activate card after a successful bind.
        activateRef = activate;
        activate.Controls.Add(MakeLabel(L.T("about.activate"), Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 18));
        // The key box is 420 px wide at x 22, leaving room for the activate button at x 454.
        var keyBox = new Card { Location = new System.Drawing.Point(22, 52), Size = new System.Drawing.Size(420, 42), CornerRadius = 10, FillColor = Theme.AppBackground };
        var keyInput = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Mono(11), BackColor = Theme.AppBackground, ForeColor = Theme.TextDark, Location = new System.Drawing.Point(14, 12), Width = 390 };
        // 29 characters is 25 key characters plus 4 hyphens; the box upper-cases input as it is
        // typed.
        keyInput.MaxLength = 29; keyInput.CharacterCasing = CharacterCasing.Upper;
        keyInput.HandleCreated += (_, __) => SetCueBanner(keyInput, "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");
        // Auto-insert hyphens as the user types; strip invalid chars (visually confusable
        // letters I/L/O, punctuation). Always validated server-side too.
        bool normalizing = false;
        // Assigning Text inside this handler raises TextChanged again. The normalizing flag makes
        // that nested call return at once, and after a rewrite the caret is moved to the end.
        keyInput.TextChanged += (_, __) =>
        {
            if (normalizing) return;
            normalizing = true;
            try
            {
                // Example: typing abcdef yields ABCDE-F, and a pasted 1 or O is dropped because
                // neither is in the key alphabet.
                var clean = NormalizeKey(keyInput.Text);
                if (clean != keyInput.Text)
                {
                    keyInput.Text = clean;
                    keyInput.SelectionStart = keyInput.Text.Length;
                    keyInput.SelectionLength = 0;
                }
            }
            finally { normalizing = false; }
        };
        keyBox.Controls.Add(keyInput); activate.Controls.Add(keyBox);

        // Manage card (licensed) — licence details + Change key + Manage devices.
        int manageH = IsNarrow ? 118 : 108;
        // Shares nextY with the activate card and is shown instead of it for a licensed look.
        var manageCard = MakeCard(0, nextY, ContentWidth, manageH);
        manageCardRef = manageCard;
        manageCard.Controls.Add(MakeLabel(L.T(seatLimit ? "about.state.seat_limit" : "about.licensed.title"),
            Theme.Heading(11, FontStyle.Bold), Theme.TextDark, 22, 10));
        // Without a known expiry, the second line repeats the licensed title; the seat count is
        // appended only for a positive total.
        var expiryLine = effective.Expires > System.DateTime.MinValue ? L.T("about.expires", effective.Expires.ToString("dd MMM yyyy"), effective.DaysRemaining) : L.T("about.licensed.title");
        manageCard.Controls.Add(MakeLabel(expiryLine + (effective.SeatsTotal > 0 ? "   ·   " + L.T("about.devices", effective.SeatsUsed, effective.SeatsTotal) : ""),
            Theme.Body(9), Theme.TextMuted, 22, 34, ContentWidth - 44));
        int manageBtnMaxW = System.Math.Max(100, ContentWidth - 54);
        var changeKeyBtn = new FlatButton { Text = L.T("about.change_key"), Kind = ButtonKind.Soft, AccentColor = Theme.Primary, Size = new System.Drawing.Size(140, 32), Location = new System.Drawing.Point(22, 62) };
        var manageDevBtn = new FlatButton { Text = L.T("about.manage_devices"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary, Size = new System.Drawing.Size(140, 32), Location = new System.Drawing.Point(22, 62) };
        // Both buttons size to their text, capped at 200 and 220 px and at the card's inner width.
        // If 22 + first + 10 + second exceeds ContentWidth - 22, the second drops to y 98 and the
        // card grows to 144 px. Example: ContentWidth 300 with two 140 px buttons gives 312 > 278,
        // so they stack.
        changeKeyBtn.SizeToContent(minWidth: 120, maxWidth: System.Math.Min(200, manageBtnMaxW));
        manageDevBtn.SizeToContent(minWidth: 120, maxWidth: System.Math.Min(220, manageBtnMaxW));
        if (22 + changeKeyBtn.Width + 10 + manageDevBtn.Width > ContentWidth - 22)
        {
            changeKeyBtn.Location = new System.Drawing.Point(22, 62);
            manageDevBtn.Location = new System.Drawing.Point(22, 98);
            manageCard.Height = Math.Max(manageCard.Height, 144);
        }
        else
        {
            changeKeyBtn.Location = new System.Drawing.Point(22, 62);
            manageDevBtn.Location = new System.Drawing.Point(22 + changeKeyBtn.Width + 10, 62);
        }
        manageDevBtn.Click += (_, __) => LicenseLinks.Open(LicenseLinks.ManageDevicesUrl);
        // Swaps the manage card for the activate and sign-in cards in place, without a rebuild.
        changeKeyBtn.Click += (_, __) => { manageCard.Visible = false; activate.Visible = true; signIn.Visible = true; };
        manageCard.Controls.Add(changeKeyBtn); manageCard.Controls.Add(manageDevBtn);
        Body.Controls.Add(manageCard);

        manageCard.Visible = licensedLook;
        // The activate card appears only for an unlicensed look, after the options card has been
        // expanded.
        bool showActivate = !licensedLook && s_otherOptionsExpanded;
        activate.Visible = showActivate;

        // Activate action button (online mode)
        var activateBtn = new FlatButton { Text = L.T("about.activate_btn"), Kind = ButtonKind.Primary, AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(120, 42), Location = new System.Drawing.Point(454, 52) };
        // Email (required) for the order.
        activate.Controls.Add(MakeLabel(L.T("about.activate.email_required"),
            Theme.Small(9), Theme.TextMuted, 24, 104));
        // Text boxes sit borderless inside rounded Card containers, which gives the rounded field
        // look used across this screen.
        var emailBox = new Card { Location = new System.Drawing.Point(22, 122), Size = new System.Drawing.Size(420, 38), CornerRadius = 10, FillColor = Theme.AppBackground };
        var emailInput = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body(10.5f), BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark, Location = new System.Drawing.Point(14, 10), Width = 390 };
        emailInput.HandleCreated += (_, __) => SetCueBanner(emailInput, "you@example.com");
        emailBox.Controls.Add(emailInput); activate.Controls.Add(emailBox);

        // Phone row: COUNTRY CODE dropdown (left) + NUMBER field (right). The number is optional.
        activate.Controls.Add(MakeLabel(L.T("about.activate.phone_label"), Theme.Small(9), Theme.TextMuted, 24, 166));
        var countryCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = Theme.Body(9.5f), Location = new System.Drawing.Point(22, 185), Width = 150 };
        // Entries come from CountryDialList. The entry containing (+91) is preselected, and index
        // 0 is used when none matches, since FindIndex returns -1.
        countryCombo.Items.AddRange(CountryDialList);
        countryCombo.SelectedIndex = Array.FindIndex(CountryDialList, s => s.Contains("(+91)"));
        if (countryCombo.SelectedIndex < 0) countryCombo.SelectedIndex = 0;
        activate.Controls.Add(countryCombo);
        var phoneBox = new Card { Location = new System.Drawing.Point(180, 184), Size = new System.Drawing.Size(262, 38),
            CornerRadius = 10, FillColor = Theme.AppBackground };
        var phoneInput = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body(10.5f), BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark, Location = new System.Drawing.Point(14, 10), Width = 234 };
        // 20 characters leaves room for spaces and punctuation around the digits; only the digits
        // are sent.
        phoneInput.MaxLength = 20;
        phoneInput.HandleCreated += (_, __) => SetCueBanner(phoneInput, L.T("about.activate.phone_hint"));
        phoneBox.Controls.Add(phoneInput); activate.Controls.Add(phoneBox);
        activate.Controls.Add(MakeLabel(L.T("about.activate.privacy"), Theme.Small(8f), Theme.TextMuted, 24, 226, ContentWidth - 48));
        // Sits right of the email box and spans the rest of the card's width.
        var statusLabel = MakeLabel("", Theme.Body(9.5f, FontStyle.Bold), Theme.TextMuted, 460, 104, ContentWidth - 484);
        activate.Controls.Add(statusLabel);
        // Green for success or progress, amber for errors.
        void ShowActStatus(string msg, bool ok) { statusLabel.ForeColor = ok ? Theme.Green : Theme.Amber; statusLabel.Text = msg; }

        // Checks run in order and stop at the first failure: key format, blank email, email shape,
        // then phone length. The request is built and sent only after all of them pass.
        activateBtn.Click += async (_, __) =>
        {
            var key = NormalizeKey(keyInput.Text);
            // The pattern needs five groups of five characters from the 30-character key alphabet,
            // joined by hyphens. NormalizeKey has already dropped other characters, so a short or
            // partly typed key is what fails here.
            if (!Regex.IsMatch(key, "^[23456789ABCDEFGHJKMNPQRSTUVWXY]{5}(-[23456789ABCDEFGHJKMNPQRSTUVWXY]{5}){4}$")) { ShowActStatus(L.T("about.activate.invalid"), false); return; }
            var email = emailInput.Text.Trim();
            if (email.Length == 0) { ShowActStatus(L.T("about.activate.email_blank"), false); return; }
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { ShowActStatus(L.T("about.activate.bademail"), false); return; }
            var dial = DialCodeOf(countryCombo.SelectedItem as string);
            // Spaces, dashes, a leading + and other non-digits are stripped; null text counts as
            // empty.
            var digits = new string((phoneInput.Text ?? "").Where(char.IsDigit).ToArray());
            // The phone is optional, but when given its digits must number 6 to 15. Example: 98765
            // has 5 digits and is rejected, while an empty field sends an empty string.
            if (digits.Length > 0 && (digits.Length < 6 || digits.Length > 15)) { ShowActStatus(L.T("about.activate.badphone"), false); return; }
            var client = new LicenseActivationClient(null, true);
            // The request carries the key, a product identifier, the app version, the hardware id,
            // machine name, OS version, UI language, email and both phone parts.
            var req = new ActivationRequest(key, "total-security-enterprise", lic.AppVersion,
                HardwareId.Get(), System.Environment.MachineName,
                System.Environment.OSVersion.VersionString,
                L.Lang, email, dial, digits);
            activateBtn.Enabled = false; ShowActStatus(L.T("about.activate.checking"), true);
            try
            {
                // CancellationToken.None: the request can't be cancelled from this screen.
                var ent = await client.ActivateAsync(req, null, CancellationToken.None);
                // Only Active or Trial counts as success, and only then is the entitlement stored
                // with the key and the current UTC time.
                bool good = ent.Status == LicenseStatus.Active || ent.Status == LicenseStatus.Trial;
                if (good) LicenseStore.Save(ent, key, DateTime.UtcNow);
                // Active and Trial share one message showing the local expiry date, or a dash when
                // there is none. Each failure status maps to its own gate text, and any other
                // value to the generic server message.
                string msg = ent.Status switch
                {
                    LicenseStatus.Active => L.T("about.activate.active", ent.ExpiryUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "—", ent.SeatsUsed, ent.SeatsTotal),
                    LicenseStatus.Trial => L.T("about.activate.active", ent.ExpiryUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "—", ent.SeatsUsed, ent.SeatsTotal),
                    LicenseStatus.Expired => L.T("lic.gate.expired"),
                    LicenseStatus.Blocked => L.T("lic.gate.blocked"),
                    LicenseStatus.Invalid => L.T("lic.gate.invalid"),
                    LicenseStatus.DeviceLimit => L.T("lic.gate.devicelimit"),
                    LicenseStatus.ProductNotAllowed => L.T("lic.gate.productnotallowed"),
                    LicenseStatus.NotActivated => L.T("about.activate.unavailable"),
                    _ => L.T("about.activate.server")
                };
                ShowActStatus(msg, good);
                if (good)
                {
                    // The pill, key line and key box are updated at once; the key box then holds
                    // the masked key.
                    statePill.Text = L.T(ent.Status == LicenseStatus.Trial ? "about.state.trial" : "about.state.licensed");
                    statePill.PillColor = Theme.Green;
                    keyMaskedLabel.Text = L.T("about.active_key", LicenseActivationClient.MaskKey(key));
                    keyInput.Text = LicenseActivationClient.MaskKey(key);
                    if (email.Length == 0)
                        ShowActStatus(L.T("about.activate.addemail"), true);
                    // Only an Active result swaps in the manage card; a Trial keeps the activate
                    // card visible until the rebuild.
                    if (ent.Status == LicenseStatus.Active)
                    {
                        manageCard.Visible = true; activate.Visible = false;
                    }
                    (FindForm() as MainForm)?.RebuildActiveScreen();
                }
            }
            catch { ShowActStatus(L.T("about.activate.server"), false); }
            finally { activateBtn.Enabled = true; }
        };

        activate.Controls.Add(activateBtn);
        Body.Controls.Add(activate);

        // Unlicensed installs see a compact "other options" card until the user expands it.
        if (!licensedLook && !s_otherOptionsExpanded)
        {
            // Compact options card, 64 px tall; nextY then moves by 64 + 14 = 78.
            int offH = 64;
            var other = MakeCard(0, nextY, ContentWidth, offH);
            other.Controls.Add(MakeLabel(L.T("about.other_options"), Theme.Heading(11, FontStyle.Bold),
                Theme.TextDark, 22, 8));
            other.Controls.Add(MakeLabel(L.T("about.other_options.note"), Theme.Small(8.5f),
                Theme.TextMuted, 22, 32, ContentWidth - 200));
            var optionsBtn = new FlatButton { Text = L.T("about.other_options"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
                Size = new System.Drawing.Size(200, 28),
                Location = new System.Drawing.Point(Math.Max(22, ContentWidth - 222), 18) };
            // Expanding sets the static flag and rebuilds, so the next build shows the activate
            // card in this slot.
            optionsBtn.Click += (_, __) =>
            {
                s_otherOptionsExpanded = true;
                (FindForm() as MainForm)?.RebuildActiveScreen();
            };
            other.Controls.Add(optionsBtn);
            Body.Controls.Add(other);
            nextY += 78;
        }
        else if (showActivate)
        {
            // The activate card is a fixed 250 px, plus a 14 px gap.
            nextY = activateCardY + 250 + 14;
        }
        else if (licensedLook)
        {
            // Licensed: the manage card's starting height plus a 12 px gap.
            nextY = activateCardY + manageH + 12;
        }
        else
        {
            nextY = nextY + 14;
        }
        // Read once from ActivationModeStore by case-insensitive comparison with OFFLINE; any
        // other value, including null, counts as online.
        bool isOfflineMode = string.Equals(CyleTix.ModernUI.Engine.ActivationModeStore.Get(), "OFFLINE",
            System.StringComparison.OrdinalIgnoreCase);

        // ---- Activation mode (online / offline) and offline tools ----
        if (!seatLimit)
        {
            // The phone activation id is obtained with a null argument before branching, so either
            // offline tools card can show it.
            var phoneId = CyleTix.ModernUI.Engine.OfflineActivation.GetOrCreatePhoneActivationId(null);
            if (licensedLook)
            {
                // Offline mode adds a taller status area, and narrow layouts move the button under
                // the text, so four heights are possible.
                int modeH = IsNarrow ? (isOfflineMode ? 132 : 118) : (isOfflineMode ? 108 : 96);
                var modeRow = MakeCard(0, nextY, ContentWidth, modeH);
                modeRow.Controls.Add(MakeLabel(L.T("about.offline.mode_title"), Theme.Heading(11, FontStyle.Bold), Theme.TextDark, 22, 10));
                modeRow.Controls.Add(MakeLabel(isOfflineMode ? L.T("about.mode.offline") : L.T("about.offline.mode_online"),
                    Theme.Body(9f), Theme.TextDark, 22, 34, ContentWidth - 44));
                int noteW = IsNarrow ? ContentWidth - 44 : System.Math.Max(180, ContentWidth - 250);
                modeRow.Controls.Add(MakeLabel(isOfflineMode ? L.T("about.offline.switch_ok") : L.T("about.offline.mode_note"),
                    Theme.Small(8f), Theme.TextMuted, 22, 54, noteW));
                int modeBtnW = System.Math.Min(200, ContentWidth - 44);
                var modeBtn = new FlatButton
                {
                    Text = isOfflineMode ? L.T("about.offline.return") : L.T("about.offline.switch"),
                    Kind = ButtonKind.Soft,
                    AccentColor = Theme.Primary,
                    Size = new System.Drawing.Size(modeBtnW, 28),
                    Location = IsNarrow ? new System.Drawing.Point(22, 76)
                        : new System.Drawing.Point(System.Math.Max(22, ContentWidth - modeBtnW - 22), 58)
                };
                var modeStatus = MakeLabel("", Theme.Small(8f), Theme.TextMuted, 22,
                    IsNarrow ? 108 : 86, ContentWidth - 44);
                modeRow.Controls.Add(modeStatus);
                modeBtn.Click += async (_, __) =>
                {
                    // Going offline asks for confirmation; returning online does not.
                    if (!isOfflineMode && MessageBox.Show(L.T("about.offline.switch_confirm"), L.T("about.offline.mode_title"),
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                        return;
                    modeBtn.Enabled = false;
                    modeStatus.ForeColor = Theme.TextMuted;
                    modeStatus.Text = isOfflineMode ? L.T("about.offline.returning") : L.T("about.offline.switching");
                    try
                    {
                        // The purchase id comes from the saved session, then from the entitlement
                        // snapshot. Errors while reading the snapshot are ignored.
                        var modeSession = AccountSessionStore.Load();
                        int purchaseId = modeSession?.PurchaseId ?? 0;
                        if (purchaseId <= 0)
                        {
                            try
                            {
                                var snap = DiscoveredEntitlementStore.Load();
                                if (snap?.PurchaseId > 0) purchaseId = snap.PurchaseId;
                            }
                            catch { }
                        }
                        // Without a purchase id the switch can't be requested. The user is asked
                        // to sign in, and the sign-in card is revealed because a licensed look may
                        // have hidden it.
                        if (purchaseId <= 0)
                        {
                            modeStatus.ForeColor = Theme.Amber;
                            modeStatus.Text = L.T("about.offline.switch_need_signin");
                            if (licensedLook)
                            {
                                try
                                {
                                    signIn.Visible = true;
                                    Body.ScrollControlIntoView(signIn);
                                }
                                catch { }
                            }
                            return;
                        }
                        var client = new AccountSignInActivationClient(true);
                        // The last argument is true when the device is currently online, so the
                        // request always asks for the opposite mode. The token is null when only
                        // the snapshot supplied the purchase id.
                        var (switched, _, switchError) = await client.SwitchActivationModeAsync(
                            modeSession?.Token, purchaseId, HardwareId.Get(), !isOfflineMode);
                        if (switched)
                        {
                            // On success the stored mode flips to the opposite value and the
                            // screen is rebuilt with the new mode texts.
                            ActivationModeStore.Set(isOfflineMode ? "ONLINE" : "OFFLINE");
                            modeStatus.ForeColor = Theme.Green;
                            modeStatus.Text = isOfflineMode ? L.T("about.offline.return_ok") : L.T("about.offline.switch_ok");
                            (FindForm() as MainForm)?.RebuildActiveScreen();
                        }
                        else
                        {
                            modeStatus.ForeColor = Theme.Amber;
                            // An empty error, or one mentioning token or expired, is treated as a
                            // lost session: the session is cleared and sign-in is requested.
                            // Example: token_expired matches. Other errors show the switch or
                            // return failure text.
                            if (string.IsNullOrEmpty(switchError)
                                || switchError.Contains("token", System.StringComparison.OrdinalIgnoreCase)
                                || switchError.Contains("expired", System.StringComparison.OrdinalIgnoreCase)
                                || switchError.Equals("invalid_token", System.StringComparison.OrdinalIgnoreCase))
                            {
                                AccountSessionStore.Clear();
                                modeStatus.Text = L.T("about.offline.switch_need_signin");
                                if (licensedLook)
                                {
                                    try
                                    {
                                        signIn.Visible = true;
                                        Body.ScrollControlIntoView(signIn);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                modeStatus.Text = isOfflineMode ? L.T("about.offline.return_fail") : L.T("about.offline.switch_fail");
                            }
                        }
                    }
                    catch
                    {
                        // An exception shows the same failure text as a refused switch, without
                        // clearing the session.
                        modeStatus.ForeColor = Theme.Amber;
                        modeStatus.Text = isOfflineMode ? L.T("about.offline.return_fail") : L.T("about.offline.switch_fail");
                    }
                    finally { modeBtn.Enabled = true; }
                };
                modeRow.Controls.Add(modeBtn);
                Body.Controls.Add(modeRow);
                nextY += modeH + 12;

                // The advanced button stands in for the offline tools until pressed; pressing it
                // sets the static flag and rebuilds.
                if (!s_offlineToolsExpanded)
                {
                    // 56 px card plus a 12 px gap.
                    var advRow = MakeCard(0, nextY, ContentWidth, 56);
                    var advBtn = new FlatButton { Text = L.T("about.offline.advanced"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
                        Size = new System.Drawing.Size(280, 32), Location = new System.Drawing.Point(22, 12) };
                    advBtn.Click += (_, __) =>
                    {
                        s_offlineToolsExpanded = true;
                        (FindForm() as MainForm)?.RebuildActiveScreen();
                    };
                    advRow.Controls.Add(advBtn);
                    Body.Controls.Add(advRow);
                    nextY += 56 + 12;
                }
                else
                {
                    // The tools card is built at 268 px, and nextY advances by that plus 12.
                    var offline = MakeCard(0, nextY, ContentWidth, 268);
                    BuildOfflineTools(offline, phoneId, keyInput, effective, statePill, keyMaskedLabel, manageCard, activate, signIn);
                    Body.Controls.Add(offline);
                    nextY += 268 + 12;
                }
            }
            else if (entitledPendingProtect)
            {
                // Pending subscriptions get a note only, with no mode switch and no offline tools.
                var pendingRow = MakeCard(0, nextY, ContentWidth, 88);
                pendingRow.Controls.Add(MakeLabel(L.T("about.offline.mode_title"), Theme.Heading(12f, FontStyle.Bold),
                    Theme.TextDark, 22, 12));
                pendingRow.Controls.Add(MakeLabel(L.T("about.offline.pending_sync_note"), Theme.Small(8.5f), Theme.TextMuted,
                    22, 40, ContentWidth - 44));
                Body.Controls.Add(pendingRow);
                nextY += 88 + 12;
            }
            else
            {
                // Unlicensed installs get a note plus the same advanced-button or offline-tools
                // pair as licensed ones, but no mode switch.
                var offRow = MakeCard(0, nextY, ContentWidth, 72);
                offRow.Controls.Add(MakeLabel(L.T("about.offline.mode_title"), Theme.Heading(12f, FontStyle.Bold), Theme.TextDark, 22, 12));
                offRow.Controls.Add(MakeLabel(L.T("about.offline.unlicensed_note"), Theme.Small(8.5f), Theme.TextMuted, 22, 40, ContentWidth - 44));
                Body.Controls.Add(offRow);
                nextY += 72 + 12;

                if (!s_offlineToolsExpanded)
                {
                    var advRow = MakeCard(0, nextY, ContentWidth, 56);
                    var advBtn = new FlatButton { Text = L.T("about.offline.advanced"), Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
                        Size = new System.Drawing.Size(280, 32), Location = new System.Drawing.Point(22, 12) };
                    advBtn.Click += (_, __) =>
                    {
                        s_offlineToolsExpanded = true;
                        (FindForm() as MainForm)?.RebuildActiveScreen();
                    };
                    advRow.Controls.Add(advBtn);
                    Body.Controls.Add(advRow);
                    nextY += 56 + 12;
                }
                else
                {
                    var offline = MakeCard(0, nextY, ContentWidth, 268);
                    BuildOfflineTools(offline, phoneId, keyInput, effective, statePill, keyMaskedLabel, manageCard, activate, signIn);
                    Body.Controls.Add(offline);
                    nextY += 268 + 12;
                }
            }
        }

        // ---- Product info (troubleshooting) ----
        var dbInfo = CyleTix.ModernUI.Engine.DefinitionVersion.Normalize(engine.GetDefinitions());
        // Definitions count as loaded only with both a version and at least one signature.
        bool defsLoaded = !System.String.IsNullOrEmpty(dbInfo.Version) && dbInfo.SignatureCount > 0;
        // The engine counts as loaded only when it is available and reports a version other than
        // empty or the dash placeholder.
        bool engineLoaded = engine.IsEngineAvailable && !System.String.IsNullOrEmpty(lic.EngineVersion)
                            && lic.EngineVersion != "—";
        // A deferred engine that is still starting overrides all three rows with starting texts.
        bool deferredStarting = engine is DeferredEngine d2 && d2.IsStarting;
        // When the engine is not loaded, a deferred engine's last error is shown if there is one;
        // otherwise the not-loaded text.
        string engText = deferredStarting ? L.T("about.engine.starting")
            : (engineLoaded ? lic.EngineVersion
               : (engine is DeferredEngine d1 && !System.String.IsNullOrEmpty(d1.LastError)
                  ? L.T("about.engine.failed", d1.LastError) : L.T("about.not_loaded")));
        // The signature count uses group separators; for example, 1234567 shows as 1,234,567 in an
        // English culture.
        string defText = deferredStarting ? L.T("about.defs.starting")
            : (defsLoaded ? $"v{dbInfo.Version}  ·  {dbInfo.SignatureCount:N0} {L.T("about.signatures")}" : L.T("about.not_loaded"));
        // Reports ready only when both the engine and the definitions are loaded.
        string protReady = deferredStarting ? L.T("about.protection.starting")
            : ((engineLoaded && defsLoaded)
                ? L.T("about.protection.ready")
                : L.T("about.protection.action"));
        // Unlicensed looks add an activation-mode row, making the card 28 px taller.
        int prodH = licensedLook ? 168 : 196;
        var prod = MakeCard(0, nextY, ContentWidth, prodH);
        prod.Controls.Add(MakeLabel(L.T("about.product_info"), Theme.Heading(11, FontStyle.Bold), Theme.TextDark, 22, 12));
        int rowY = 40;
        // rowY steps by 24, and the remaining rows sit at offsets 0 to 96 from it.
        if (!licensedLook) { AddInfoRow(prod, rowY, L.T("about.activation_mode"), isOfflineMode ? L.T("about.mode.offline") : L.T("about.mode.online")); rowY += 24; }
        AddInfoRow(prod, rowY, L.T("about.app_version"), lic.AppVersion);
        AddInfoRow(prod, rowY + 24, L.T("about.build"), lic.Build);
        AddInfoRow(prod, rowY + 48, L.T("about.engine"), engText);
        AddInfoRow(prod, rowY + 72, L.T("about.definitions"), defText);
        AddInfoRow(prod, rowY + 96, L.T("about.protection"), protReady);
        Body.Controls.Add(prod);
        // The scrollable height ends 8 px under the product card.
        SetContentHeight(nextY + prodH + 8);

        // Writes to the sign-in card's status line and, when the hero protect row exists, to its
        // label too, so the message appears wherever the user pressed.
        void SetSignInStatus(string text, System.Drawing.Color color)
        {
            siStatus.ForeColor = color;
            siStatus.Text = text;
            if (heroActStatusRef != null)
            {
                heroActStatusRef.ForeColor = color;
                heroActStatusRef.Text = text;
            }
        }

        // Moves every card below the sign-in panel by the panel's change in height.
        void ShiftBelow()
        {
            // delta is the current height minus the height recorded in Tag. Example: Tag 144 and
            // Height 212 give delta 68, so every other control whose Top is below the card's top
            // moves down 68 px. Tag is then updated, so calling again without a height change
            // moves nothing.
            int delta = signIn.Height - (int)(signIn.Tag ?? signInH);
            foreach (Control other in Body.Controls)
            {
                // Only controls strictly below the sign-in card's top move; the hero and
                // definition cards above it stay put.
                if (other != signIn && other.Top > signIn.Top)
                    other.Top += delta;
            }
            signIn.Tag = signIn.Height;
            // Recomputed from the lowest control so the scroll range covers the moved cards.
            SetContentHeight(Body.Controls.Cast<Control>().Max(ctl => ctl.Bottom) + 8);
        }

        // Binds the picked subscription (or the saved snapshot) to this device.
        async Task ProtectPickedDeviceAsync()
        {
            // A local token that no longer matches the stored session means the session was
            // changed or cleared elsewhere, so the local token is dropped and the store cleared.
            // An empty token is then refilled from the stored session when one remains.
            var current = AccountSessionStore.Load();
            if (!string.IsNullOrEmpty(deviceAuthToken))
            {
                if (current == null || !string.Equals(current.Token, deviceAuthToken, StringComparison.Ordinal))
                {
                    deviceAuthToken = null;
                    AccountSessionStore.Clear();
                }
            }
            if (string.IsNullOrEmpty(deviceAuthToken))
            {
                var stored = current ?? AccountSessionStore.Load();
                if (stored != null) deviceAuthToken = stored.Token;
            }
            // With no token from either source, the user is told to sign in and the card is
            // scrolled into view.
            if (string.IsNullOrEmpty(deviceAuthToken))
            {
                SetSignInStatus(L.T("about.signin.need_session"), Theme.Amber);
                try { Body.ScrollControlIntoView(signIn); } catch { }
                return;
            }

            AccountSignInActivationClient.SubscriptionOption picked;
            // A valid list selection wins. Otherwise the option is rebuilt from the snapshot, with
            // the purchase id taken from the stored session when one exists, else from the
            // snapshot. A missing snapshot or a purchase id of 0 or less asks the user to pick.
            if (siList.SelectedIndex >= 0 && siList.SelectedIndex < subOptions.Count)
            {
                picked = subOptions[siList.SelectedIndex];
            }
            else
            {
                var snap = DiscoveredEntitlementStore.Load();
                var stored = AccountSessionStore.Load();
                int purchaseId = stored == null ? (snap?.PurchaseId ?? 0) : stored.PurchaseId;
                if (purchaseId <= 0 || snap == null)
                {
                    SetSignInStatus(L.T("about.signin.pick"), Theme.Amber);
                    try { Body.ScrollControlIntoView(signIn); } catch { }
                    return;
                }
                picked = new AccountSignInActivationClient.SubscriptionOption(purchaseId, snap.Product, snap.Plan,
                    snap.Status, snap.ExpiryYmd, snap.SeatsUsed, snap.SeatsTotal, snap.KeyMasked,
                    snap.CanProtect || snap.ThisDeviceBound, snap.ThisDeviceBound);
            }

            // Both protect buttons are disabled during the request and re-enabled in finally, even
            // on failure.
            siProtect.Enabled = false;
            if (heroActivateBtnRef != null) heroActivateBtnRef.Enabled = false;
            SetSignInStatus(L.T("about.signin.protecting"), Theme.TextMuted);
            try
            {
                var client = new AccountSignInActivationClient(true);
                // Sends the token, the picked purchase id, the hardware id, machine name and OS
                // version.
                var ent = await client.ProtectDeviceAsync(deviceAuthToken, picked.PurchaseId, HardwareId.Get(),
                    System.Environment.MachineName, System.Environment.OSVersion.VersionString, true);
                // Success means Active or Trial, as for key activation.
                if (ent.Status == LicenseStatus.Active || ent.Status == LicenseStatus.Trial)
                {
                    SetSignInStatus(L.T("about.activate.active",
                        ent.ExpiryUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "—", ent.SeatsUsed, ent.SeatsTotal), Theme.Green);
                    // After binding, the snapshot is cleared. The session is re-saved with the
                    // bound purchase id and keeps its old expiry; the email comes from the field,
                    // or from the stored session when the field is empty. Without a stored session
                    // it is cleared instead.
                    DiscoveredEntitlementStore.Clear();
                    var accountEmail = siEmail.Text.Trim();
                    if (string.IsNullOrEmpty(accountEmail))
                        accountEmail = AccountSessionStore.Load()?.Email ?? "";
                    var saved = AccountSessionStore.Load();
                    if (saved != null)
                        AccountSessionStore.Save(deviceAuthToken, picked.PurchaseId, accountEmail, HardwareId.Get(), saved.ExpiresUtc);
                    else
                        AccountSessionStore.Clear();
                    // Binding through the account sets the stored activation mode to ONLINE.
                    ActivationModeStore.Set("ONLINE");
                    statePill.Text = L.T("about.state.licensed");
                    statePill.PillColor = Theme.Green;
                    keyMaskedLabel.Text = L.T("about.active_key", ent.KeyMasked);
                    keyMaskedLabel.Visible = true;
                    // The local UI switches to the licensed look at once, then the screen is
                    // rebuilt from the stores.
                    if (manageCardRef != null) manageCardRef.Visible = true;
                    if (activateRef != null) activateRef.Visible = false;
                    signIn.Visible = false;
                    (FindForm() as MainForm)?.RebuildActiveScreen();
                }
                else
                {
                    // A non-success status and an exception both show the generic server message.
                    SetSignInStatus(L.T("about.activate.server"), Theme.Amber);
                }
            }
            catch
            {
                SetSignInStatus(L.T("about.activate.server"), Theme.Amber);
            }
            finally
            {
                siProtect.Enabled = true;
                if (heroActivateBtnRef != null) heroActivateBtnRef.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Fills the given card with the offline tools. On a successful code or file import it updates
    /// the pill, key line and card visibility handed over from the constructor.
    /// </summary>
    private void BuildOfflineTools(Card offline, OfflineActivation.PhoneIdResult phoneId, TextBox keyInput,
        LicenseStatusResolver.Effective eff, Pill statePill, Label keyMaskedLabel, Card manageCard, Card activate, Card signIn)
    {
        // Offline activation: request export, response code entry and licence file import.
        offline.Controls.Add(MakeLabel(L.T("about.offline.tools_title"),
            Theme.Heading(12, FontStyle.Bold), Theme.TextDark, 22, 12));
        offline.Controls.Add(MakeLabel(L.T("about.offline.tools_note"), Theme.Small(8.5f), Theme.TextMuted,
            22, 36, ContentWidth - 44));

        offline.Controls.Add(MakeLabel("Product: CyleTix Total Security", Theme.Body(9.5f),
            Theme.TextDark, 22, 62));
        // Shows the masked device when the phone id call succeeded, else a dash.
        offline.Controls.Add(MakeLabel(phoneId.Ok ? "Device: " + phoneId.MaskedDevice : "Device: —",
            Theme.Small(8.5f), Theme.TextMuted, 280, 64));

        // The id box is read-only, so it can be selected and copied but not edited; (unavailable)
        // is shown when the phone id call failed.
        offline.Controls.Add(MakeLabel("Offline Activation ID (read to support)", Theme.Small(8.5f), Theme.TextMuted, 22, 88));
        // Narrow layouts give the id box full width and move Copy under it; wide ones leave 200 px
        // on the right for the button.
        int idCopyW = IsNarrow ? System.Math.Min(140, ContentWidth - 44) : 140;
        int activationIdW = IsNarrow ? ContentWidth - 44 : System.Math.Max(200, ContentWidth - 200);
        var activationIdBox = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            ReadOnly = true,
            Font = Theme.Mono(9f),
            BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark,
            Text = phoneId.Ok ? phoneId.DisplayId : "(unavailable)",
            Location = new System.Drawing.Point(22, 106),
            Width = activationIdW,
            Height = 26
        };
        offline.Controls.Add(activationIdBox);
        // Created early because Copy, Activate code, Save and Import all write to it; it joins the
        // card after the buttons.
        var offlineStatus = MakeLabel("", Theme.Small(8.5f), Theme.TextMuted, 22, IsNarrow ? 300 : 214, ContentWidth - 44);
        var copyId = new FlatButton
        {
            Text = "Copy ID",
            Kind = ButtonKind.Soft,
            AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(idCopyW, 28),
            Location = IsNarrow ? new System.Drawing.Point(22, 136) : new System.Drawing.Point(Math.Max(22, ContentWidth - 162), 104)
        };
        copyId.Click += (_, __) =>
        {
            try
            {
                // The leading-parenthesis check keeps the (unavailable) placeholder from being
                // copied. Clipboard exceptions are swallowed and leave the status unchanged.
                if (!string.IsNullOrWhiteSpace(activationIdBox.Text) && !activationIdBox.Text.StartsWith('('))
                {
                    System.Windows.Forms.Clipboard.SetText(activationIdBox.Text.Trim());
                    offlineStatus.ForeColor = Theme.Green;
                    offlineStatus.Text = "Offline Activation ID copied.";
                }
            }
            catch { }
        };
        offline.Controls.Add(copyId);
        // The response-code row starts at y 140, or at 172 in narrow layouts, below the moved Copy
        // button.
        int codeTop = IsNarrow ? 172 : 140;
        offline.Controls.Add(MakeLabel("Enter response code from support", Theme.Small(8.5f), Theme.TextMuted, 22, codeTop));
        int codeW = IsNarrow ? ContentWidth - 44 : System.Math.Max(200, ContentWidth - 200);
        var responseBox = new Card
        {
            Location = new System.Drawing.Point(22, codeTop + 18),
            Size = new System.Drawing.Size(codeW, 36),
            CornerRadius = 10,
            FillColor = Theme.AppBackground
        };
        var codeInput = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Theme.Mono(9f),
            BackColor = Theme.AppBackground,
            ForeColor = Theme.TextDark,
            Location = new System.Drawing.Point(10, 8),
            Width = System.Math.Max(120, codeW - 20)
        };
        codeInput.HandleCreated += (_, __) => SetCueBanner(codeInput, "PR1-XXXXX-XXXXX-… (paste or type)");
        responseBox.Controls.Add(codeInput);
        offline.Controls.Add(responseBox);
        var activateCodeBtn = new FlatButton { Text = "Activate code", Kind = ButtonKind.Primary, AccentColor = Theme.Green,
            Size = new System.Drawing.Size(idCopyW, 36),
            Location = IsNarrow ? new System.Drawing.Point(22, codeTop + 60) : new System.Drawing.Point(Math.Max(22, ContentWidth - 162), 158) };
        offline.Controls.Add(activateCodeBtn);
        // Narrow layouts stack more rows, so the card grows to at least 340 px.
        if (IsNarrow)
            offline.Height = System.Math.Max(offline.Height, 340);

        // Save, Import and Help share one row at y 206, at x 22, 214 and 366.
        var saveBtn = new FlatButton { Text = "Save request (.pavreq)", Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(180, 32), Location = new System.Drawing.Point(22, 206) };
        var importBtn = new FlatButton { Text = "Import .pavlic", Kind = ButtonKind.Soft, AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(140, 32), Location = new System.Drawing.Point(214, 206) };
        var helpBtn = new FlatButton { Text = "Help", Kind = ButtonKind.Outline, AccentColor = Theme.Primary,
            Size = new System.Drawing.Size(80, 32), Location = new System.Drawing.Point(366, 206) };
        helpBtn.Click += (_, __) => LicenseLinks.Open("https://cyletix.example/help/offline-activation.php");
        offline.Controls.Add(saveBtn);
        offline.Controls.Add(importBtn);
        offline.Controls.Add(helpBtn);
        offline.Controls.Add(offlineStatus);

        activateCodeBtn.Click += (_, __) =>
        {
            var code = codeInput.Text?.Trim() ?? "";
            // Codes shorter than 10 characters are rejected before any parsing.
            if (code.Length < 10)
            {
                offlineStatus.ForeColor = Theme.Amber;
                offlineStatus.Text = "Paste the full response code from support.";
                return;
            }
            // The normalized key from the activate card's box is passed along and may be empty.
            // The result message is shown either way, and the licensed look applies only when Ok
            // comes with an entitlement.
            var result = OfflineActivation.ImportPhoneResponse(code, NormalizeKey(keyInput.Text));
            offlineStatus.ForeColor = result.Ok ? Theme.Green : Theme.Amber;
            offlineStatus.Text = result.Message;
            if (result.Ok && result.Entitlement != null)
                ApplyImported(result.Entitlement);
        };
        saveBtn.Click += (_, __) =>
        {
            // The typed key is preferred; when none is typed, the effective licence's masked key
            // is used instead.
            var key = NormalizeKey(keyInput.Text);
            if (string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(eff.KeyMasked))
                key = eff.KeyMasked;
            using var dlg = new SaveFileDialog
            {
                Title = "Save CyleTix activation request",
                Filter = "CyleTix request (*.pavreq)|*.pavreq|JSON (*.json)|*.json",
                FileName = "CyleTix-Activation-Request.pavreq",
                OverwritePrompt = true
            };
            // Cancelling the dialog leaves the status unchanged.
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            var export = OfflineActivation.ExportRequest(key, "1.0.4.1", dlg.FileName);
            offlineStatus.ForeColor = export.Ok ? Theme.Green : Theme.Amber;
            // On success the status shows only the saved file's name, and the id box takes the
            // activation id returned by the export when one is provided.
            offlineStatus.Text = export.Ok ? "Saved " + Path.GetFileName(export.Path) : export.Message;
            if (export.Ok && !string.IsNullOrEmpty(export.PhoneActivationId))
                activationIdBox.Text = export.PhoneActivationId;
        };
        importBtn.Click += (_, __) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Import CyleTix offline licence",
                Filter = "CyleTix licence (*.pavlic)|*.pavlic|JSON (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // CheckFileExists makes the dialog refuse a missing path; the chosen file is imported
            // together with the normalized typed key.
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            var result = OfflineActivation.ImportLicence(dlg.FileName, NormalizeKey(keyInput.Text));
            offlineStatus.ForeColor = result.Ok ? Theme.Green : Theme.Amber;
            offlineStatus.Text = result.Message;
            if (result.Ok && result.Entitlement != null)
                ApplyImported(result.Entitlement);
        };

        // Shared by both import paths: it flips the UI to the licensed look and then rebuilds the
        // screen.
        void ApplyImported(LicenseEntitlement ent)
        {
            statePill.Text = L.T("about.state.licensed");
            statePill.PillColor = Theme.Green;
            keyMaskedLabel.Text = L.T("about.active_key", ent.KeyMasked);
            manageCard.Visible = true;
            activate.Visible = false;
            signIn.Visible = false;
            (FindForm() as MainForm)?.RebuildActiveScreen();
        }
    }

    // Normalizes typed/pasted input into the canonical form: uppercase, unambiguous
    // alphabet only, hyphens inserted after every 5 characters, capped at 25 characters.
    private static string NormalizeKey(string? raw)
    {
        // Null or empty input returns an empty string.
        if (string.IsNullOrEmpty(raw)) return "";
        var allowed = new System.Text.StringBuilder(25);
        var upper = raw.ToUpperInvariant();
        for (int i = 0; i < upper.Length && allowed.Length < 25; i++)
        {
            var ch = upper[i];
            if ("23456789ABCDEFGHJKMNPQRSTUVWXY".IndexOf(ch) >= 0) allowed.Append(ch);
        }
        var s = allowed.ToString();
        var result = new System.Text.StringBuilder(29);
        for (int i = 0; i < s.Length; i++)
        {
            // A hyphen goes before characters 5, 10, 15 and 20, so 25 characters give 29 with four
            // hyphens and no trailing hyphen.
            if (i > 0 && i % 5 == 0) result.Append('-');
            result.Append(s[i]);
        }
        return result.ToString();
    }

    /// <summary>
    /// Muted label at x 24 and bold value at x 240 on the same row.
    /// </summary>
    private void AddInfoRow(Card host, int y, string label, string value)
    {
        host.Controls.Add(MakeLabel(label, Theme.Body(9.5f), Theme.TextMuted, 24, y));
        host.Controls.Add(MakeLabel(value, Theme.Body(9.5f, FontStyle.Bold), Theme.TextDark, 240, y));
    }

    private static void SetCueBanner(TextBox box, string hint)
    {
        // Without a native handle the call is skipped, which is why callers hook HandleCreated.
        // Exceptions are swallowed so a failed hint does not stop the screen from building.
        try { if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, 1, hint); } catch { }
    }
    // Country code dropdown options: major markets + "Other". The selection is sent
    // (dial / phone number) with the activation request.
    private static readonly string[] CountryDialList =
    {
        "India (+91)", "United States (+1)", "United Kingdom (+44)", "Canada (+1)", "Australia (+61)",
        "United Arab Emirates (+971)", "Saudi Arabia (+966)", "Singapore (+65)", "Malaysia (+60)",
        "Nepal (+977)", "Sri Lanka (+94)", "Bangladesh (+880)", "Pakistan (+92)", "Germany (+49)",
        "France (+33)", "Italy (+39)", "Spain (+34)", "Netherlands (+31)", "Ireland (+353)",
        "South Africa (+27)", "Nigeria (+234)", "Kenya (+254)", "Japan (+81)", "China (+86)",
        "Hong Kong (+852)", "Indonesia (+62)", "Philippines (+63)", "Thailand (+66)", "Vietnam (+84)",
        "New Zealand (+64)", "Brazil (+55)", "Mexico (+52)", "Russia (+7)", "Turkey (+90)",
        "Other (+0)"
    };

    // "India (+91)" → "+91"; a label without a code falls back to "+91".
    private static string DialCodeOf(string? label)
    {
        // Examples: Canada (+1) gives +1 and null gives +91. A label with no parentheses, or whose
        // parentheses hold something not starting with +, also falls back to +91.
        if (!string.IsNullOrEmpty(label))
        {
            int open = label.IndexOf('('), close = label.IndexOf(')');
            if (open >= 0 && close > open)
            {
                var num = label.Substring(open + 1, close - open - 1).Trim();
                if (num.StartsWith("+")) return num;   // "Other (+0)" → "+0"
            }
        }
        return "+91";
    }

    // "you@example.com" → "y***@example.com".
    private static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "—";
        int at = email.IndexOf('@');
        if (at <= 1) return email[0] + "***";
        return email[0] + "***" + email.Substring(at);
    }
}
