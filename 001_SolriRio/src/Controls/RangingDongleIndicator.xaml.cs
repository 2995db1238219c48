/*
 * Shows either one device's serial number and firmware version or a combined multiple-devices
 * state. All three dependency properties share one change callback, and so do the constructor and
 * the Loaded handler, so every input change rebuilds the whole display in UpdateState rather than
 * patching parts of it.
 */
using SolriRio.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Controls
{
    public sealed partial class RangingDongleIndicator : UserControl
    {
        /// <summary>
        /// These strings are passed to VisualStateManager.GoToState, so they have to match visual
        /// state names declared for this control.
        /// </summary>
        private const string SINGLE_STATE = "Single";
        private const string MULTIPLE_STATE = "Multiple";

        public static readonly DependencyProperty FirmwareVersionProperty = DependencyProperty.Register(
            nameof(FirmwareVersion),
            typeof(string),
            typeof(RangingDongleIndicator),
            new PropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
            nameof(SerialNumber),
            typeof(string),
            typeof(RangingDongleIndicator),
            new PropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty IsMultipleProperty = DependencyProperty.Register(
            nameof(IsMultiple),
            typeof(bool),
            typeof(RangingDongleIndicator),
            new PropertyMetadata(false, OnStateChanged));

        public string FirmwareVersion
        {
            get => (string)GetValue(FirmwareVersionProperty);
            set => SetValue(FirmwareVersionProperty, value);
        }

        public string SerialNumber
        {
            get => (string)GetValue(SerialNumberProperty);
            set => SetValue(SerialNumberProperty, value);
        }

        public bool IsMultiple
        {
            get => (bool)GetValue(IsMultipleProperty);
            set => SetValue(IsMultipleProperty, value);
        }

        public RangingDongleIndicator()
        {
            InitializeComponent();
            // Named elements exist only after InitializeComponent, so the first UpdateState must
            // follow it. Loaded runs it again once the control is in the visual tree.
            UpdateState();

            Loaded += (_, _) => UpdateState();
        }

        /// <summary>
        /// The callback fires only when a value actually changes.
        /// </summary>
        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RangingDongleIndicator)d).UpdateState();
        }

        private void UpdateState()
        {
            StatusIcon.Glyph = IsMultiple ? "\uE7BA" : "\uE88A";
            VisualStateManager.GoToState(this, IsMultiple ? MULTIPLE_STATE : SINGLE_STATE, false);
            TitleText.Text = (IsMultiple ? "RangingDongleIndicator_Multiple" : "RangingDongleIndicator_Name").Localize();
            // In single mode the tooltip is reset to null, so a tooltip left over from multiple
            // mode does not stay.
            ToolTipService.SetToolTip(this, IsMultiple ? "RangingDongleIndicator_Multiple_Tooltip".Localize() : null);

            // Multiple mode forces both serial and version to null, so they collapse whatever the
            // properties hold.
            var serialNumber = IsMultiple ? null : SerialNumber;
            SerialText.Text = serialNumber ?? string.Empty;
            // A whitespace-only serial such as "  " is still written to Text but collapsed.
            SerialText.Visibility = string.IsNullOrWhiteSpace(serialNumber) ? Visibility.Collapsed : Visibility.Visible;

            var firmwareVersion = IsMultiple ? null : FirmwareVersion;
            // For example, "1.2.3" becomes "v1.2.3", while null or "  " gives an empty, collapsed
            // text.
            VersionText.Text = string.IsNullOrWhiteSpace(firmwareVersion) ? string.Empty : $"v{firmwareVersion}";
            VersionText.Visibility = string.IsNullOrWhiteSpace(firmwareVersion) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
