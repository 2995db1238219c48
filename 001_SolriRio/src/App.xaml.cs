using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SolriRio.Contracts.Services;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Modules.HwVaultBinding;
using SolriRio.Modules.HwVaultFirmwareUpdate;
using SolriRio.Modules.HwVaultWipe;
using SolriRio.Modules.RangingDongle;
using SolriRio.Modules.HwVaultTaskDelivery;
using SolriRio.Services;
using SolriRio.UserActions;
using Valvavan.ISM;
using SolriRio.Startup;
using SolriRio.ViewModels;
using SolriRio.Views;

namespace SolriRio;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();

        Host = CreateHostBuilder().ConfigureServices(ConfigureViews).Build();

        UnhandledException += App_UnhandledException;
    }

    /// <summary>The windows, pages and dialogs, and what uses them.</summary>
    private static void ConfigureViews(IServiceCollection services)
    {
        // Work for the UI goes through the UI thread, where it is first resolved (the main window's start).
        services.AddSingleton<IUiDispatcher>(_ => new UiDispatcher(DispatcherQueue.GetForCurrentThread()));
        services.AddSingleton<IDialogFactory, DialogFactory>();
        services.AddSingleton<IPasswordAccountDialogFactory>(sp => sp.GetRequiredService<IDialogFactory>());

        // One flow holds the one-authentication-at-a-time state for all three roles.
        services.AddSingleton<HwVaultAuthenticationFlow>();
        services.AddSingleton<IHwVaultAuthenticationFlow>(sp => sp.GetRequiredService<HwVaultAuthenticationFlow>());
        services.AddSingleton<IHwVaultReauthenticationFlow>(sp => sp.GetRequiredService<HwVaultAuthenticationFlow>());
        services.AddSingleton<IHwVaultAuthenticationProgress>(sp => sp.GetRequiredService<HwVaultAuthenticationFlow>());
        services.AddSingleton<IHwVaultWipeFlow, HwVaultWipeFlow>();
        services.AddSingleton<IHwVaultFirmwareUpdateFlow, HwVaultFirmwareUpdateFlow>();
        services.AddSingleton<IRangingDongleFlow, RangingDongleFlow>();
        services.AddSingleton<IHwVaultServerWipeListener, HwVaultServerWipeListener>();
        services.AddSingleton<IHwVaultBindingPromptListener, HwVaultBindingPromptListener>();
        services.AddSingleton<IHwVaultBindingResetListener, HwVaultBindingResetListener>();
        services.AddSingleton<IHwVaultPinDialogRequestListener, HwVaultPinDialogRequestListener>();
        // The overlays the hotkeys open next to the last focused input field of another app.
        services.AddSingleton<InputCache>();
        services.AddSingleton<IInputCache>(sp => sp.GetRequiredService<InputCache>());
        services.AddSingleton<IAccountPicker, OverlayWindowAccountPicker>();
        services.AddSingleton<IPasswordInputProvider, OverlayWindowPasswordInput>();

        services.AddTransient<ShellPage>();
        services.AddTransient<ShellViewModel>();
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        GetService<ILogger<App>>().LogError(e.Exception, "Unhandled exception");
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        base.OnLaunched(args);

        // Created hidden; it shows itself on ShowActivateMainWindowMessage.
        MainWindow = new Windows.MainWindow();
        MainWindow.Content = GetService<ShellPage>();

        await Host.StartAsync();
        await GetService<InputCache>().StartAsync();
        // The service sends the dongle, pairing and radio state once, at the desktop's login.
        GetService<HwVaultViewModel>();
        await StartServicesAsync(Host.Services);
        // The listeners that show dialogs: they subscribe in their constructors or on InitializeAsync.
        await GetService<IHwVaultPinDialogRequestListener>().InitializeAsync();
        GetService<IHwVaultServerWipeListener>();
        GetService<IHwVaultBindingPromptListener>();
        GetService<IHwVaultBindingResetListener>();
        // These wait on the authentication flow's progress, which shows the PIN dialog.
        GetService<IHwVaultPinChangeRequiredNotifier>();
        GetService<IHwVaultAttachedTaskDeliveryFlow>();

        StartupArgumentsHandler.HandleStartupArguments(Environment.GetCommandLineArgs().Skip(1).ToArray());
    }
}
