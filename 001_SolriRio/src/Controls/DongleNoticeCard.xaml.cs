/*
 * Card control that shows a glyph, a localized title and message, and caller-supplied action
 * content. Setting ResourcePrefix or Message recomputes both text blocks through one shared change
 * callback. Glyph and Actions have no callback here.
 */
using SolriRio.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace SolriRio.Controls
{
    public sealed partial class DongleNoticeCard : UserControl
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(DongleNoticeCard), new PropertyMetadata(string.Empty));

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        /// <summary>
        /// The prefix forms the resource keys, e.g. prefix "X" reads "X_Title" and "X_Message".
        /// </summary>
        public static readonly DependencyProperty ResourcePrefixProperty =
            DependencyProperty.Register(nameof(ResourcePrefix), typeof(string), typeof(DongleNoticeCard), new PropertyMetadata(string.Empty, OnTextChanged));

        public string ResourcePrefix
        {
            get => (string)GetValue(ResourcePrefixProperty);
            set => SetValue(ResourcePrefixProperty, value);
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(DongleNoticeCard), new PropertyMetadata(string.Empty, OnTextChanged));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public static readonly DependencyProperty ActionsProperty =
            DependencyProperty.Register(nameof(Actions), typeof(object), typeof(DongleNoticeCard), new PropertyMetadata(null));

        public object Actions
        {
            get => GetValue(ActionsProperty);
            set => SetValue(ActionsProperty, value);
        }

        /// <summary>
        /// UpdateText is not called here, so the text blocks keep their initial text until
        /// ResourcePrefix or Message changes.
        /// </summary>
        public DongleNoticeCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared by ResourcePrefix and Message, so a change to either rebuilds both title and
        /// message.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DongleNoticeCard)d).UpdateText();
        }

        private void UpdateText()
        {
            var prefix = ResourcePrefix;

            // An empty prefix clears the title rather than looking up "_Title".
            TitleText.Text = string.IsNullOrEmpty(prefix) ? string.Empty : $"{prefix}_Title".Localize();
            // A non-empty Message wins; otherwise, with prefix "X", the text is "X_Message"
            // localized, and with no prefix it is empty.
            MessageText.Text = !string.IsNullOrEmpty(Message) ? Message : string.IsNullOrEmpty(prefix) ? string.Empty : $"{prefix}_Message".Localize();
        }
    }
}
