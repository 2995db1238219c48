using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Helpers;

namespace SolriRio.Controls
{
    /// <summary>
    /// Card rendered when the master password cannot be retrieved because the connected
    /// hardware vault is incompatible with the host. Two mutually exclusive variants:
    /// <list type="bullet">
    /// <item><description>
    /// <see cref="IsFirmwareOutdated"/> = <c>true</c>: the vault firmware is outdated.
    /// </description></item>
    /// <item><description>
    /// <see cref="IsFirmwareOutdated"/> = <c>false</c>: the client is outdated.
    /// </description></item>
    /// </list>
    /// The variant is supplied via <see cref="IsFirmwareOutdatedProperty"/>.
    /// </summary>
    public sealed partial class VaultIncompatibleCard : UserControl
    {
        public static readonly DependencyProperty IsFirmwareOutdatedProperty =
            DependencyProperty.Register(nameof(IsFirmwareOutdated), typeof(bool), typeof(VaultIncompatibleCard),
                new PropertyMetadata(false, OnIsFirmwareOutdatedChanged));

        public VaultIncompatibleCard()
        {
            InitializeComponent();
            // The default false never raises the changed callback, so the constructor must fill
            // the texts itself; it runs after InitializeComponent because the named TextBlocks are
            // null before it.
            ApplyVariant();
        }

        /// <summary>True → vault firmware is outdated; false → client is outdated.</summary>
        public bool IsFirmwareOutdated
        {
            get => (bool)GetValue(IsFirmwareOutdatedProperty);
            set => SetValue(IsFirmwareOutdatedProperty, value);
        }

        /// <summary>
        /// Runs only when the value actually changes, so setting the same value again does not
        /// reload the texts.
        /// </summary>
        private static void OnIsFirmwareOutdatedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VaultIncompatibleCard)d).ApplyVariant();
        }

        private void ApplyVariant()
        {
            // Resource keys are built from this suffix, e.g.
            // "HwVaultIncompatibleCard_Title_FirmwareOutdated"; renaming either suffix requires
            // renaming all four keys per variant in the resources.
            string variant = IsFirmwareOutdated ? "FirmwareOutdated" : "ClientOutdated";

            TitleText.Text = Localized($"HwVaultIncompatibleCard_Title_{variant}");
            BodyText.Text = Localized($"HwVaultIncompatibleCard_Body_{variant}");
            RemedyTitleText.Text = Localized($"HwVaultIncompatibleCard_RemedyTitle_{variant}");
            RemedyBodyText.Text = Localized($"HwVaultIncompatibleCard_RemedyBody_{variant}");
        }

        private static string Localized(string resourceKey) => resourceKey.Localize();
    }
}
