using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.BLE;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.ClientPipe;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProviderQr;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ipc;
using ServiceLibrary.Implementation.Modules.HwVault.LockScreenHelpers;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.Modules.PowerMonitoring;
using ServiceLibrary.Implementation.Modules.RemoteAuth;
using ServiceLibrary.Implementation.Modules.Server;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.Resources;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Settings.Registry;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.AppMode;
using SolriRio.Common.Localize;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.Settings;

namespace ServiceLibrary.Implementation
{
    /// <summary>
    /// Creates and starts the service's modules, in the order their dependencies need; Build returns
    /// once everything runs on its own.
    /// </summary>
    public sealed class ValvavanServiceBuilder
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<ValvavanServiceBuilder> _logger;

        public ValvavanServiceBuilder(IServiceProvider serviceProvider)
        {
            _services = serviceProvider;
            _logger = serviceProvider.GetRequiredService<ILogger<ValvavanServiceBuilder>>();
        }

        /// <summary>Registry defaults, the data folder, the settings and the service's strings.</summary>
        public void PreBuild()
        {
            RegistryFirmwareReleaseStageSetting.EnsureDefaultValue(_logger);
            RegistryAppModeSetting.EnsureDefaultValue(_services.GetService<RegistryKey>()!, _logger);
            Directory.CreateDirectory(ServiceLibraryExtensions.DataFolder);
            _services.GetRequiredService<ISettingsManager<ServiceSettings>>().LoadSettings();
            _services.GetRequiredService<ISettingsManager<ProximitySettings>>().LoadSettings();
            _services.GetRequiredService<ISettingsManager<PasswordlessAuthSettings>>().LoadSettings();
            _services.GetRequiredService<ISettingsManager<TpmSettings>>().LoadSettings();
            TranslationSource.SetResourceManagers([Strings.ResourceManager]);
        }

        public void Build()
        {
            Start<IServicePropertiesProvider>();
            Start<IConsoleSessionMonitor>();
            Start<IWorkstationLocker>();
            var credentialProvider = Start<CredentialProviderProxy>();
            Start<ICredentialProviderConnectionMonitor>();
            Start<IClientUiProxyManager>();
            Start<ServerCommunicationModule>();
            Start<AuditModule>();
            Start<RemoteAuthModule>();
            Start<VscAuthModule>();
            Start<BleControlModule>();
            Start<CredentialProviderQrModule>();
            // Built before the HwVault pieces, so its catalog hears a vault that connects while they start.
            _services.GetRequiredService<ClientPipeModule>();
            if (_services.GetRequiredService<IAppModeProvider>().IsHwVaultEnabled)
            {
                // The module initializes the orchestrator: its monitors, then the transport arbiter, which starts the vault manager.
                Start<HwVaultModule>();
                Start<HwVaultCommandLinkVisibilityController>();
                Start<IHwVaultFirmwareUpdateService>();
                // Answers the desktop's per-vault RPCs.
                Start<HwVaultIpcRpcService>();
                Start<Modules.HwVault.PresenceHold.PresenceHoldResponder>();
                // Answers the desktop's dongle requests.
                Start<RangingDongleIpcAdapter>();
            }
            // Its pipe opens after the HwVault pieces it reports on, before the desktop can connect.
            Start<ClientPipeModule>().OpenPipe();
            Start<PowerMonitoringModule>().Start();
            Start<Modules.AssemblyVersionLogger.AssemblyVersionLoggerModule>();
            // Last, so every subscriber exists before the logon screen can talk.
            credentialProvider.Start();
            _logger.LogInformation("Credential provider pipe {PipeName} is open.", CredentialProviderProxy.PipeName);
            // The logon screen's pipe closes with the service; the pub/sub pipe goes with the container.
            _services.GetService<IHostApplicationLifetime>()?.ApplicationStopping.Register(credentialProvider.Stop);
        }

        private T Start<T>() where T : notnull
        {
            var module = _services.GetRequiredService<T>();
            _logger.LogInformation("{Module} started.", module.GetType().Name);
            return module;
        }
    }
}
