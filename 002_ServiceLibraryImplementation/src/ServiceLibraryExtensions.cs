using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.BLE;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.ClientPipe;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProviderQr;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using ServiceLibrary.Implementation.Modules.HwVault.Distance;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ipc;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;
using ServiceLibrary.Implementation.Modules.HwVault.LockScreenHelpers;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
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
using ServiceLibrary.Implementation.Settings.Registry;
using ServiceLibrary.Implementation.Utils;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.AppMode;
using SolriRio.Common.HwVault;
using SolriRio.Common.IO;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.QrFactories;
using SolriRio.Common.RegistryUtils;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.BLE.Windows.Peripheral.Helpers;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Valvavan.VscManagement;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Adapters;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Discovery;
using ZALNELIO.SDK.Client.Management;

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
            services.AddSingleton<IServerAddressSetting, RegistryServerAddressSetting>();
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
            services.AddSingleton<IServerHostReadinessProbe, ServerHostReadinessProbe>();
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
            services.AddSingleton<RemoteUnlockQrImageFactory>();
            services.AddSingleton<CredentialProviderQrModule>();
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
            AddHwVault(services);
            // The desktop's pipe; the HwVault pieces it reports on only where the app mode has the vault
            services.AddSingleton(sp => sp.GetRequiredService<IAppModeProvider>().IsHwVaultEnabled
                ? ActivatorUtilities.CreateInstance<ClientPipeModule>(sp)
                : new ClientPipeModule(sp.GetRequiredService<ISettingsManager<ServiceSettings>>(), sp.GetRequiredService<IPubSubPipeServer>(), sp.GetRequiredService<IBluetoothRadioMonitor>(), sp.GetRequiredService<IMetaPubSub>(), sp.GetRequiredService<IServerAddressSetting>(), sp.GetRequiredService<ILogger<ClientPipeModule>>()));
            return services;
        }

        /// <summary>
        /// The hardware vault: reached over Windows Bluetooth, or over the ranging dongle while one is plugged in
        /// (the transport arbiter picks). Seams with two roles take each role by the key <see cref="HwVaultTransport"/> names.
        /// Not written, so the host puts its own there: the Windows Bluetooth watcher (IHwVaultWatcher) and GATT
        /// connection factory (IHwVaultConnectionFactory), keyed WindowsBluetooth; the dongle relay connection factory
        /// (DongleConnectionFactory is out of the build, see the project), keyed Dongle.
        /// </summary>
        private static void AddHwVault(IServiceCollection services)
        {
            const string Windows = nameof(HwVaultTransport.WindowsBluetooth), Dongle = nameof(HwVaultTransport.Dongle);

            // Shared
            services.AddSingleton<AdvertisementIgnoreList>();
            services.AddSingleton<PerHwVaultAsyncGate>();
            services.AddSingleton<HwVaultProfilePayloadReader>();
            services.AddSingleton<IHwVaultConnectPolicy, HwVaultConnectPolicy>();
            services.AddSingleton<IHwVaultHeldFailureStore, HwVaultHeldFailureStore>();
            services.AddSingleton<IHwVaultFirmwareOffers, HwVaultFirmwareOffers>();

            // The ranging dongle: one session host shared by every dongle consumer
            services.AddSingleton<IUsbDeviceEnumerator>(_ => new WindowsUsbDeviceEnumerator());
            services.AddSingleton<IRangingDongleChangeTrigger, WinRtRangingDongleChangeTrigger>();
            services.AddSingleton<IDongleSessionFactory, DongleSessionFactory>();
            services.AddSingleton<IDongleSessionHost, DongleSessionHost>();
            services.AddSingleton<IDonglePairingRecordStore>(sp => new DonglePairingRecordStore(Path.Combine(DataFolder, "dongle_pairings.json"), sp.GetRequiredService<ILogger<DonglePairingRecordStore>>()));
            services.AddSingleton<DongleVaultWatcher>();
            services.AddSingleton<IDongleVaultStatus>(sp => sp.GetRequiredService<DongleVaultWatcher>());
            services.AddKeyedSingleton<IHwVaultWatcher>(Dongle, (sp, _) => sp.GetRequiredService<DongleVaultWatcher>());
            services.AddSingleton<IDongleRangingController, DongleRangingController>();
            services.AddSingleton<IRangingDongleMonitor, RangingDongleMonitor>();
            services.AddSingleton<IDongleLinkGate, DongleLinkGate>();
            services.AddSingleton<IDongleLinkPause, DongleLinkPause>();
            services.AddSingleton<IDonglePairingStateMonitor, DonglePairingStateMonitor>();
            services.AddSingleton<IDongleLinkSupervisor, DongleLinkSupervisor>();
            services.AddSingleton<IDonglePairingService, DonglePairingService>();
            services.AddSingleton<RangingDongleIpcAdapter>();

            // Windows pairings, removed through the desktop or on the dongle
            services.AddSingleton<DesktopWindowsPairingRemover>();
            services.AddSingleton<IWindowsPairingByAddressRemover>(sp => sp.GetRequiredService<DesktopWindowsPairingRemover>());
            services.AddSingleton<DongleWindowsPairingRemover>();

            // The transports, behind the vault manager
            services.AddSingleton(sp => new HwVaultTransportWatcher(sp.GetRequiredKeyedService<IHwVaultWatcher>(Windows), sp.GetRequiredKeyedService<IHwVaultWatcher>(Dongle), sp.GetRequiredService<ILogger<HwVaultTransportWatcher>>()));
            services.AddSingleton<IHwVaultTransportSelection>(sp => sp.GetRequiredService<HwVaultTransportWatcher>());
            services.AddSingleton<IWindowsPairingRemover>(sp => new HwVaultTransportPairingRemover(sp.GetRequiredService<IHwVaultTransportSelection>(), sp.GetRequiredService<DesktopWindowsPairingRemover>(), sp.GetRequiredService<DongleWindowsPairingRemover>()));
            services.AddSingleton<IHwVaultConnectionFactory>(sp => new HwVaultTransportConnectionFactory(sp.GetRequiredService<IHwVaultTransportSelection>(), sp.GetRequiredKeyedService<IHwVaultConnectionFactory>(Windows), sp.GetRequiredKeyedService<IHwVaultConnectionFactory>(Dongle)));
            services.AddKeyedSingleton<IHwVaultDistanceSource>(Windows, (sp, _) => new WindowsBluetoothDistanceSource(sp.GetRequiredService<IHwVaultManager>()));
            services.AddKeyedSingleton<IHwVaultDistanceSource>(Dongle, (sp, _) => new DongleDistanceSource(sp.GetRequiredService<IDongleSessionHost>(), sp.GetRequiredService<IDongleVaultStatus>(), sp.GetRequiredService<IHwVaultManager>()));
            services.AddSingleton<IHwVaultDistanceSource>(sp => new HwVaultTransportDistanceSource(sp.GetRequiredService<IHwVaultTransportSelection>(), sp.GetRequiredKeyedService<IHwVaultDistanceSource>(Windows), sp.GetRequiredKeyedService<IHwVaultDistanceSource>(Dongle)));
            services.AddSingleton<IHwVaultTrustAnchors, PemFileDeviceTrustAnchors>();
            services.AddSingleton<IHwVaultManager>(sp => new HwVaultManager(sp.GetRequiredService<HwVaultTransportWatcher>(), sp.GetRequiredService<IHwVaultConnectionFactory>(), sp.GetRequiredService<IHwVaultTrustAnchors>(), sp.GetRequiredService<ILogger<HwVaultManager>>(), sp.GetRequiredService<IWindowsPairingRemover>(), sp.GetRequiredService<TimeProvider>()));

            // Server side: status reports, owner, tasks, binding, wipe, firmware offers
            services.AddSingleton<IReportVaultStatusProcessor, ReportVaultStatusProcessor>();
            services.AddSingleton<IFetchVaultInfoProcessor, FetchVaultInfoProcessor>();
            services.AddSingleton<IHwVaultBindingCeremony, HwVaultBindingCeremony>();
            services.AddSingleton<IHwVaultPostWipeUnpairer, HwVaultPostWipeUnpairer>();
            services.AddSingleton<IHwVaultServerWipeProcessor, HwVaultServerWipeProcessor>();
            services.AddSingleton<IHwVaultConnectionEnder, HwVaultConnectionEnder>();
            services.AddSingleton<IHwVaultBindingFailureHandler, HwVaultBindingFailureHandler>();
            services.AddSingleton<IHwVaultServerWipeFailureHandler, HwVaultServerWipeFailureHandler>();
            services.AddSingleton<IHwVaultBindingResetGate, HwVaultBindingResetGate>();
            services.AddSingleton<IHwVaultTaskExecutionProcessor, HwVaultTaskExecutionProcessor>();
            services.AddSingleton<IHwVaultTaskDeliveryService, HwVaultTaskDeliveryService>();
            services.AddSingleton<IHwVaultFirmwareAvailabilityProcessor, HwVaultFirmwareAvailabilityProcessor>();
            services.AddSingleton<IHwVaultAttemptFailureReporter, HwVaultAttemptFailureReporter>();

            // PIN, unlock and the connection workflow
            services.AddSingleton<IHwVaultPinPolicy, HwVaultPinPolicy>();
            services.AddSingleton<IHwVaultPinChanger, HwVaultPinChanger>();
            services.AddSingleton<IUserAuthorizationProcessor, UserAuthorizationProcessor>();
            services.AddSingleton<IHwVaultDeviceInitializationProcessor, HwVaultDeviceInitializationProcessor>();
            services.AddSingleton<IHwVaultWorkstationUnlockProcessor, HwVaultWorkstationUnlockProcessor>();
            services.AddSingleton<IHwVaultConnectionWorkflow, HwVaultConnectionWorkflow>();

            // Monitors and processors the orchestrator starts
            services.AddSingleton<IHwVaultLockReportMonitor, HwVaultLockReportMonitor>();
            services.AddSingleton<IHwVaultSessionExpiryMonitor, HwVaultSessionExpiryMonitor>();
            services.AddSingleton<IHwVaultBatteryMonitor, HwVaultBatteryMonitor>();
            services.AddSingleton<IHwVaultButtonGestureMonitor, HwVaultButtonGestureMonitor>();
            services.AddSingleton<IHwVaultProximityLockMonitor, HwVaultProximityLockMonitor>();
            services.AddSingleton<IHwVaultProximityUnlockProcessor, HwVaultProximityUnlockProcessor>();
            services.AddSingleton<IHwVaultManualConnectionProcessor, HwVaultManualConnectionProcessor>();
            services.AddSingleton<IHwVaultTransportModeArbiter, HwVaultTransportModeArbiter>();
            services.AddSingleton<IHwVaultTapProcessor, HwVaultTapProcessor>();

            // The orchestrator, the firmware update it unlocks after, the module and the lock-screen link
            services.AddSingleton<HwVaultConnectionOrchestrator>();
            services.AddSingleton<IHwVaultUnlockTrigger>(sp => sp.GetRequiredService<HwVaultConnectionOrchestrator>());
            services.AddSingleton<IHwVaultDfuDriver, Hk5FwUpdateDfuDriver>();
            services.AddSingleton<IHwVaultFirmwareUpdateService, HwVaultFirmwareUpdateService>();
            services.AddSingleton<HwVaultIpcRpcService>();
            services.AddSingleton<Modules.HwVault.PresenceHold.PresenceHoldResponder>();
            services.AddSingleton<HwVaultModule>();
            services.AddSingleton<HwVaultCommandLinkVisibilityController>();
        }

        private static void AddSettings<T>(IServiceCollection services, string fileName) where T : BaseSettings, new()
            => services.AddSingleton<ISettingsManager<T>>(sp => new SettingsManager<T>(Path.Combine(DataFolder, fileName), sp.GetRequiredService<IFileSerializer>()));
    }
}
