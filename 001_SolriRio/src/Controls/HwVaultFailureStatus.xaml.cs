/*
 * Shows the message for a held hardware-vault failure, under an optional header with the key name
 * and serial number. The control collapses when the failure maps to no message. A change to
 * Failure, KeyName or SerialNumber reruns UpdateContent. UpdateContent asks
 * HwVaultHeldFailurePresentation for a message key and localizes it. It then sets the text runs,
 * the header visibility, the layout visibility and the accessible name together, so they never
 * disagree.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using System.Linq;

namespace SolriRio.Controls
{
    public sealed partial class HwVaultFailureStatus : Microsoft.UI.Xaml.Controls.UserControl
    {
        public static readonly DependencyProperty FailureProperty = DependencyProperty.Register(
            nameof(Failure), typeof(HwVaultHeldFailureDto), typeof(HwVaultFailureStatus),
            new PropertyMetadata(default(HwVaultHeldFailureDto), OnContentChanged));

        public HwVaultHeldFailureDto Failure
        {
            get => (HwVaultHeldFailureDto)GetValue(FailureProperty);
            set => SetValue(FailureProperty, value);
        }

        public static readonly DependencyProperty KeyNameProperty = DependencyProperty.Register(
            nameof(KeyName), typeof(string), typeof(HwVaultFailureStatus),
            new PropertyMetadata(null, OnContentChanged));

        public string KeyName
        {
            get => (string)GetValue(KeyNameProperty);
            set => SetValue(KeyNameProperty, value);
        }

        public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
            nameof(SerialNumber), typeof(string), typeof(HwVaultFailureStatus),
            new PropertyMetadata(null, OnContentChanged));

        public string SerialNumber
        {
            get => (string)GetValue(SerialNumberProperty);
            set => SetValue(SerialNumberProperty, value);
        }

        public HwVaultFailureStatus()
        {
            InitializeComponent();
            // The glyph is fixed here once and does not vary with Failure.
            GlyphIcon.Glyph = "\uE783";
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

        /// <summary>
        /// All three properties share this callback, so whichever one changes, the whole view is
        /// rebuilt from their current values.
        /// </summary>
        private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HwVaultFailureStatus)d).UpdateContent();
        }

        private void UpdateContent()
        {
            string messageKey = HwVaultHeldFailurePresentation.MessageKey(Failure);
            // A null key means there is nothing to show; clearing the name keeps the collapsed
            // control from holding the previous message as its accessible name.
            if (messageKey is null)
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                AutomationProperties.SetName(this, string.Empty);
                return;
            }

            string message = messageKey.Localize();
            string keyName = KeyName?.Trim() ?? string.Empty;
            string serialNumber = SerialNumber?.Trim() ?? string.Empty;
            // Empty parts are dropped after trimming: a name of " Key A " and a serial of "S1"
            // give "Key A, S1", while a name of "Key A" and a blank serial give just "Key A".
            string accessibleKeyName = string.Join(", ", new[] { keyName, serialNumber }
                .Where(part => part.Length > 0));

            // The key name and serial number share one wrapping line; an en space
            // (U+2002) separates the two parts when both are present.
            KeyNameRun.Text = keyName;
            // With name "" and serial "S1" the run is "S1"; with name "Key A" it is the separator
            // followed by "S1". An empty serial leaves the run empty.
            SerialNumberRun.Text = serialNumber.Length == 0 ? string.Empty
                : keyName.Length == 0 ? serialNumber
                : "\u2002" + serialNumber;

            // The header is hidden only when both the name and the serial are blank after
            // trimming.
            KeyHeader.Visibility = accessibleKeyName.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            MessageText.Text = message;
            LayoutRoot.Visibility = Visibility.Visible;
            // For example "Key A, S1. " followed by the message, or the message alone when neither
            // part is present.
            AutomationProperties.SetName(this,
                accessibleKeyName.Length == 0 ? message : $"{accessibleKeyName}. {message}");
        }
    }
}
