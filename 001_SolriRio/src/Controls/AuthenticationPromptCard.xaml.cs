using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Helpers;

namespace SolriRio.Controls;

/// <summary>
/// Asks for the vault's PIN, or for a new one when the vault requires a change; the button runs
/// the page's authentication.
/// </summary>
public sealed partial class AuthenticationPromptCard : UserControl
{
    public AuthenticationPromptCard()
    {
        InitializeComponent();
        // The default false never raises the change callback, so the enter-PIN text is set here.
        ApplyVariant();
    }

    public bool IsPinChangeRequired
    {
        get => (bool)GetValue(IsPinChangeRequiredProperty);
        set => SetValue(IsPinChangeRequiredProperty, value);
    }

    public ICommand? AuthenticateCommand
    {
        get => (ICommand?)GetValue(AuthenticateCommandProperty);
        set => SetValue(AuthenticateCommandProperty, value);
    }

    public static readonly DependencyProperty IsPinChangeRequiredProperty =
        DependencyProperty.Register(
            nameof(IsPinChangeRequired), typeof(bool), typeof(AuthenticationPromptCard),
            new PropertyMetadata(false, (d, _) => ((AuthenticationPromptCard)d).ApplyVariant()));

    public static readonly DependencyProperty AuthenticateCommandProperty =
        DependencyProperty.Register(
            nameof(AuthenticateCommand), typeof(ICommand), typeof(AuthenticationPromptCard), new PropertyMetadata(null));

    private void ApplyVariant()
    {
        string variant = IsPinChangeRequired ? "PinChange" : "Pin";

        TitleText.Text = ("AuthenticationPromptCard_Title_" + variant).Localize();
        BodyText.Text = ("AuthenticationPromptCard_Body_" + variant).Localize();
        AuthenticateButton.Content = ("AuthenticationPromptCard_Button_" + variant).Localize();
    }
}
