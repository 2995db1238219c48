using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.BLE;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.PowerMonitoring;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;
using ServiceLibrary.Implementation.Modules.RemoteAuth;
using ServiceLibrary.Implementation.Modules.Server;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Utils;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.AppMode;
using SolriRio.Common.IO;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.RegistryUtils;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.BLE.Windows.Peripheral.Helpers;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Valvavan.VscManagement;

namespace ServiceLibrary.Implementation
{
    public static class ServiceLibraryExtensions
    {
        /// <summary>The service's data: settings files, audit events waiting to be sent, offline logon data.</summary>
        public static string DataFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolriRio");

        /// <summary>
        /// Registers the service library: its infrastructure, the Windows implementations of the host
        /// seams, and every module, each created once, in the order <see cref="ValvavanServiceBuilder"/>
        /// asks for them.
        /// </summary>
        public static IServiceCollection AddServiceLibrary(this IServiceCollection services)
        {
            // Infrastructure
            services.TryAddSingleton(TimeProvider.System);
            services.AddSingleton<IMetaPubSub, MetaPubSub>();
            services.AddSingleton<IPubSubPipeServer>(sp => new PubSubPipeServer(sp.GetRequiredService<IMetaPubSub>()));
            services.AddSingleton<IFileSerializer, JsonFileSerializer>();
            // The machine-wide key the service keeps its values under; none where there is no registry.
            services.AddSingleton(_ => OperatingSystem.IsWindows()
                ? ApplicationRegistryRoot.GetRootRegistryKey(writable: true) ?? ApplicationRegistryRoot.CreateRootRegistryKey()
                : null!);
            services.AddSingleton<IWorkstationIdProvider>(sp => new WorkstationIdProvider(sp.GetRequiredService<RegistryKey>(), sp.GetRequiredService<ILogger<WorkstationIdProvider>>()));
            services.AddSingleton<IWorkstationInfoProvider, WorkstationInfoProvider>();
            services.AddSingleton<IAppModeProvider>(sp => new AppModeProvider(sp.GetRequiredService<RegistryKey>()));
            AddSettings<ServiceSettings>(services, "ServiceSettings.json");
            AddSettings<ProximitySettings>(services, "ProximitySettings.json");
            AddSettings<PasswordlessAuthSettings>(services, "PasswordlessAuthSettings.json");
            AddSettings<TpmSettings>(services, "TpmSettings.json");
            services.AddSingleton<ServicePropertiesContainer>();
            services.AddSingleton<IObservableServiceProperties>(sp => sp.GetRequiredService<ServicePropertiesContainer>());
            services.AddSingleton<IServiceProperties>(sp => sp.GetRequiredService<ServicePropertiesContainer>());
            services.AddSingleton<IServicePropertiesProvider, ServicePropertiesProvider>();

            // Host seams (Windows)
            services.AddSingleton<IWorkstationHelper, WorkstationHelper>();
            services.AddSingleton<SessionSwitchMonitor>();
            services.AddSingleton<ISessionSwitchMonitor>(sp => sp.GetRequiredService<SessionSwitchMonitor>());
            services.AddSingleton<ISessionSwitchNotifier>(sp => sp.GetRequiredService<SessionSwitchMonitor>());
            services.AddSingleton<IAuthCertificateProvider>(sp => new AuthCertificateProvider(sp.GetRequiredService<RegistryKey>()));
            services.AddSingleton<IPrimaryKeyHandleStore, RegistryPrimaryKeyHandleStore>();
            services.AddSingleton<IVscManager, VscManager>();
            services.AddSingleton<IKernelPowerEventSource, KernelPowerEventSource>();
            services.AddSingleton<IPowerEventPublisher, PowerEventPublisher>();

            // Sessions, the logon screen and the prompts
            services.AddSingleton<IConsoleSessionMonitor, ConsoleSessionMonitor>();
            services.AddSingleton<IWorkstationLocker, WorkstationLocker>();
            services.AddSingleton<CredentialProviderProxy>();
            services.AddSingleton<IWorkstationUnlocker>(sp => sp.GetRequiredService<CredentialProviderProxy>());
            services.AddSingleton<ICredentialProviderConnectionMonitor, CredentialProviderConnectionMonitor>();
            services.AddSingleton<IClientUiOutboundChannel, CredentialProviderClientUiChannel>();
            services.AddSingleton<IClientUiOutboundChannel, DesktopClientUiPubSubChannel>();
            services.AddSingleton<IClientUiProxyManager, ClientUiProxyManager>();
            services.AddSingleton<IScreenActivator, MetaPubSubScreenActivator>();
            services.AddSingleton<MobileLogonCurtainLifter>();

            // The management server
            services.AddSingleton<ServerAddressProvider>();
            services.AddSingleton<IServerAddressProvider>(sp => sp.GetRequiredService<ServerAddressProvider>());
            services.AddSingleton<IWebApiClient, WebApiClient>();
            services.AddSingleton<IAuthTokenProvider, AuthTokenProvider>();
            services.AddSingleton<IServerMessagesHandler, ServerMessagesHandler>();
            services.AddSingleton<ISignalRConnection, SignalRConnection>();
            services.AddSingleton<IMessagesSender, MessagesSender>();
            services.AddSingleton<ServerCommunicationModule>();

            // Audit, remote and passwordless logon, power
            services.AddSingleton<SessionUserCache>();
            services.AddSingleton<IWorkstationActionCauseProvider>(sp => new WorkstationActionCauseProvider(sp.GetRequiredService<TimeProvider>()));
            services.AddSingleton<IEventFactory, EventFactory>();
            services.AddSingleton<IEventStore>(sp => new EventStore(Path.Combine(DataFolder, "Events"), sp.GetRequiredService<IFileSerializer>(), sp.GetRequiredService<ILogger<EventStore>>()));
            services.AddSingleton<IEventSender, EventSender>();
            services.AddSingleton<AuditModule>();
            services.AddSingleton<RemoteAuthModule>();
            services.AddSingleton(_ => new VscAuthModuleConfiguration { OfflineDataStoragePath = Path.Combine(DataFolder, "OfflineAuth") });
            services.AddSingleton<VscAuthModule>();
            services.AddSingleton<IBluetoothRadioMonitor, BluetoothRadioMonitor>();
            services.AddSingleton<IBleManager, BleManager>();
            services.AddSingleton<IMobileProximityLockMonitor, MobileProximityLockMonitor>();
            services.AddSingleton<WorkstationUnlockedMethodMonitor>();
            services.AddSingleton<IBleCommandProcessor, BleCommandProcessor>();
            services.AddSingleton<BleControlModule>();
            services.AddSingleton<IPowerTransitionCoordinator, PowerTransitionCoordinator>();
            services.AddSingleton<PowerMonitoringModule>();
            services.AddSingleton<Modules.AssemblyVersionLogger.AssemblyVersionLoggerModule>();
            return services;
        }

        private static void AddSettings<T>(IServiceCollection services, string fileName) where T : BaseSettings, new()
            => services.AddSingleton<ISettingsManager<T>>(sp => new SettingsManager<T>(Path.Combine(DataFolder, fileName), sp.GetRequiredService<IFileSerializer>()));
    }
}
