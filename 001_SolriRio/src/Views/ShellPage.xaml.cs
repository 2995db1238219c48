/*
 * Builds the main window's chrome when the page is constructed. It sets up a custom title bar, a
 * tray icon whose menu runs the view model's show and exit commands, and an InfoBar toast fed by
 * NotificationsService. Once loaded, it selects the first navigation item, which
 * OnNavigationSelectionChanged turns into navigation by mapping the item's Tag to a page type.
 */
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SolriRio.Behaviors;
using SolriRio.Contracts.Services;
using SolriRio.Helpers;
using SolriRio.Services;
using SolriRio.ViewModels;
using SolriRio.Windows;

namespace SolriRio.Views;

/// <summary>The main window's content: the title bar and the navigation between the pages.</summary>
public sealed partial class ShellPage : Page
{
    public ShellViewModel ViewModel { get; }

    public ShellPage(ShellViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();

        // Content is drawn into the title-bar area, and AppTitleBar then serves as the draggable
        // title bar. Its text block is also stored in App.AppTitlebar.
        App.MainWindow!.ExtendsContentIntoTitleBar = true;
        App.MainWindow.SetTitleBar(AppTitleBar);
        App.AppTitlebar = AppTitleBarText;
        AppTitleBarText.Text = Strings.ApplicationName;

        // The window only hides on close; the tray icon brings it back or ends the app.
        var trayIcon = new TrayIconWithContextMenu
        {
            Icon = NativeMethods.LoadIcon(0, NativeMethods.IDI_APPLICATION),
            ToolTip = Strings.ApplicationName,
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Shell_TrayShow".Localize(), (_, _) => ViewModel.ShowMainWindowCommand.Execute(null)),
                    new PopupMenuItem("Shell_TrayExit".Localize(), (_, _) => DispatcherQueue.TryEnqueue(() => ViewModel.ExitCommand.Execute(null))),
                },
            },
        };
        // Create shows the icon in the notification area. The Show item runs its command directly
        // in the menu callback, while Exit is first queued onto this page's dispatcher queue. The
        // icon is disposed when the main window's Closed event fires.
        trayIcon.Create();
        App.MainWindow.Closed += (_, _) => trayIcon.Dispose();

        // Notifications made while the window shows appear here for their duration.
        var toastTimer = DispatcherQueue.CreateTimer();
        // Non-repeating, so each Start closes the bar once, after the Interval set by the latest
        // toast.
        toastTimer.IsRepeating = false;
        toastTimer.Tick += (_, _) => ToastBar.IsOpen = false;
        // The handler queues its work onto this page's dispatcher queue before touching ToastBar.
        App.GetService<NotificationsService>().ToastRequested += (_, e) => DispatcherQueue.TryEnqueue(() =>
        {
            // Any severity not listed, including ones added later, shows as Informational.
            ToastBar.Severity = e.Severity switch
            {
                InAppToastSeverity.Success => InfoBarSeverity.Success,
                InAppToastSeverity.Warning => InfoBarSeverity.Warning,
                InAppToastSeverity.Error => InfoBarSeverity.Error,
                _ => InfoBarSeverity.Informational,
            };
            ToastBar.Message = e.Message;
            ToastBar.IsOpen = true;
            toastTimer.Interval = e.Duration;
            toastTimer.Start();
        });

        Loaded += (_, _) =>
        {
            TitleBarHelper.UpdateTitleBar(RequestedTheme);
            // Selecting the first item raises SelectionChanged, which performs the initial
            // navigation.
            NavigationViewControl.SelectedItem = NavigationViewControl.MenuItems[0];
        };
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // An item without a known Tag yields null and causes no navigation.
        var pageType = (args.SelectedItemContainer?.Tag as string) switch
        {
            "HwVault" => typeof(HwVaultPage),
            "MobileAuthenticator" => typeof(MobileAuthenticatorPage),
            _ => null,
        };

        // Selecting the item for the page already shown does not navigate again.
        if (pageType is not null && NavigationFrame.CurrentSourcePageType != pageType)
            NavigationFrame.Navigate(pageType);
    }

    /// <summary>
    /// After each navigation, the header behavior is applied to the new page content.
    /// </summary>
    private void OnNavigated(object sender, NavigationEventArgs e)
        => NavigationViewHeaderBehavior.Apply(NavigationViewControl, e.Content);
}
