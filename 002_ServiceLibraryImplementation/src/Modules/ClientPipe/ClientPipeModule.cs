// File: Modules/ClientPipe/ClientPipeModule.cs

using Valvavan.BLE.Windows.Helpers;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.RegistryUtils;
using SolriRio.Common.Settings;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.DeviceStatus;
using ZALNELIO.SDK.Client.Discovery;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Settings.Messages;
using ServiceLibrary.Implementation.Settings.Registry;
using ServiceLibrary.Implementation.Tasks;
using ServiceLibrary.Implementation.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils;

namespace ServiceLibrary.Implementation.Modules.ClientPipe
{
    /// <summary>
    /// Publishes service-side state to clients over a named PubSub pipe: login, settings changes
    /// and explicit refresh requests all republish the server settings, the hardware-vault device
    /// catalog, the Bluetooth radio state and the ranging-dongle state. The catalog is an
    /// in-process mirror of vault devices keyed case-insensitively by Windows device id, with a
    /// second map of live device sessions; both are read and written only under _hwVaultSync.
    /// Device events from the vault manager, the orchestrator, the dongle status and the
    /// held-failure store each build a fresh dto under the lock, store it in place of the old one,
    /// and then publish outside the lock without awaiting. Pairing changes reconcile the catalog by
    /// pruning unpaired unconnected entries and seeding newly paired ones. The vault collaborators
    /// are optional, and each path that uses them returns early or falls back to a default when
    /// they are null.
    /// </summary>
    class ClientPipeModule
    {
        // DI dependencies
        readonly ISettingsManager<ServiceSettings> _serviceSettingsManager;
        readonly IPubSubPipeServer _pubSubPipeServer;
        readonly IServerAddressSetting _serverAddressSetting;
        readonly IMetaPubSub _metaPubSub;
        /// <summary>
        /// Optional collaborators. With no vault manager, seeding and pruning return early and no
        /// connect or disconnect events are hooked, so the catalog stays empty.
        /// </summary>
        readonly IHwVaultManager? _hwVaultManager;
        readonly HwVaultConnectionOrchestrator? _hwVaultOrchestrator;
        readonly IBluetoothRadioMonitor _bluetoothRadioMonitor;
        readonly IHwVaultPinPolicy? _hwVaultPinPolicy;
        readonly IRangingDongleMonitor? _rangingDongleMonitor;
        readonly IDongleVaultStatus? _dongleVaultStatus;
        readonly IHwVaultHeldFailureStore? _hwVaultHeldFailures;
        readonly ILogger<ClientPipeModule> _logger;

        /// <summary>
        /// Set by the first OpenPipe call and never reset here, so any later call only logs a
        /// warning.
        /// </summary>
        bool _isPipeOpen;

        // Service-process mirror of the pooled devices. All reads and writes are guarded by _hwVaultSync.
        readonly object _hwVaultSync = new object();
        /// <summary>
        /// Entries are never mutated in place: every handler stores a newly built dto, and the
        /// case-insensitive comparer lets ids that differ only in case address the same entry.
        /// </summary>
        readonly Dictionary<string, HwVaultDeviceDto> _hwVaultDevicesById =
            new Dictionary<string, HwVaultDeviceDto>(StringComparer.OrdinalIgnoreCase);
        // Live sessions, used for unsubscribing from auth changes and resolving the live device later
        // (we don't store a device reference in the dto).
        readonly Dictionary<string, IHwVaultDevice> _hwVaultSessionsById =
            new Dictionary<string, IHwVaultDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All event and message subscriptions are made here, so handlers can run before OpenPipe
        /// is called; the optional sources are hooked only when they are supplied.
        /// </summary>
        public ClientPipeModule(ISettingsManager<ServiceSettings> serviceSettingsManager,
                                IPubSubPipeServer pubSubPipeServer,
                                IBluetoothRadioMonitor bluetoothRadioMonitor,
                                IMetaPubSub metaPubSub,
                                IServerAddressSetting serverAddressSetting,
                                ILogger<ClientPipeModule> logger,
                                IHwVaultManager? hwVaultManager = null,
                                HwVaultConnectionOrchestrator? hwVaultOrchestrator = null,
                                IHwVaultPinPolicy? hwVaultPinPolicy = null,
                                IRangingDongleMonitor? rangingDongleMonitor = null,
                                IDongleVaultStatus? dongleVaultStatus = null,
                                IHwVaultHeldFailureStore? hwVaultHeldFailures = null)
        {
            _serviceSettingsManager = serviceSettingsManager;
            _pubSubPipeServer = pubSubPipeServer;
            _serverAddressSetting = serverAddressSetting;
            _hwVaultManager = hwVaultManager;
            _hwVaultOrchestrator = hwVaultOrchestrator;
            _bluetoothRadioMonitor = bluetoothRadioMonitor;
            _hwVaultPinPolicy = hwVaultPinPolicy;
            _rangingDongleMonitor = rangingDongleMonitor;
            _dongleVaultStatus = dongleVaultStatus;
            _hwVaultHeldFailures = hwVaultHeldFailures;
            _metaPubSub = metaPubSub;
            _logger = logger;

            // Any settings change triggers the full refresh, so the catalog and radio state are
            // republished along with the settings message.
            _serviceSettingsManager.SettingsChanged += ServiceSettingsManager_SettingsChanged;

            // Subscribe to PubSub messages and register a method with error handling and optional filtering
            _metaPubSub.Subscribe<LoginClientRequestMessage>(
                MetaPubSubUtils.GetSafeHandler<LoginClientRequestMessage>(OnClientLogin, logger));
            _metaPubSub.Subscribe<UpdateLanguagePropertiesMessage>(
                MetaPubSubUtils.GetSafeHandler<UpdateLanguagePropertiesMessage>(SaveLanguageToRegistry, logger));
            _metaPubSub.Subscribe<RefreshServiceInfoMessage>(
                MetaPubSubUtils.GetSafeHandler<RefreshServiceInfoMessage>(OnRefreshServiceInfo, logger));
            _metaPubSub.Subscribe<HwVaultFirmwareAvailabilityChangedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareAvailabilityChangedMessage>(
                    OnHwVaultFirmwareAvailabilityChanged, logger));

            // Connect, disconnecting and disconnected events drive the live-session map that the
            // other handlers consult for battery, incompatibility and auth data.
            if (_hwVaultManager != null)
            {
                _hwVaultManager.PairedVaultsChanged += OnPairedVaultsChanged;
                _hwVaultManager.ClientConnected += OnHwVaultClientConnected;
                _hwVaultManager.ClientDisconnecting += OnHwVaultClientDisconnecting;
                _hwVaultManager.ClientDisconnected += OnHwVaultClientDisconnected;
            }

            if (_hwVaultOrchestrator != null)
            {
                _hwVaultOrchestrator.DeviceFinishedMainFlow += OnHwVaultDeviceFinishedMainFlow;
                _hwVaultOrchestrator.MainFlowRunStateChanged += OnHwVaultMainFlowRunStateChanged;
            }

            _bluetoothRadioMonitor.StateChanged += OnBluetoothRadioStateChanged;

            if (_rangingDongleMonitor != null)
            {
                _rangingDongleMonitor.StatusChanged += OnRangingDongleStatusChanged;
            }

            if (_dongleVaultStatus != null)
            {
                _dongleVaultStatus.Changed += OnDongleVaultStatusChanged;
            }

            if (_hwVaultHeldFailures != null)
            {
                _hwVaultHeldFailures.Changed += OnHwVaultHeldFailureChanged;
            }
        }

        public void OpenPipe()
        {
            var pipeName = "SolriRioServicePipe";
            // Repeated calls return here, so the pipe server is initialized at most once per
            // instance.
            if (_isPipeOpen)
            {
                _logger.LogWarning("Client pipe {PipeName} is already open.", pipeName);
                return;
            }
            _isPipeOpen = true;

            _logger.LogInformation("Client pipe {PipeName} opening.", pipeName);

            PubSubPipeServerUtils.InitializePubSubServer(_pubSubPipeServer, pipeName, _logger);
        }

        async Task OnClientLogin(LoginClientRequestMessage arg)
        {
            _logger.LogInformation("Service client login");

            // A null or empty tag leaves the process culture unchanged; a tag the CultureInfo
            // constructor does not recognize throws before the refresh below runs.
            if (!string.IsNullOrEmpty(arg.LanguageTag))
            {
                var culture = new CultureInfo(arg.LanguageTag);
                new SetProcessCultureProc().Run(culture);
            }

            // A client that logs in receives the full current state at once instead of waiting for
            // the next change event.
            await RefreshServiceInfo();
        }

        /// <summary>
        /// The settings event is synchronous, so in this async void handler the event raiser does
        /// not wait for the publishes to finish.
        /// </summary>
        async void ServiceSettingsManager_SettingsChanged(object? sender, SettingsChangedEventArgs<ServiceSettings> e)
        {
            await RefreshServiceInfo();
        }

        async Task OnRefreshServiceInfo(RefreshServiceInfoMessage arg)
        {
            await RefreshServiceInfo();
        }

        async Task RefreshServiceInfo()
        {
            // Because of null parameter, messages will be published without logging.
            await _metaPubSub.SafePublish(new ServiceSettingsChangedMessage(
                _serverAddressSetting.GetServerAddress(_logger),
                _serviceSettingsManager.Settings.AutomaticallyCheckForUpdates),
                logger: null);

            // The catalog is reconciled against the current paired list before the snapshot is
            // taken, so the published collection already reflects pairing changes made while no
            // client was listening.
            PruneUnpairedHwVaults();
            SeedPairedHwVaults();
            await PublishHwVaultDevicesCollectionAsync();
            // Radio and dongle states are published even when they have not changed, so a
            // refreshed client does not miss them.
            await PublishBluetoothRadioStateAsync();
            await PublishRangingDongleStateAsync();
        }

        void OnRangingDongleStatusChanged(object? sender, RangingDongleStatus status)
        {
            // The returned task is discarded, so the monitor's event thread does not wait for
            // delivery.
            _ = _metaPubSub.SafePublish(status.ToMessage(), _logger);
        }

        async Task PublishRangingDongleStateAsync()
        {
            // Without a dongle monitor no ranging-dongle state is ever published on refresh.
            if (_rangingDongleMonitor == null)
                return;

            await _metaPubSub.SafePublish(_rangingDongleMonitor.Current.ToMessage(), _logger);
        }

        void OnDongleVaultStatusChanged(object? sender, EventArgs e)
        {
            // Refresh every unconnected device whose bond-loss flag no longer matches the dongle status,
            // then republish the whole collection.
            bool anyChanged = false;
            lock (_hwVaultSync)
            {
                // Devices with a live session are excluded because the rebuild marks an entry as
                // disconnected. The ids are copied with ToArray before the loop because the
                // rebuild replaces dictionary values, which would break an open enumeration.
                // Example: an unconnected vault stored with IsBondLost false, whose status now
                // reports a lost bond, is rebuilt with true and triggers one collection publish.
                foreach (var deviceId in _hwVaultDevicesById.Values
                    .Where(d => !_hwVaultSessionsById.ContainsKey(d.DeviceId) && d.IsBondLost != IsBondLost(d.DeviceId))
                    .Select(d => d.DeviceId)
                    .ToArray())
                {
                    // The rebuild returns null only for an id missing from the catalog, which
                    // cannot happen for ids taken from it, so any matched device sets anyChanged.
                    anyChanged |= TryUpdateDisconnectedDeviceUnsafe(deviceId) != null;
                }
            }

            // When no stored flag differs from the dongle status, nothing is published.
            if (anyChanged)
                _ = PublishHwVaultDevicesCollectionAsync();
        }

        bool IsBondLost(string windowsDeviceId)
        {
            // With no dongle status source, every device is reported as not bond-lost.
            return _dongleVaultStatus?.IsBondLost(windowsDeviceId) ?? false;
        }

        void OnBluetoothRadioStateChanged(object? sender, BluetoothRadioStateChangedEventArgs e)
        {
            _ = _metaPubSub.SafePublish(new BluetoothRadioStateChangedMessage(e.IsOn), _logger);
        }

        async Task PublishBluetoothRadioStateAsync()
        {
            await _metaPubSub.SafePublish(
                new BluetoothRadioStateChangedMessage(_bluetoothRadioMonitor.IsRadioPoweredOn), _logger);
        }

        Task SaveLanguageToRegistry(UpdateLanguagePropertiesMessage msg)
        {
            // The root key is opened writable; if it cannot be found the handler throws and no
            // value is written.
            RegistryKey? rootKey = ApplicationRegistryRoot.GetRootRegistryKey(true)
                ?? throw new KeyNotFoundException($"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");
            // The tag is stored under the "culture" value of the application root key; the handler
            // does no other work and completes synchronously.
            rootKey.SetValue("culture", msg.LanguageTag);
            return Task.CompletedTask;
        }

        void OnPairedVaultsChanged(object? sender, EventArgs e)
        {
            // Same reconcile order as the refresh path, followed by one collection publish
            // covering both steps.
            PruneUnpairedHwVaults();
            SeedPairedHwVaults();
            // Publish explicitly after pruning and seeding.
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        // Resolves the vault id for a Windows device id, falling back to one derived from the device id alone.
        string VaultId(string windowsDeviceId)
        {
            // Used in this class only to label log entries for devices whose stored dto cannot
            // supply an id.
            return (_hwVaultManager?.GetVaultId(windowsDeviceId)
                ?? HwVaultId.From(null, null, windowsDeviceId))!;
        }

        void PruneUnpairedHwVaults()
        {
            if (_hwVaultManager == null)
                return;

            // Built with the same case-insensitive comparer as the catalog so membership tests
            // agree with the dictionary keys.
            var paired = _hwVaultManager.PairedVaults
                .Select(v => v.WindowsDeviceId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            string[] removedIds;
            // Example: catalog {A connected, B, C} with paired list {C} removes only B; A stays
            // until it disconnects, and the next prune after that removes it.
            lock (_hwVaultSync)
            {
                // Only devices without a live session are stale.
                // A connected device stays until it disconnects.
                removedIds = _hwVaultDevicesById.Keys
                    .Where(id => !paired.Contains(id) && !_hwVaultSessionsById.ContainsKey(id))
                    .ToArray();

                foreach (var id in removedIds)
                {
                    _hwVaultDevicesById.Remove(id, out var removed);
                    // The removed dto supplies the id for the log entry; VaultId is the fallback
                    // when it yields none.
                    _logger.LogInformation("{HwVault} is no longer paired; removed from the client catalog.",
                        removed?.ToVaultId() ?? VaultId(id));
                }
            }

            // The held failure persists independently of the device record, so a vault that was removed while
            // held would otherwise keep it indefinitely.
            foreach (var id in removedIds)
            {
                // Done after the lock is released, once per removed id; with no held-failure store
                // this does nothing.
                _hwVaultHeldFailures?.Clear(id);
            }
        }

        void OnHwVaultHeldFailureChanged(object? sender, string windowsDeviceId)
        {
            HwVaultDeviceDto? dto;
            lock (_hwVaultSync)
            {
                // Only a lookup is done under the lock; the stored dto is republished unchanged,
                // and the publish helpers attach the current held failure to a copy.
                _hwVaultDevicesById.TryGetValue(windowsDeviceId, out dto);
            }

            // A held failure for a device that is not in the catalog is not published.
            if (dto == null)
                return;

            // No device transition accompanies a held failure, so its announcement must carry the state itself.
            _ = PublishHwVaultDeviceConnectionStateChangedAsync(dto);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void SeedPairedHwVaults()
        {
            if (_hwVaultManager == null)
                return;

            // Read before taking the lock, so the manager's paired list is not read while
            // _hwVaultSync is held.
            var pairedVaults = _hwVaultManager.PairedVaults;

            lock (_hwVaultSync)
            {
                foreach (var vault in pairedVaults)
                {
                    // Existing entries are left untouched, so a connected device's live data is
                    // never replaced by this disconnected placeholder.
                    if (!_hwVaultDevicesById.ContainsKey(vault.WindowsDeviceId))
                    {
                        var vaultId = HwVaultId.From(vault.DeviceName, vault.BluetoothAddress, vault.WindowsDeviceId);
                        // Only a dongle pairing carries ownership and hardware facts — applied from the record,
                        // not from a connection that has not happened.
                        var record = _dongleVaultStatus?.RecordFor(vault.WindowsDeviceId);
                        // Serial number and firmware come from the dongle record when there is
                        // one; without a record both are null and IsFromPairingRecord is false.
                        _hwVaultDevicesById[vault.WindowsDeviceId] = new HwVaultDeviceDto
                        {
                            DeviceId = vault.WindowsDeviceId,
                            DeviceName = vault.DeviceName,
                            Id = vaultId,
                            IsConnected = false,
                            IsBondLost = IsBondLost(vault.WindowsDeviceId),
                            SerialNumber = record?.VaultSerialNumber,
                            FirmwareVersion = record?.FirmwareVersion,
                            IsFromPairingRecord = record != null
                        };

                        _logger.LogInformation("{HwVault} is paired but not connected; added to the client catalog.", vaultId);
                    }
                }
            }
        }

        void OnHwVaultClientConnected(object? sender, HwVaultConnectedEventArgs e)
        {
            HwVaultDeviceDto dto;
            // Hooking the session and storing the entry under one lock keeps the session map and
            // catalog in step for any snapshot taken afterwards.
            lock (_hwVaultSync)
            {
                SubscribeToAuthStateChangesUnsafe(e.Device);
                dto = UpsertConnectedDeviceUnsafe(e);
            }

            // Both publishes are started without awaiting, so callers get no ordering guarantee
            // between the device message and the collection message.
            _ = PublishHwVaultDeviceConnectionStateChangedAsync(dto);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void OnHwVaultClientDisconnecting(object? sender, HwVaultDisconnectingEventArgs e)
        {
            HwVaultDeviceDto? dto;
            lock (_hwVaultSync)
            {
                // Disconnecting and disconnected run the same steps; on the second event the
                // session is already gone, so the entry is rebuilt again and republished with the
                // same content.
                UnsubscribeFromAuthStateChangesUnsafe(e.WindowsDeviceId);
                dto = TryUpdateDisconnectedDeviceUnsafe(e.WindowsDeviceId);
            }

            // An id not in the catalog publishes nothing.
            if (dto == null)
                return;

            _ = PublishHwVaultDeviceConnectionStateChangedAsync(dto);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void OnHwVaultClientDisconnected(object? sender, HwVaultDisconnectedEventArgs e)
        {
            HwVaultDeviceDto? dto;
            lock (_hwVaultSync)
            {
                UnsubscribeFromAuthStateChangesUnsafe(e.WindowsDeviceId);
                dto = TryUpdateDisconnectedDeviceUnsafe(e.WindowsDeviceId);
            }

            if (dto == null)
                return;

            _ = PublishHwVaultDeviceConnectionStateChangedAsync(dto);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void OnHwVaultMainFlowRunStateChanged(object? sender, HwVaultWorkflowRunStateEventArgs e)
        {
            HwVaultDeviceDto payload;
            lock (_hwVaultSync)
            {
                // Run-state reports for devices that were never catalogued are logged at debug
                // level and dropped.
                if (!_hwVaultDevicesById.TryGetValue(e.WindowsDeviceId, out var existing))
                {
                    _logger.LogDebug("{HwVault} reported workflow running={IsRunning}, but it is not in the client catalog.",
                        VaultId(e.WindowsDeviceId), e.IsRunning);
                    return;
                }

                // A stored null counts as not running, so duplicate reports publish nothing.
                // Example: stored null with IsRunning false returns here; IsRunning true rebuilds
                // the entry and publishes.
                if ((existing.IsMainWorkflowRunning ?? false) == e.IsRunning)
                    return;

                // Every stored field is copied except the running flag, while incompatibility and
                // battery are re-read from the live session, giving None and null when the device
                // has no session.
                payload = new HwVaultDeviceDto
                {
                    DeviceId = existing.DeviceId,
                    DeviceName = existing.DeviceName,
                    Id = existing.Id,
                    // Unchanged device facts.
                    IsConnected = existing.IsConnected,
                    IsAuthenticated = existing.IsAuthenticated,
                    AuthState = existing.AuthState,
                    IsMainWorkflowFinished = existing.IsMainWorkflowFinished,
                    IsStatusRejected = existing.IsStatusRejected,
                    IsBondLost = existing.IsBondLost,
                    IsDetached = existing.IsDetached,
                    Incompatibility = ResolveIncompatibilityUnsafe(existing.DeviceId),
                    // Changed workflow state.
                    IsMainWorkflowRunning = e.IsRunning,
                    // Preserve cached hardware identity and ownership.
                    SerialNumber = existing.SerialNumber,
                    FirmwareVersion = existing.FirmwareVersion,
                    DeviceTimeUtc = existing.DeviceTimeUtc,
                    // The gauge clears on disconnect (the snapshot is stale for an unconnected vault) and is
                    // resolved live on the connect path and after the main flow.
                    RemainingPinAttemptsTotal = existing.RemainingPinAttemptsTotal,
                    PinMinLength = existing.PinMinLength,
                    OwnerName = existing.OwnerName,
                    OwnerEmail = existing.OwnerEmail,
                    // Preserve the firmware offer and resolve the battery so a running transition cannot clear them.
                    AvailableFirmwareVersion = existing.AvailableFirmwareVersion,
                    AvailableFirmwareId = existing.AvailableFirmwareId,
                    Battery = ResolveBatteryUnsafe(existing.DeviceId)
                };
                _hwVaultDevicesById[e.WindowsDeviceId] = payload;
            }

            _ = PublishHwVaultDeviceConnectionStateChangedAsync(payload);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void OnHwVaultDeviceFinishedMainFlow(object? sender, HwVaultWorkflowCompletedEventArgs e)
        {
            HwVaultDeviceDto payload;
            lock (_hwVaultSync)
            {
                // A flow that finishes for an uncatalogued device is ignored.
                if (!_hwVaultDevicesById.TryGetValue(e.WindowsDeviceId, out var existing))
                    return;

                // The session may be absent; each live value below then falls back to the stored
                // one.
                _hwVaultSessionsById.TryGetValue(e.WindowsDeviceId, out var hwVaultDevice);

                // IsMainWorkflowFinished takes the flow's success and IsMainWorkflowRunning is
                // cleared. With a session, PinMinLength is replaced by the resolved minimum even
                // when that resolves to null.
                payload = new HwVaultDeviceDto
                {
                    DeviceId = existing.DeviceId,
                    DeviceName = existing.DeviceName,
                    Id = existing.Id,
                    IsConnected = existing.IsConnected,
                    IsAuthenticated = existing.IsAuthenticated,
                    AuthState = existing.AuthState,
                    IsMainWorkflowFinished = e.IsSuccess,
                    IsStatusRejected = e.IsStatusRejected,
                    IsBondLost = existing.IsBondLost,
                    IsDetached = existing.IsDetached,
                    Incompatibility = ResolveIncompatibilityUnsafe(existing.DeviceId),
                    IsMainWorkflowRunning = false,
                    SerialNumber = existing.SerialNumber,
                    FirmwareVersion = existing.FirmwareVersion,
                    // Refresh ownership and the captured time — this is the first point they are known.
                    DeviceTimeUtc = hwVaultDevice?.DeviceTimeUtc ?? existing.DeviceTimeUtc,
                    RemainingPinAttemptsTotal = hwVaultDevice?.RemainingPinAttemptsTotal
                        ?? existing.RemainingPinAttemptsTotal,
                    PinMinLength = hwVaultDevice != null
                        ? ResolvePinMinLength(hwVaultDevice)
                        : existing.PinMinLength,
                    OwnerName = hwVaultDevice?.GetUserProperty(HwVaultUserProperties.OwnerName) ?? existing.OwnerName,
                    OwnerEmail = hwVaultDevice?.GetUserProperty(HwVaultUserProperties.OwnerEmail) ?? existing.OwnerEmail,
                    // Carry the firmware offer forward.
                    AvailableFirmwareVersion = existing.AvailableFirmwareVersion,
                    AvailableFirmwareId = existing.AvailableFirmwareId,
                    // The flow settled the device, so the live gauge can be resolved afresh.
                    Battery = ResolveBatteryUnsafe(existing.DeviceId)
                };
                _hwVaultDevicesById[e.WindowsDeviceId] = payload;
            }

            // Sent as a finished-flow message rather than a connection-state message, followed by
            // the collection.
            _ = PublishHwVaultDeviceFinishedMainFlowAsync(payload);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        async Task OnHwVaultFirmwareAvailabilityChanged(HwVaultFirmwareAvailabilityChangedMessage msg)
        {
            HwVaultDeviceDto? payload = null;
            lock (_hwVaultSync)
            {
                // Offers are applied only to catalogued devices that are connected; for any other
                // device the message is dropped and nothing is published.
                if (_hwVaultDevicesById.TryGetValue(msg.WindowsDeviceId, out var existing) && existing.IsConnected)
                {
                    payload = new HwVaultDeviceDto
                    {
                        DeviceId = existing.DeviceId,
                        DeviceName = existing.DeviceName,
                        Id = existing.Id,
                        IsConnected = existing.IsConnected,
                        IsAuthenticated = existing.IsAuthenticated,
                        AuthState = existing.AuthState,
                        IsMainWorkflowFinished = existing.IsMainWorkflowFinished,
                        IsStatusRejected = existing.IsStatusRejected,
                        Incompatibility = ResolveIncompatibilityUnsafe(existing.DeviceId),
                        IsMainWorkflowRunning = existing.IsMainWorkflowRunning,
                        SerialNumber = existing.SerialNumber,
                        FirmwareVersion = existing.FirmwareVersion,
                        DeviceTimeUtc = existing.DeviceTimeUtc,
                        RemainingPinAttemptsTotal = existing.RemainingPinAttemptsTotal,
                        PinMinLength = existing.PinMinLength,
                        OwnerName = existing.OwnerName,
                        OwnerEmail = existing.OwnerEmail,
                        // The offer is the point of the message.
                        AvailableFirmwareVersion = msg.AvailableFirmwareVersion,
                        AvailableFirmwareId = msg.AvailableFirmwareId,
                        // The gauge is resolved from the live session.
                        Battery = ResolveBatteryUnsafe(existing.DeviceId)
                    };
                    _hwVaultDevicesById[msg.WindowsDeviceId] = payload;
                }
            }

            if (payload == null)
                return;

            // The device message is started without awaiting, but this handler awaits the
            // collection publish.
            _ = PublishHwVaultDeviceConnectionStateChangedAsync(payload);
            await PublishHwVaultDevicesCollectionAsync();
        }

        HwVaultDeviceDto UpsertConnectedDeviceUnsafe(HwVaultConnectedEventArgs e)
        {
            var hwVaultDevice = e.Device;
            // Carry the pin-change mark into the state we report so a change waiting on confirmation keeps it.
            var authState = HwVaultPinChangeMark.ToDto(hwVaultDevice, hwVaultDevice.CurrentAuth.Auth);
            _hwVaultDevicesById.TryGetValue(e.WindowsDeviceId, out var existing);
            // Built almost entirely from the live device. Only the running flag and the firmware
            // offer are taken from the previous entry, and IsMainWorkflowFinished is reset to
            // false until the orchestrator reports completion.
            var mapped = new HwVaultDeviceDto
            {
                DeviceId = e.WindowsDeviceId,
                DeviceName = hwVaultDevice.DeviceName,
                Id = hwVaultDevice.Id,
                IsConnected = true,
                IsAuthenticated = IsAuthenticated(authState),
                AuthState = authState,
                IsMainWorkflowFinished = false,
                Incompatibility = MapIncompatibility(hwVaultDevice.PakeProfileCompatibility),
                // Carry forward any known workflow state; it is updated again when the run-state event arrives.
                IsMainWorkflowRunning = existing?.IsMainWorkflowRunning ?? false,
                SerialNumber = hwVaultDevice.SerialNumber,
                FirmwareVersion = hwVaultDevice.FirmwareVersion,
                DeviceTimeUtc = hwVaultDevice.DeviceTimeUtc,
                RemainingPinAttemptsTotal = hwVaultDevice.RemainingPinAttemptsTotal,
                PinMinLength = ResolvePinMinLength(hwVaultDevice),
                OwnerName = hwVaultDevice.GetUserProperty(HwVaultUserProperties.OwnerName),
                OwnerEmail = hwVaultDevice.GetUserProperty(HwVaultUserProperties.OwnerEmail),
                // Firmware offer is not live device state: it is carried forward from the catalog.
                AvailableFirmwareVersion = existing?.AvailableFirmwareVersion,
                AvailableFirmwareId = existing?.AvailableFirmwareId,
                Battery = MapBattery(hwVaultDevice.LastBatteryStatus)
            };
            _hwVaultDevicesById[e.WindowsDeviceId] = mapped;
            return mapped;
        }

        /// <summary>
        /// Callers must hold _hwVaultSync. A device without a live session gets a null battery,
        /// which is why disconnected devices show none.
        /// </summary>
        HwVaultBatteryDto? ResolveBatteryUnsafe(string windowsDeviceId)
        {
            return _hwVaultSessionsById.TryGetValue(windowsDeviceId, out var hwVaultDevice)
                ? MapBattery(hwVaultDevice.LastBatteryStatus)
                : null;
        }

        HwVaultIncompatibilityDto ResolveIncompatibilityUnsafe(string windowsDeviceId)
        {
            // Callers must hold _hwVaultSync; without a session the device is reported as
            // compatible.
            return _hwVaultSessionsById.TryGetValue(windowsDeviceId, out var hwVaultDevice)
                ? MapIncompatibility(hwVaultDevice.PakeProfileCompatibility)
                : HwVaultIncompatibilityDto.None;
        }

        static HwVaultIncompatibilityDto MapIncompatibility(PakeProfileCompatibility? compatibility)
        {
            // DeviceOlder maps to FirmwareOutdated and DeviceNewer to ClientOutdated; null or any
            // other value maps to None.
            return compatibility switch
            {
                PakeProfileCompatibility.DeviceOlder => HwVaultIncompatibilityDto.FirmwareOutdated,
                PakeProfileCompatibility.DeviceNewer => HwVaultIncompatibilityDto.ClientOutdated,
                _ => HwVaultIncompatibilityDto.None
            };
        }

        static HwVaultBatteryDto? MapBattery(PowerState? status)
        {
            // A null status gives a null battery; otherwise the four power fields are copied
            // unchanged.
            return status is { } s
                ? new HwVaultBatteryDto
                {
                    Percent = s.Percent,
                    Charging = s.Charging,
                    ChargeComplete = s.ChargeComplete,
                    ChargeError = s.ChargeError
                }
                : null;
        }

        HwVaultDeviceDto? TryUpdateDisconnectedDeviceUnsafe(string windowsDeviceId)
        {
            // Returns null only when the id is not in the catalog; callers rely on that to skip
            // publishing.
            if (!_hwVaultDevicesById.TryGetValue(windowsDeviceId, out var existing))
                return null;

            // Identity, ownership, cached hardware facts, PIN minimum and the finished flag are
            // kept; auth is reset to Unknown and the running flag is cleared. Bond loss is
            // re-read, and detachment is asked of the manager, defaulting to false when there is
            // none.
            var mapped = new HwVaultDeviceDto
            {
                DeviceId = existing.DeviceId,
                DeviceName = existing.DeviceName,
                Id = existing.Id,
                IsConnected = false,
                IsBondLost = IsBondLost(windowsDeviceId),
                IsDetached = _hwVaultManager?.IsDetached(windowsDeviceId) ?? false,
                // Preserve cached hardware identity and ownership.
                SerialNumber = existing.SerialNumber,
                FirmwareVersion = existing.FirmwareVersion,
                DeviceTimeUtc = existing.DeviceTimeUtc,
                // Remaining attempts are not known for a disconnected device.
                RemainingPinAttemptsTotal = null,
                PinMinLength = existing.PinMinLength,
                IsMainWorkflowRunning = false,
                IsAuthenticated = false,
                AuthState = HwVaultAuthStateDto.Unknown,
                IsMainWorkflowFinished = existing.IsMainWorkflowFinished,
                OwnerName = existing.OwnerName,
                OwnerEmail = existing.OwnerEmail
                // Firmware offer and battery are not carried for a disconnected device.
            };
            _hwVaultDevicesById[windowsDeviceId] = mapped;
            return mapped;
        }

        byte? ResolvePinMinLength(IHwVaultDevice hwVaultDevice)
        {
            // The policy's minimum wins; the device's own value is used when there is no policy or
            // the policy returns null.
            return _hwVaultPinPolicy?.GetMinimumPinLength(hwVaultDevice) ?? hwVaultDevice.PinMinLength;
        }

        HwVaultDeviceDto[] GetHwVaultDevicesSnapshot()
        {
            lock (_hwVaultSync)
            {
                // Sorted by name, or by device id when the name is null, case-insensitively, so
                // clients see a stable order. The with-copies get live battery and held failure
                // without changing the stored dtos.
                return _hwVaultDevicesById.Values
                    .OrderBy(d => d.DeviceName ?? d.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .Select(d => d with
                    {
                        Battery = ResolveBatteryUnsafe(d.DeviceId),
                        HeldFailure = ResolveHeldFailure(d.DeviceId)
                    })
                    .ToArray();
            }
        }

        HwVaultHeldFailureDto ResolveHeldFailure(string windowsDeviceId)
        {
            // None when there is no store or the store has nothing for the device.
            return _hwVaultHeldFailures?.Get(windowsDeviceId) ?? HwVaultHeldFailureDto.None;
        }

        async Task PublishHwVaultDevicesCollectionAsync()
        {
            // The snapshot is taken under the lock, but publishing happens after it is released.
            var devices = GetHwVaultDevicesSnapshot();
            await _metaPubSub.SafePublish(new HwVaultDevicesCollectionChangedMessage(devices), logger: null);
        }

        async Task PublishHwVaultDeviceConnectionStateChangedAsync(HwVaultDeviceDto dto)
        {
            // The held failure is set on a copy, so the catalog entry never stores it.
            var payload = dto with { HeldFailure = ResolveHeldFailure(dto.DeviceId) };
            await _metaPubSub.SafePublish(new HwVaultDeviceConnectionStateChangedMessage(payload), logger: null);
        }

        async Task PublishHwVaultDeviceFinishedMainFlowAsync(HwVaultDeviceDto dto)
        {
            var payload = dto with { HeldFailure = ResolveHeldFailure(dto.DeviceId) };
            await _metaPubSub.SafePublish(new HwVaultDeviceFinishedMainFlowMessage(payload), logger: null);
        }

        void OnHwVaultSessionAuthStateChanged(object? sender, HwVaultAuthStateChangedEventArgs e)
        {
            // Events whose sender is not a vault device are ignored.
            if (sender is not IHwVaultDevice hwVaultDevice)
                return;

            // Track the workflow's pin change before publishing so the new state already carries its mark.
            HwVaultPinChangeMark.Track(hwVaultDevice, e.Current.Auth);

            HwVaultDeviceDto? payload = null;
            lock (_hwVaultSync)
            {
                // Auth changes for devices not in the catalog update nothing and publish nothing.
                if (_hwVaultDevicesById.TryGetValue(hwVaultDevice.WindowsDeviceId, out var existing))
                {
                    var mappedState = HwVaultPinChangeMark.ToDto(hwVaultDevice, e.Current.Auth);
                    // Auth state and incompatibility come from the live device. Remaining attempts
                    // and the PIN minimum fall back to the stored values when the live ones are
                    // null, and the remaining fields are copied.
                    payload = new HwVaultDeviceDto
                    {
                        DeviceId = existing.DeviceId,
                        DeviceName = existing.DeviceName,
                        Id = existing.Id,
                        IsConnected = existing.IsConnected,
                        IsAuthenticated = IsAuthenticated(mappedState),
                        AuthState = mappedState,
                        IsMainWorkflowFinished = existing.IsMainWorkflowFinished,
                        IsStatusRejected = existing.IsStatusRejected,
                        Incompatibility = MapIncompatibility(hwVaultDevice.PakeProfileCompatibility),
                        IsMainWorkflowRunning = existing.IsMainWorkflowRunning,
                        // Preserve cached hardware identity and ownership.
                        SerialNumber = existing.SerialNumber,
                        FirmwareVersion = existing.FirmwareVersion,
                        DeviceTimeUtc = existing.DeviceTimeUtc,
                        RemainingPinAttemptsTotal = hwVaultDevice.RemainingPinAttemptsTotal
                            ?? existing.RemainingPinAttemptsTotal,
                        // Keep the known minimum when none is resolved.
                        PinMinLength = ResolvePinMinLength(hwVaultDevice) ?? existing.PinMinLength,
                        OwnerName = existing.OwnerName,
                        OwnerEmail = existing.OwnerEmail,
                        AvailableFirmwareVersion = existing.AvailableFirmwareVersion,
                        AvailableFirmwareId = existing.AvailableFirmwareId,
                        // Battery is not auth state; carry the current value.
                        Battery = ResolveBatteryUnsafe(existing.DeviceId)
                    };
                    _hwVaultDevicesById[hwVaultDevice.WindowsDeviceId] = payload;
                }
            }

            if (payload == null)
                return;

            _ = PublishHwVaultDeviceConnectionStateChangedAsync(payload);
            _ = PublishHwVaultDevicesCollectionAsync();
        }

        void SubscribeToAuthStateChangesUnsafe(IHwVaultDevice hwVaultDevice)
        {
            var windowsDeviceId = hwVaultDevice.WindowsDeviceId;
            // A previous session for the same id is unhooked first, so after a reconnect the old
            // device object no longer delivers auth events here.
            if (_hwVaultSessionsById.TryGetValue(windowsDeviceId, out var existing))
            {
                existing.AuthStateChanged -= OnHwVaultSessionAuthStateChanged;
            }

            hwVaultDevice.AuthStateChanged += OnHwVaultSessionAuthStateChanged;
            // Replaces any previous session, so the map holds at most one live device per id.
            _hwVaultSessionsById[windowsDeviceId] = hwVaultDevice;
        }

        void UnsubscribeFromAuthStateChangesUnsafe(string windowsDeviceId)
        {
            // Returns without doing anything when no session is stored, which makes the repeated
            // disconnect events harmless.
            if (!_hwVaultSessionsById.TryGetValue(windowsDeviceId, out var hwVaultDevice))
                return;

            hwVaultDevice.AuthStateChanged -= OnHwVaultSessionAuthStateChanged;
            _hwVaultSessionsById.Remove(windowsDeviceId);
        }

        static bool IsAuthenticated(HwVaultAuthStateDto authState)
        {
            // Only the Authenticated value counts; every other state, including Unknown, reports
            // false.
            return authState == HwVaultAuthStateDto.Authenticated;
        }
    }
}
