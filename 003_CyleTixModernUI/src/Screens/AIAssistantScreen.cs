/*
 * Builds the AI assistant screen as a fixed-pixel layout in the constructor: a header with a
 * provider status pill, an image card and a link card side by side, a shared verdict card, and a
 * chat thread with an input row. The verdict card is rebuilt from scratch by each render method,
 * which disposes its children and re-adds the icon and title before adding its own content. Chat
 * bubbles are stacked top to bottom in a scrolling panel using a running Y offset that AddBubble,
 * AddThinkingBubble and RemoveBubble keep in step. Image analysis and chat await AiProviders and
 * disable their controls while waiting, whereas link analysis runs LocalScamHeuristics
 * synchronously.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Localization;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// AI Assistant — image analysis through a configured AI provider, link scam
/// analysis with local heuristics, and a chat thread with the provider.
/// </summary>
internal sealed class AIAssistantScreen : ScreenBase
{
    /// <summary>
    /// Shared output card; its children are replaced wholesale by each render method, so the
    /// initial text added in the constructor is lost on the first render.
    /// </summary>
    private readonly Card _verdict;
    /// <summary>
    /// Read once at construction, so the pill, image subtitle and setup bubble keep this value even
    /// if configuration changes while the screen is open.
    /// </summary>
    private readonly bool _providerConfigured;
    private readonly Panel _thread = new Panel();
    private readonly TextBox _input = new TextBox();
    private readonly TextBox _linkInput = new TextBox();
    /// <summary>
    /// Logical Y, ignoring scrolling, where the next chat bubble goes; it starts at 14 and grows by
    /// each bubble's height plus 12.
    /// </summary>
    private int _threadY = 14;

    public AIAssistantScreen(IScanEngine engine) : base(engine)
    {
        _providerConfigured = engine.IsAiProviderConfigured();

        // Header
        Body.Controls.Add(IconBadge("ai", Color.White, Theme.Purple, 0, 0, 46));
        Body.Controls.Add(MakeLabel(L.T("ai.title"), Theme.Title(15, FontStyle.Bold), Theme.TextDark, 58, 2));
        Body.Controls.Add(MakeLabel(L.T("ai.subtitle"),
            Theme.Small(9), Theme.TextMuted, 60, 28));

        var status = new Pill
        {
            Text = _providerConfigured ? L.T("ai.pill.ready") : L.T("ai.pill.setup"),
            PillColor = Theme.PurpleSoft,
            PillText = Theme.Purple,
            Font = Theme.Small(8.5f, FontStyle.Bold),
            Size = new Size(300, 26),
            Location = new Point(ContentWidth - 300, 8),
        };
        Body.Controls.Add(status);

        // Two-column top row: image analysis + link analysis.
        int gap = 16;
        // Splits the width between two cards with a 16 px gap; for example ContentWidth 900 gives
        // (900 - 16) / 2 = 442, placing the link card at x 458.
        int cardW = (ContentWidth - gap) / 2;

        var imgCard = MakeCard(0, 62, cardW, 140);
        imgCard.Controls.Add(IconBadge("file", Theme.Purple, Theme.PurpleSoft, 18, 18, 42));
        imgCard.Controls.Add(MakeLabel(L.T("ai.img.title"), Theme.Body(11, FontStyle.Bold),
            Theme.TextDark, 70, 22));
        imgCard.Controls.Add(MakeLabel(_providerConfigured
                ? L.T("ai.img.sub")
                : L.T("ai.img.needs_provider"),
            Theme.Small(9), Theme.TextMuted, 70, 44, cardW - 90));
        var pickImage = new FlatButton
        {
            Text = L.T("ai.img.choose"),
            Kind = ButtonKind.Primary,
            AccentColor = Theme.Purple,
            IconName = "file",
            Size = new Size(180, 42),
            Location = new Point(18, 84),
            Enabled = true,
        };
        // The file is chosen before image support is checked, and that check runs at click time
        // rather than using _providerConfigured.
        pickImage.Click += async (_, _) =>
        {
            using var ofd = new OpenFileDialog();
            ofd.Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|All files|*.*";
            if (ofd.ShowDialog() != DialogResult.OK) return;
            if (!AiProviders.SupportsImages())
            {
                RenderText(L.T("ai.img.needs_provider_picked"), Theme.Amber);
                return;
            }
            // Disabling the button during the await prevents a second concurrent analysis; the
            // finally block re-enables it whether the call succeeds or throws.
            pickImage.Enabled = false;
            RenderText(L.T("ai.analyzing"), Theme.Purple);
            try
            {
                RenderText(await AiProviders.AnalyzeImageAsync(ofd.FileName), Theme.Purple);
            }
            catch (System.Exception ex)
            {
                // Failures are shown in the verdict card in amber instead of escaping the async
                // event handler.
                RenderText("✗ " + ex.Message, Theme.Amber);
            }
            finally { pickImage.Enabled = true; }
        };
        imgCard.Controls.Add(pickImage);
        Body.Controls.Add(imgCard);

        var linkCard = MakeCard(cardW + gap, 62, cardW, 140);
        linkCard.Controls.Add(IconBadge("globe", Theme.Purple, Theme.PurpleSoft, 18, 18, 42));
        linkCard.Controls.Add(MakeLabel(L.T("ai.link.title"), Theme.Body(11, FontStyle.Bold),
            Theme.TextDark, 70, 22));
        // The input row leaves 18 px of card padding on each side plus 96 px for the button; with
        // cardW 442 it is 310 wide, ending at x 328, and the button sits at 338 to 424, which is
        // 18 px short of the card edge.
        var linkRow = new Card
        {
            Location = new Point(18, 70),
            Size = new Size(cardW - 36 - 96, 42),
            CornerRadius = 10,
            FillColor = Theme.AppBackground,
        };
        _linkInput.BorderStyle = BorderStyle.None;
        _linkInput.Font = Theme.Body(10);
        _linkInput.BackColor = Theme.AppBackground;
        _linkInput.ForeColor = Theme.TextDark;
        _linkInput.Location = new Point(12, 12);
        // 24 px narrower than its row, so the text box keeps a 12 px inset on both sides.
        _linkInput.Width = cardW - 36 - 96 - 24;
        linkRow.Controls.Add(_linkInput);
        linkCard.Controls.Add(linkRow);
        var analyzeLink = new FlatButton
        {
            Text = L.T("ai.analyze"),
            Kind = ButtonKind.Primary,
            AccentColor = Theme.Purple,
            Size = new Size(86, 42),
            Location = new Point(cardW - 36 - 86 + 18, 70),
        };
        // Only local heuristics run here; the provider is not contacted for links.
        analyzeLink.Click += (_, _) => RenderLocalVerdict(_linkInput.Text);
        linkCard.Controls.Add(analyzeLink);
        Body.Controls.Add(linkCard);

        // Verdict card
        _verdict = MakeCard(0, 214, ContentWidth, 132, Theme.PurpleSoft);
        _verdict.Controls.Add(IconBadge("brain", Color.White, Theme.Purple, 18, 18, 42));
        _verdict.Controls.Add(MakeLabel(L.T("ai.verdict"), Theme.Small(9, FontStyle.Bold),
            Theme.Purple, 70, 16));
        _verdict.Controls.Add(MakeLabel(L.T("ai.initial"),
            Theme.Body(10.5f), Theme.TextDark, 70, 44, ContentWidth - 100));
        Body.Controls.Add(_verdict);

        // Chat section
        int chatY = 214 + 132 + 32;
        int chatHeight = 230;
        Body.Controls.Add(MakeLabel(L.T("ai.chat.title"),
            Theme.Heading(11, FontStyle.Bold), Theme.TextDark, 2, chatY - 24));
        var chatBox = MakeCard(0, chatY, ContentWidth, chatHeight);
        _thread.Location = new Point(8, 8);
        // Inset 8 px on every side of the chat card, so the thread fills it minus 16 in each
        // dimension.
        _thread.Size = new Size(ContentWidth - 16, chatHeight - 16);
        _thread.BackColor = Theme.Card;
        _thread.AutoScroll = true;
        chatBox.Controls.Add(_thread);
        Body.Controls.Add(chatBox);

        // Being the first bubble, the welcome message lands at the initial offset of 14.
        AddBubble(L.T("ai.chat.welcome", new object[] { UserDisplayName() }), false);
        if (!_providerConfigured)
            AddBubble(L.T("ai.chat.needs_provider"), false);

        // With chatY 378 this is 378 + 230 + 14 = 622; the input card is 66 narrower than the
        // content so the 52 px send button fits with a 14 px gap.
        int inputY = chatY + chatHeight + 14;
        var inputCard = MakeCard(0, inputY, ContentWidth - 66, 50);
        _input.BorderStyle = BorderStyle.None;
        _input.Font = Theme.Body(10.5f);
        _input.BackColor = Theme.Card;
        _input.ForeColor = Theme.TextDark;
        _input.Location = new Point(16, 15);
        _input.Width = ContentWidth - 66 - 32;
        _input.Enabled = true;
        inputCard.Controls.Add(_input);
        Body.Controls.Add(inputCard);
        var send = new FlatButton
        {
            Text = "", IconName = "send",
            Kind = ButtonKind.Primary,
            AccentColor = Theme.Purple,
            Size = new Size(52, 50),
            Location = new Point(ContentWidth - 52, inputY),
            Enabled = true,
        };
        send.Click += async (_, _) => await SendChatAsync(send);
        // SuppressKeyPress keeps Enter from being passed on to the text box; while a send is
        // pending the box is disabled, so repeated Enter presses do not start another request.
        _input.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await SendChatAsync(send);
            }
        };
        Body.Controls.Add(send);

        // With the values above the scrollable height is 622 + 50 + 10 = 682.
        SetContentHeight(inputY + 50 + 10);
    }

    /// <summary>Render the local heuristic verdict.</summary>
    private void RenderLocalVerdict(string text)
    {
        var result = LocalScamHeuristics.Analyze(text);
        // Any level other than Scam or Suspicious falls through to the green safe label.
        var (levelColor, levelText) = result.Level switch
        {
            ScamLevel.Scam => (Theme.Red, L.T("ai.level.scam")),
            ScamLevel.Suspicious => (Theme.Amber, L.T("ai.level.suspicious")),
            _ => (Theme.Green, L.T("ai.level.safe")),
        };

        // Clearing also removes the icon and title, which is why both are re-added before the new
        // content.
        DisposeAndClearControls(_verdict.Controls);
        _verdict.Controls.Add(IconBadge("brain", Color.White, Theme.Purple, 18, 18, 42));
        _verdict.Controls.Add(MakeLabel(L.T("ai.verdict"), Theme.Small(9, FontStyle.Bold),
            Theme.Purple, 70, 16));
        _verdict.Controls.Add(new Pill
        {
            Text = levelText,
            PillColor = levelColor,
            Font = Theme.Small(8.5f, FontStyle.Bold),
            Size = new Size(levelText.Length * 9 + 28, 24),
            Location = new Point(70, 34),
        });
        // Reasons (up to 3)
        int y = 64;
        // Either a single "no reasons" line or the reason list is shown, never both; the footer
        // follows whichever was drawn.
        if (result.ReasonKeys.Count == 0)
        {
            _verdict.Controls.Add(MakeLabel(L.T("ai.reason.none"), Theme.Body(10),
                Theme.TextDark, 72, y, ContentWidth - 120));
            y += 18;
        }
        else
        {
            // At most three reasons fit the 132 px card: lines at y 64, 80 and 96 put the footer
            // at 116.
            foreach (var key in result.ReasonKeys.Take(3))
            {
                // Reasons arrive as localization keys and are translated here.
                _verdict.Controls.Add(MakeLabel("•  " + L.T(key), Theme.Small(9), Theme.TextDark,
                    72, y, ContentWidth - 180));
                y += 16;
            }
        }
        _verdict.Controls.Add(MakeLabel(L.T("ai.local.footer"), Theme.Small(8, FontStyle.Italic),
            Theme.Purple, 72, y + 4, ContentWidth - 120));
    }

    /// <summary>Render the verdict returned by the configured provider.</summary>
    private void RenderProviderVerdict(ScamResult r)
    {
        DisposeAndClearControls(_verdict.Controls);
        var (levelColor, levelText) = r.Level switch
        {
            ScamLevel.Scam => (Theme.Red, L.T("ai.level.scam")),
            ScamLevel.Suspicious => (Theme.Amber, L.T("ai.level.suspicious")),
            _ => (Theme.Green, L.T("ai.level.safe")),
        };
        _verdict.Controls.Add(IconBadge("brain", Color.White, Theme.Purple, 18, 18, 42));
        _verdict.Controls.Add(MakeLabel(L.T("ai.verdict"), Theme.Small(9, FontStyle.Bold),
            Theme.Purple, 70, 16));
        _verdict.Controls.Add(new Pill
        {
            Text = levelText,
            PillColor = levelColor,
            Font = Theme.Small(8.5f, FontStyle.Bold),
            Size = new Size(levelText.Length * 9 + 28, 24),
            Location = new Point(70, 34),
        });
        _verdict.Controls.Add(MakeLabel(r.Summary, Theme.Body(10.5f, FontStyle.Bold),
            Theme.TextDark, 70, 60, ContentWidth - 100));
    }

    private void AddBubble(string text, bool fromUser)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Bubbles are capped at 68% of the thread width; because the label's maximum height is 0,
        // text wraps without a height limit.
        int maxWidth = (int)(_thread.Width * 0.68);
        var bubble = new Card
        {
            CornerRadius = 14,
            FillColor = fromUser ? Theme.Primary : Theme.PurpleSoft,
            ShowBorder = false,
        };
        var lbl = new Label
        {
            Text = text,
            Font = Theme.Body(10),
            ForeColor = fromUser ? Color.White : Theme.TextDark,
            AutoSize = true,
            MaximumSize = new Size(maxWidth - 28, 0),
            BackColor = Color.Transparent,
            Location = new Point(14, 11),
            UseMnemonic = false,
        };
        bubble.Controls.Add(lbl);
        // The bubble is sized from the wrapped label plus 14 px padding left and right and 11 top
        // and bottom.
        bubble.Size = new Size(lbl.PreferredWidth + 28, lbl.PreferredHeight + 22);
        // User bubbles are right-aligned with an 18 px margin, others sit at x 4;
        // AutoScrollPosition.Y is zero or negative, so adding it turns the logical offset into
        // current client coordinates.
        bubble.Location = new Point(fromUser ? _thread.Width - bubble.Width - 18 : 4,
            _threadY + _thread.AutoScrollPosition.Y);
        _thread.Controls.Add(bubble);
        _threadY += bubble.Height + 12;
        // Any exception from scrolling is discarded so a failure there cannot block the message.
        try { _thread.ScrollControlIntoView(bubble); } catch { }
    }

    /// <summary>
    /// Uses the same stacking as AddBubble but has no width cap; the card is returned so the caller
    /// can remove it when the reply arrives.
    /// </summary>
    private Card AddThinkingBubble()
    {
        var c = new Card { CornerRadius = 14, FillColor = Theme.PurpleSoft, ShowBorder = false };
        var l = new Label
        {
            Text = L.T("ai.chat.thinking"), Font = Theme.Body(10, FontStyle.Italic),
            ForeColor = Theme.TextMuted, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(14, 11), UseMnemonic = false,
        };
        c.Controls.Add(l);
        c.Size = new Size(l.PreferredWidth + 28, l.PreferredHeight + 22);
        c.Location = new Point(4, _threadY + _thread.AutoScrollPosition.Y);
        _thread.Controls.Add(c);
        _threadY += c.Height + 12;
        try { _thread.ScrollControlIntoView(c); } catch { }
        return c;
    }

    private void RemoveBubble(Card c)
    {
        try
        {
            _thread.Controls.Remove(c);
            // Subtracting the same height plus 12 lets the next bubble take this one's slot; that
            // only lines up when c is the newest bubble, as in SendChatAsync.
            _threadY -= c.Height + 12;
            c.Dispose();
        }
        catch { }
    }

    private async System.Threading.Tasks.Task SendChatAsync(FlatButton send)
    {
        // Whitespace-only input trims to empty and is ignored.
        string text = _input.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        AddBubble(text, true);
        _input.Text = string.Empty;
        // Input and send are disabled for the whole round trip, so only one chat request is in
        // flight at a time.
        _input.Enabled = false;
        send.Enabled = false;
        var thinking = AddThinkingBubble();
        try
        {
            string reply = await AiProviders.ChatAsync(text);
            RemoveBubble(thinking);
            // A reply prefixed with the seven-character "[error]" marker is shown through the
            // error template; for example "[error] timeout" becomes the message "timeout".
            AddBubble(reply.StartsWith("[error]")
                ? L.T("ai.chat.error", new object[] { reply.Substring(7).Trim() })
                : reply, false);
        }
        catch (System.Exception ex)
        {
            // The thinking bubble is removed on both paths before the reply is added, so the reply
            // fills its slot in the thread.
            RemoveBubble(thinking);
            AddBubble(L.T("ai.chat.error", new object[] { ex.Message }), false);
        }
        finally
        {
            _input.Enabled = true;
            send.Enabled = true;
            // Focus returns to the input so the user can type the next message straight away.
            _input.Focus();
        }
    }

    /// <summary>Re-render the verdict card as plain text (used after image scan).</summary>
    private void RenderText(string text, Color accent)
    {
        // Used for the "analyzing" notice, the image result and image errors; the accent colour
        // distinguishes progress and results in purple from errors in amber.
        DisposeAndClearControls(_verdict.Controls);
        _verdict.Controls.Add(IconBadge("brain", Color.White, Theme.Purple, 18, 18, 42));
        _verdict.Controls.Add(MakeLabel(L.T("ai.verdict"), Theme.Small(9, FontStyle.Bold),
            Theme.Purple, 70, 16));
        _verdict.Controls.Add(MakeLabel(text,
            Theme.Body(10), accent, 70, 40, ContentWidth - 100));
    }
}
