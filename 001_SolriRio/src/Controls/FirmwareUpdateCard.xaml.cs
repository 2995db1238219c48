using SolriRio.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;
using System.Windows.Input;

namespace SolriRio.Controls
{
    /// <summary>
    /// Card that tells the user a newer firmware version is available and gives the button to launch the update.
    /// </summary>
    public sealed partial class FirmwareUpdateCard : UserControl
    {
        /// <summary> The firmware version shown in the card body. </summary>
        public static readonly DependencyProperty AvailableVersionProperty =
            DependencyProperty.Register(nameof(AvailableVersion), typeof(string), typeof(FirmwareUpdateCard),
                new PropertyMetadata(string.Empty, OnAvailableVersionChanged));

        public string AvailableVersion
        {
            get => (string)GetValue(AvailableVersionProperty);
            set => SetValue(AvailableVersionProperty, value);
        }

        /// <summary> Command executed by the update button. </summary>
        public static readonly DependencyProperty UpdateCommandProperty =
            DependencyProperty.Register(nameof(UpdateCommand), typeof(ICommand), typeof(FirmwareUpdateCard),
                new PropertyMetadata(null));

        public ICommand UpdateCommand
        {
            get => (ICommand)GetValue(UpdateCommandProperty);
            set => SetValue(UpdateCommandProperty, value);
        }

        public FirmwareUpdateCard()
        {
            InitializeComponent();
            // Title and button text are set once here and are not refreshed afterwards.
            TitleText.Text = "HwVaultFirmwareUpdateCard_Title".Localize();
            UpdateButtonText.Text = "HwVaultFirmwareUpdateCard_Button".Localize();
            // This call is needed here because the empty default never raises
            // OnAvailableVersionChanged, so the body would stay blank until a version is set.
            UpdateBodyText();
        }

        private static void OnAvailableVersionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((FirmwareUpdateCard)d).UpdateBodyText();

        private void UpdateBodyText()
        {
            // Resource uses {0} placeholder for the version string; format with the current UI culture.
            var template = "HwVaultFirmwareUpdateCard_Body".Localize();
            // With a template of "Version {0} is ready" and version "2.4", the body reads "Version
            // 2.4 is ready". A null version formats as empty.
            BodyText.Text = string.Format(CultureInfo.CurrentUICulture, template, AvailableVersion);
        }
    }
}
