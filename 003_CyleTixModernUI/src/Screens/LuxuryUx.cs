using CyleTix.ModernUI.Controls;
using static CyleTix.ModernUI.Localization.L;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// A metric card: a caption over a value label the caller keeps and updates (so a rerun check
/// rewrites the card in place), with an optional line icon in the value's colour.
/// </summary>
internal sealed class LuxuryMetric : Card
{
    public Label Value { get; }

    public LuxuryMetric(string key, string value, Color color, string? icon, Label valueLabel)
    {
        Size = new Size(240, 88);
        var caption = new Label { Text = T(key), Font = Theme.Small(8.5f, FontStyle.Bold), ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoEllipsis = true, UseMnemonic = false, Location = new Point(16, 12), Size = new Size(Width - 32, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(caption);
        Value = valueLabel;
        valueLabel.Text = value;
        valueLabel.ForeColor = color;
        valueLabel.Location = new Point(16, 40);
        valueLabel.Width = Width - 32;
        valueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(valueLabel);
        if (icon is not null)
        {
            caption.Width -= 28;
            Paint += (_, e) => Icons.Draw(e.Graphics, icon, new RectangleF(Width - 38, 12, 22, 22), color, 2f);
        }
    }
}

/// <summary>
/// A titled block: the caption on the left and an optional Header label (a status or hint) on the
/// right of the same line; framed sections draw as a bordered card, others as a flat tint.
/// </summary>
internal sealed class LuxurySection : Card
{
    private readonly Label _title;
    private Label? _header;

    public LuxurySection(string key, bool framed)
    {
        ShowBorder = framed;
        FillColor = framed ? Theme.Card : Theme.AppBackground;
        _title = new Label { Text = T(key), Font = Theme.Heading(11, FontStyle.Bold), ForeColor = Theme.TextDark, BackColor = Color.Transparent, AutoSize = true, UseMnemonic = false };
        Controls.Add(_title);
    }

    public Label? Header
    {
        get => _header;
        set
        {
            if (_header is not null) Controls.Remove(_header);
            _header = value;
            if (value is not null) Controls.Add(value);
            PlaceHeader();
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        PlaceHeader();
        base.OnLayout(levent);
    }

    private void PlaceHeader()
    {
        _title.Location = new Point(Padding.Left, Padding.Top);
        if (_header is null) return;
        _header.Width = Math.Max(80, Width - Padding.Horizontal - _title.Width - 12);
        _header.Location = new Point(Width - Padding.Right - _header.Width, Padding.Top + (_title.Height - _header.Height) / 2);
    }
}

internal static class LuxuryUx
{
    /// <summary>
    /// A card holding one piece of content under a caption. <c>accent</c> tints the card,
    /// <c>compact</c> halves the inner padding, and <c>stretch</c> widens the content to the card.
    /// </summary>
    internal sealed class IgniteCard : Card
    {
        private readonly Control _content;
        private readonly Label _caption;
        private readonly bool _stretch;
        private readonly int _pad;

        public IgniteCard(Control content, string key, bool accent, bool compact, bool stretch)
        {
            _content = content;
            _stretch = stretch;
            _pad = compact ? 8 : 16;
            if (accent) FillColor = Theme.PurpleSoft;
            _caption = new Label { Text = T(key), Font = Theme.Body(10, FontStyle.Bold), ForeColor = Theme.TextDark, BackColor = Color.Transparent, AutoSize = true, UseMnemonic = false, Location = new Point(_pad, _pad) };
            Controls.Add(_caption);
            content.Location = new Point(_pad, _caption.Bottom + 6);
            Controls.Add(content);
            content.SizeChanged += (_, _) => PerformLayout();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            if (_stretch && _content.Width != Width - _pad * 2) _content.Width = Math.Max(40, Width - _pad * 2);
            base.OnSizeChanged(e);
        }

        /// <summary>With AutoSize, the card wraps the caption and content plus the padding.</summary>
        public override Size GetPreferredSize(Size proposedSize) =>
            new(Math.Max(_caption.Right, _content.Right) + _pad, _content.Bottom + _pad);
    }
}
