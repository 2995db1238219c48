/*
 * Builds the generic host that the app resolves everything from. CreateHostBuilder roots the host
 * at the app's directory and hands ConfigureServices every service that needs no UI, and
 * App.xaml.cs adds its views before calling Build. Most registrations are singletons, and several
 * concrete types are registered once and then forwarded to their interfaces, so both names resolve
 * to the same instance. GetService is the static lookup for code without constructor injection.
 * After the host starts, StartServicesAsync must run, because the container creates singletons
 * only on first resolve and the connection and listeners need a set order.
 */
using System.Resources;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;
using SolriRio.Common.Localize;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Contracts.Services;
using SolriRio.Core.Services;
using SolriRio.Hotkeys;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Interop;
using SolriRio.Models;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Modules.HwVaultBattery;
using SolriRio.Modules.HwVaultServerSync;
using SolriRio.Modules.HwVaultUnpair;
using SolriRio.Modules.HwVaultTaskDelivery;
using SolriRio.Modules.MobileAuthenticatorsMonitor;
using SolriRio.Modules.PresenceHold;
using SolriRio.Modules.ServiceSettingsObserver;
using SolriRio.Modules.Subroutines;
using SolriRio.Modules.VscLogon;
using SolriRio.Modules.WorkstationRequests;
using SolriRio.Services;
using SolriRio.UserActions;
using SolriRio.ViewModels;
using SolriRio.ViewModels.Controls;
using SolriRio.ViewModels.PasswordManager;

namespace SolriRio;

/// <summary>
/// The app's host and the services it registers; the XAML half of App (App.xaml.cs) adds the
/// windows, pages and dialogs and starts them.
/// </summary>
public partial class App
{
    /// <summary>The pipe the service's client pipe module listens on.</summary>
    internal const string ServicePipeName = "SolriRioServicePipe";

    /// <summary>
    /// Assigned once in the App constructor from CreateHostBuilder plus ConfigureViews. Until then
    /// it is null despite the null! initializer, so GetService cannot be called any earlier.
    /// </summary>
    public static IHost Host { get; private set; } = null!;

    /// <summary>Null until the app is launched.</summary>
    public static Window? MainWindow { get; internal set; }

    /// <summary>The element MainWindow draws as its title bar.</summary>
    public static UIElement? AppTitlebar { get; set; }

    /// <summary>
    /// Used by App.xaml.cs and other static call sites. An unregistered type throws
    /// ArgumentException here, where GetRequiredService would throw InvalidOperationException.
    /// </summary>
    public static T GetService<T>()
        where T : class
    {
        // The container's GetService returns null for an unregistered type, which fails the
        // pattern. A registered type comes back already typed as T.
        if (Host.Services.GetService(typeof(T)) is not T service)
        {
            throw new ArgumentException($"{typeof(T)} needs to be registered in ConfigureServices within App.Services.cs.");
        }

        return service;
    }

    /// <summary>The host with every service that needs no window, page or dialog (App.xaml.cs adds those).</summary>
    internal static IHostBuilder CreateHostBuilder()
    {
        // CreateDefaultBuilder reads appsettings.json from the content root. Pinning the root to
        // AppContext.BaseDirectory makes configuration load from the app's folder whatever the
        // working directory is.
        return Microsoft.Extensions.Hosting.Host
            .CreateDefaultBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices(ConfigureServices);
    }

    /// <summary>
    /// Runs while the host is being built, so nothing here may resolve a service. These lines only
    /// describe how each service is created on its first request.
    /// </summary>
    private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        // Set before any service is resolved, so that strings looked up through TranslationSource
        // (see Localize) come from the SolriRio.Resources.Strings resources embedded in this
        // assembly.
        TranslationSource.SetResourceManagers([new ResourceManager("SolriRio.Resources.Strings", typeof(App).Assembly)]);

        // Lets services depend on TimeProvider, with the real system clock as the registered one.
        services.AddSingleton(TimeProvider.System);

        // The service connection
        services.AddSingleton(_ => new PubSubPipeClient(ServicePipeName));
        // Forwards the interface to the single PubSubPipeClient. A plain
        // AddSingleton<IPubSubPipeClient, PubSubPipeClient> would instead create a second,
        // separate client.
        services.AddSingleton<IPubSubPipeClient>(sp => sp.GetRequiredService<PubSubPipeClient>());
        // IMetaPubSub resolves to the pipe client's own MetaPubSub, so anything that takes
        // IMetaPubSub uses the same bus object the client holds.
        services.AddSingleton<IMetaPubSub>(sp => sp.GetRequiredService<PubSubPipeClient>().MetaPubSub);
        services.AddSingleton<IHwVaultRegistry, HwVaultRegistry>();
        services.AddSingleton<IValvavanServiceChannel, ValvavanServiceChannel>();
        services.AddSingleton<IServiceProxy, PipeServiceProxy>();
        // Registered only under its concrete type and built from the shared pipe client, so
        // consumers must ask for HwVaultIpcRpcPendingOperations itself.
        services.AddSingleton<HwVaultIpcRpcPendingOperations>(sp => new HwVaultIpcRpcPendingOperations(sp.GetRequiredService<IPubSubPipeClient>()));
        services.AddSingleton<IHwVaultSessionClientFactory, HwVaultSessionClientFactory>();
        services.AddSingleton<IServiceHwVaultsManager, ServiceHwVaultsManager>();
        services.AddSingleton<IHwVaultSessionAccessor, HwVaultSessionAccessor>();
        services.AddSingleton<IHwVaultNotificationTitle, HwVaultNotificationTitle>();
        services.AddSingleton<IHwVaultDisplayCatalog, HwVaultPairedRoster>();

        // Services
        services.AddSingleton<IWorkstationHelper, WorkstationHelper>();
        services.AddSingleton<IProcessTokenIntegrity, ProcessTokenIntegrity>();
        services.AddSingleton<IToastCallRunner, ToastCallRunner>();
        services.AddSingleton<NotificationsService>();
        // Same forwarding pattern: NotificationsService and INotificationsService are one
        // instance, created by whichever of the two is resolved first.
        services.AddSingleton<INotificationsService>(sp => sp.GetRequiredService<NotificationsService>());
        services.AddSingleton<WorkstationLockState>();
        // Forwarded the same way, so the concrete WorkstationLockState and its interface share one
        // instance.
        services.AddSingleton<IWorkstationLockState>(sp => sp.GetRequiredService<WorkstationLockState>());
        services.AddSingleton<IServiceSettingsObserver, ServiceSettingsObserver>();
        // Binds the LocalSettingsOptions section of the host configuration to the options for that
        // type. A missing section leaves the options at their defaults.
        services.Configure<LocalSettingsOptions>(context.Configuration.GetSection(nameof(LocalSettingsOptions)));
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<ILocalSettingsService, LocalSettingsService>();
        services.AddSingleton<IAppRelauncher, AppRelauncher>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IPasswordSuggestionGenerator, PasswordSuggestionGenerator>();
        services.AddSingleton<IOtpQrScanService, ScreenOtpQrScanService>();
        services.AddSingleton<IOpenWindowBindingSuggestionRefresher, OpenWindowBindingSuggestionRefresher>();
        services.AddSingleton<IWindowsEnvironment, WindowsEnvironment>();
        services.AddSingleton<IAdLogonPasswordChanger, AdLogonPasswordChanger>();

        // Flows and listeners
        services.AddSingleton<IWorkstationRequestListener, WorkstationRequestListener>();
        // Keeps the pending Entra ID request between the CSR and the install.
        services.AddSingleton<IVscLogonCertEnroller, VscLogonCertEnroller>();
        services.AddSingleton<IHwVaultReauthentication, HwVaultReauthentication>();
        services.AddSingleton<IHwVaultPinChangeRequiredNotifier, HwVaultPinChangeRequiredNotifier>();
        services.AddSingleton<IHwVaultAttachedTaskDeliveryFlow, HwVaultAttachedTaskDeliveryFlow>();
        // Registered by its concrete type only, and StartServicesAsync resolves it by that type.
        services.AddSingleton<PresenceHoldIdleResetter>();
        services.AddSingleton<IHwVaultBatteryWarningFlow, HwVaultBatteryWarningFlow>();
        services.AddSingleton<IHwVaultServerSyncFlow, HwVaultServerSyncFlow>();
        services.AddSingleton<IWindowsDevicePairing, WinRtWindowsDevicePairing>();
        services.AddSingleton<IHwVaultUnpairRequestListener, HwVaultUnpairRequestListener>();
        services.AddSingleton<IPresenceHoldServiceClient, PipePresenceHoldServiceClient>();
        // Transient, so each resolution gets a new subroutine instance.
        services.AddTransient<ShowMainWindowAfterStartupSubroutine>();

        // View models
        services.AddSingleton<ServiceRequiredMessageControlViewModel>();
        services.AddSingleton<HwVaultViewModel>();
        services.AddSingleton<IMobileAuthenticatorsMonitor, MobileAuthenticatorsMonitor>();
        // Transient, so every resolution returns a new view model, unlike the singleton view
        // models around it.
        services.AddTransient<MobileAuthenticatorViewModel>();

        // Transient as well, so each resolution starts from a new dialog view model.
        services.AddTransient<PasswordAccountDialogViewModel>();
        services.AddSingleton<PasswordManagerViewModel>();

        // The password manager and its user actions
        services.AddSingleton<IHwVaultPasswordManagerStore, HwVaultPasswordManagerStore>();
        services.AddSingleton<IPasswordAccountDialogPresenter, PasswordAccountDialogPresenter>();
        services.AddSingleton<ICredentialUserSettings, CredentialUserSettings>();
        services.AddSingleton<ILoginFormatter, LoginFormatter>();
        services.AddSingleton<IForegroundAppInfoProvider, ForegroundAppInfoProvider>();
        services.AddSingleton<IForegroundWindow, ForegroundWindow>();
        services.AddSingleton<IAccountMatcher, AccountMatcher>();
        services.AddSingleton<ICredentialOrchestrator, CredentialOrchestrator>();
        services.AddSingleton<IAddAccountOrchestrator, AddAccountOrchestrator>();
        services.AddSingleton<IUserActionRouter, UserActionRouter>();
        services.AddSingleton<IHotkeySettingsProvider, HotkeySettingsProvider>();
        services.AddSingleton<GlobalHotkeySource>();
        // Forwards the registration interface to the single GlobalHotkeySource, so both names
        // share one instance.
        services.AddSingleton<IGlobalHotkeyRegistration>(sp => sp.GetRequiredService<GlobalHotkeySource>());
    }

    /// <summary>
    /// Connects to the service and starts the listeners that work from their start; the ones
    /// that work from their constructor are resolved here.
    /// </summary>
    internal static async Task StartServicesAsync(IServiceProvider services)
    {
        // Subscribed before the connection, so the settings the service announces at the login reach it.
        await services.GetRequiredService<IServiceSettingsObserver>().InitializeAsync();
        // Each listener below starts only after this connection step has completed, because every
        // call is awaited in turn.
        await services.GetRequiredService<IServiceProxy>().InitializeAsync();
        await services.GetRequiredService<IHwVaultUnpairRequestListener>().InitializeAsync();
        await services.GetRequiredService<INotificationsService>().InitializeAsync();
        await services.GetRequiredService<IWorkstationRequestListener>().InitializeAsync();
        await services.GetRequiredService<IVscLogonCertEnroller>().InitializeAsync();
        // Resolved and then discarded. Resolving the singleton builds it, its constructor does its
        // work, and the container keeps the instance alive.
        services.GetRequiredService<IHwVaultBatteryWarningFlow>();
        // Same as the line above for the idle resetter, which is resolved by its concrete type.
        services.GetRequiredService<PresenceHoldIdleResetter>();
    }
}
