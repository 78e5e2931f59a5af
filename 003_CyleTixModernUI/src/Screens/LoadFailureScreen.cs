/*
 * Builds a fallback page with a header and one card whose message is either a fixed pointer to the
 * error log or the supplied detail text.
 */
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// Plain, contained page shown when a navigation target fails to construct.
/// </summary>
internal sealed class LoadFailureScreen : ScreenBase
{
    public LoadFailureScreen(IScanEngine engine, string? detail = null) : base(engine)
    {
        int y = AddHeader("CyleTix interface could not load.", "Restart the app or contact support.");

        var card = MakeCard(0, y, ContentWidth, 120);
        // Blank or whitespace detail falls back to the log-path text; longer detail is cut to its
        // first 280 characters plus an ellipsis.
        string msg = string.IsNullOrWhiteSpace(detail) ? "A page failed to initialize. See %LocalAppData%\\CyleTix\\gui-nav-error.log" :
            (detail.Length > 280 ? detail[..280] + "…" : detail);
        card.Controls.Add(MakeLabel(msg, Theme.Body(9.5f), Theme.TextMuted, 22, 22, ContentWidth - 44));
        Body.Controls.Add(card);
        SetContentHeight(y + 140);
    }
}
