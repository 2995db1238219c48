/*
 * Shows one of two localized lock-state variants, chosen by the IsFullLocked dependency property.
 * The constructor and every change of that property both run ApplyVariant, which rewrites four
 * texts and switches the icon and wipe-button visibility. WipeCommand is held as a second
 * dependency property for the wipe button.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Helpers;

namespace SolriRio.Controls;

public sealed partial class DeviceLockedCard : UserControl
{
    public DeviceLockedCard()
    {
        InitializeComponent();
        // Runs after InitializeComponent because the named text and icon elements exist only then;
        // the default false fires no change callback, so the BootLocked texts are set here.
        ApplyVariant();
    }

    public bool IsFullLocked
    {
        get => (bool)GetValue(IsFullLockedProperty);
        set => SetValue(IsFullLockedProperty, value);
    }

    public ICommand? WipeCommand
    {
        get => (ICommand?)GetValue(WipeCommandProperty);
        set => SetValue(WipeCommandProperty, value);
    }

    public static readonly DependencyProperty IsFullLockedProperty =
        DependencyProperty.Register(
            nameof(IsFullLocked), typeof(bool), typeof(DeviceLockedCard),
            new PropertyMetadata(false, OnIsFullLockedChanged));

    public static readonly DependencyProperty WipeCommandProperty =
        DependencyProperty.Register(
            nameof(WipeCommand), typeof(ICommand), typeof(DeviceLockedCard), new PropertyMetadata(null));

    private static void OnIsFullLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((DeviceLockedCard)d).ApplyVariant();
    }

    private void ApplyVariant()
    {
        // Each resource key gets this suffix, so true gives "HwVaultLockedCard_Title_FullLocked".
        string variant = IsFullLocked ? "FullLocked" : "BootLocked";

        TitleText.Text = Localized("HwVaultLockedCard_Title_" + variant);
        BodyText.Text = Localized("HwVaultLockedCard_Body_" + variant);
        RemedyTitleText.Text = Localized("HwVaultLockedCard_RemedyTitle_" + variant);
        RemedyBodyText.Text = Localized("HwVaultLockedCard_RemedyBody_" + variant);

        BootRemedyIcon.Visibility = IsFullLocked ? Visibility.Collapsed : Visibility.Visible;
        FullRemedyIcon.Visibility = IsFullLocked ? Visibility.Visible : Visibility.Collapsed;
        // Only the full-locked variant shows the wipe button.
        WipeButton.Visibility = IsFullLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Localized(string resourceKey) => LocalizationExtensions.Localize(resourceKey);
}
