/*
 * Keeps one BLE peripheral alive across system suspend and resume and Bluetooth radio off and on
 * cycles, relays its events to the proximity lock monitor and the pub/sub bus, and sends
 * heartbeats to connected mobile authenticators. CleanupBle stops advertising, detaches the
 * peripheral's handlers, disposes it and sets _isBleCleanedUp. InitializeBle reads that flag to
 * decide whether to build a new peripheral before initializing it, attaching handlers,
 * broadcasting the CanLogon state and starting advertising. Advertising state becomes the
 * published unlock availability, and connect and disconnect events become published connection
 * state changes. Heartbeat requests from the lock monitor pass through a single in-flight gate,
 * and missed heartbeats are counted for one device at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.BLE.Common;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.BLE.Windows.Peripheral;
using Valvavan.BLE.Windows.Peripheral.Interface;
using SolriRio.Common.PubSubMessages.BLE;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.Messages;

namespace ServiceLibrary.Implementation.Modules.BLE
{
    /// <summary>
    /// DisposeAsync runs the same cleanup as suspend and then detaches the three monitor events
    /// attached in the constructor.
    /// </summary>
    internal sealed class BleControlModule : IAsyncDisposable
    {
        IWorkstationHelper _workstationHelper;
        IWorkstationInfoProvider _workstationInfoProvider;
        IMetaPubSub _metaPubSub;
        IBleManager _bleManager;
        IBleCommandProcessor _bleCommandProcessor;

        readonly ICredentialProviderConnectionMonitor _connectionState;
        readonly IMobileProximityLockMonitor _lockMonitor;
        readonly IBluetoothRadioMonitor _bluetoothRadioMonitor;
        readonly ILogger<BleControlModule> _logger;


        /// <summary>
        /// Replaced only by InitializeBle after a cleanup; otherwise the same instance is
        /// initialized again. SendHeartbeatAsync receives it as an argument, so a send that is
        /// already running finishes on the instance it started with.
        /// </summary>
        BlePeripheral _blePeripheral;


        /// <summary>
        /// Set only in CleanupBle's finally, after the peripheral is disposed. It stops a second
        /// cleanup from disposing twice and keeps the CanLogon and heartbeat handlers off a
        /// disposed peripheral.
        /// </summary>
        bool _isBleCleanedUp;
        /// <summary>
        /// Last connection state pushed by the connect and disconnect handlers. With two devices
        /// connected, one disconnecting leaves Count at 1, so the state stays true and nothing is
        /// published.
        /// </summary>
        bool _lastPublishedConnected;
        /// <summary>
        /// Mirrors the peripheral's advertising state; read and written only under
        /// _availabilityLock.
        /// </summary>
        bool _bleUnlockAvailable;

        // Heartbeat bookkeeping, touched from lock monitor threads.
        int _heartbeatInFlight;
        /// <summary>
        /// Miss bookkeeping covers a single device: a miss for another device replaces the tracked
        /// id and restarts the count at 1.
        /// </summary>
        string _missedHeartbeatsDeviceId;
        int _missedHeartbeats;
        /// <summary>
        /// Separate locks let availability updates and heartbeat bookkeeping run without blocking
        /// each other.
        /// </summary>
        readonly object _availabilityLock = new object();
        readonly object _missedHeartbeatsLock = new object();


        public BleControlModule(
            IWorkstationHelper workstationHelper, IWorkstationInfoProvider workstationInfoProvider,
            IBleCommandProcessor bleCommandProcessor, IBleManager bleManager,
            ICredentialProviderConnectionMonitor connectionState, IMobileProximityLockMonitor lockMonitor,
            IBluetoothRadioMonitor bluetoothRadioMonitor, IMetaPubSub metaPubSub, ILogger<BleControlModule> logger)
        {
            _workstationHelper = workstationHelper;
            _workstationInfoProvider = workstationInfoProvider;
            _metaPubSub = metaPubSub;
            _bleManager = bleManager;
            _bleCommandProcessor = bleCommandProcessor;

            // Only these three collaborators are null-checked, because the constructor attaches
            // events to them and DisposeAsync detaches from them.
            _connectionState = connectionState ?? throw new ArgumentNullException(nameof(connectionState));
            _lockMonitor = lockMonitor ?? throw new ArgumentNullException(nameof(lockMonitor));
            _bluetoothRadioMonitor = bluetoothRadioMonitor ?? throw new ArgumentNullException(nameof(bluetoothRadioMonitor));
            _logger = logger;
            // These handlers are attached before the peripheral exists, which is why
            // OnCanLogonStateChanged also checks _blePeripheral for null.
            _connectionState.CredentialProviderStateChanged += OnCanLogonStateChanged;
            _bluetoothRadioMonitor.StateChanged += OnBluetoothRadioStateChanged;
            _lockMonitor.HeartbeatDue += OnHeartbeatDue;

            // Queries for the connection state are answered by BleDeviceConnectionStateChanged
            // with the live device count. Pushed changes go through
            // OnBleDeviceConnectionStateChanged.
            _metaPubSub.Subscribe<GetBleConnectionStateMessage>(MetaPubSubUtils.GetSafeAsyncHandler<GetBleConnectionStateMessage>(BleDeviceConnectionStateChanged, _logger));
            _metaPubSub.Subscribe<GetBleUnlockAvailabilityMessage>(MetaPubSubUtils.GetSafeAsyncHandler<GetBleUnlockAvailabilityMessage>(OnGetBleUnlockAvailability, _logger));
            _metaPubSub.Subscribe<SystemResumeMessage>(MetaPubSubUtils.GetSafeAsyncHandler<SystemResumeMessage>(OnSystemResumed, _logger));
            _metaPubSub.Subscribe<SystemSuspendMessage>(MetaPubSubUtils.GetSafeAsyncHandler<SystemSuspendMessage>(OnSystemSuspending, _logger));

            // Because _isBleCleanedUp starts false, the InitializeBle call below reuses this
            // instance and logs the reuse warning.
            _blePeripheral = new BlePeripheral(_bleManager, _bleCommandProcessor, _logger);
            // The returned task is not awaited, so the constructor returns before advertising
            // starts. InitializeBle catches and logs its own errors.
            InitializeBle();
        }

        /// <summary>
        /// Suspend disposes the peripheral, so the following resume builds a fresh one in
        /// InitializeBle.
        /// </summary>
        async Task OnSystemSuspending(SystemSuspendMessage message)
        {
            _logger.LogInformation("System suspending, cleaning up BLE resources");
            await CleanupBle();
        }

        async Task OnSystemResumed(SystemResumeMessage message)
        {
            _logger.LogInformation("System resumed, trying to reinitialize BLE");
            await InitializeBle();
        }

        void OnCanLogonStateChanged(object sender, bool canLogon)
        {
            if (_isBleCleanedUp || _blePeripheral == null)
            {
                _logger.LogWarning("Cannot broadcast canLogon state change because BleControlModule is disposed or BlePeripheral is not initialized");
                return;
            }

            // Convert.ToByte maps true to 1 and false to 0 for the broadcast value.
            _blePeripheral.BroadcastCanLogon(Convert.ToByte(canLogon));
        }

        void SubscribeEvents()
        {
            // A peripheral that was not cleaned up is initialized again as it is (a resume and the radio
            // coming back both do it), so its handlers are moved rather than added twice.
            _blePeripheral.DeviceConnected -= ConnectedDeviceHandler;
            _blePeripheral.DeviceDisconnected -= DisconnectedDeviceHandler;
            _blePeripheral.RssiReceived -= RssiReceivedHandler;
            _blePeripheral.AdvertisingStateChanged -= OnPeripheralAdvertisingStateChanged;
            _blePeripheral.DeviceConnected += ConnectedDeviceHandler;
            _blePeripheral.DeviceDisconnected += DisconnectedDeviceHandler;
            _blePeripheral.RssiReceived += RssiReceivedHandler;
            _blePeripheral.AdvertisingStateChanged += OnPeripheralAdvertisingStateChanged;
        }

        void OnPeripheralAdvertisingStateChanged(object sender, bool isAdvertising)
        {
            // Advertising on means BLE unlock is offered; stopping advertising withdraws it.
            SetBleUnlockAvailabilityAsync(isAdvertising);
        }

        /// <summary>
        /// The compare-and-set runs under the lock, so concurrent calls with the same value publish
        /// only once. Publishing happens outside the lock. Example: false, true, true publishes one
        /// message carrying true.
        /// </summary>
        async Task SetBleUnlockAvailabilityAsync(bool isAvailable)
        {
            bool changed;
            lock (_availabilityLock)
            {
                changed = _bleUnlockAvailable != isAvailable;
                if (changed)
                    _bleUnlockAvailable = isAvailable;
            }

            if (!changed)
                return;

            _logger.LogInformation("BLE unlock availability changed: {IsAvailable}", isAvailable);
            await _metaPubSub.SafePublish(new BleUnlockAvailabilityChangedMessage(isAvailable), _logger);
        }

        /// <summary>
        /// Replies with a snapshot taken under the lock rather than re-reading the peripheral.
        /// </summary>
        async Task OnGetBleUnlockAvailability(GetBleUnlockAvailabilityMessage _)
        {
            bool isAvailable;
            lock (_availabilityLock)
                isAvailable = _bleUnlockAvailable;

            _logger.LogDebug("Replying to BLE unlock availability request: {IsAvailable}", isAvailable);
            await _metaPubSub.SafePublish(new BleUnlockAvailabilityReply(isAvailable), _logger);
        }

        /// <summary>
        /// An on event without a prior off re-initializes the existing peripheral; SubscribeEvents
        /// then moves its handlers instead of adding them twice.
        /// </summary>
        async void OnBluetoothRadioStateChanged(object sender, BluetoothRadioStateChangedEventArgs e)
        {
            if (!e.IsOn)
            {
                _logger.LogInformation("Bluetooth radio turned off, cleaning up BLE resources");
                await CleanupBle();
                return;
            }

            // Give the stack a moment to settle after the radio has been re-enabled.
            _logger.LogInformation("Bluetooth radio turned on, reinitializing BLE after 1 second delay");
            await Task.Delay(1000);
            await InitializeBle();
        }

        /// <summary>
        /// The miss count is cleared only if this device is the one being tracked. Because
        /// isConnected is always true here, a message is published only on the change from no
        /// devices to one.
        /// </summary>
        async void ConnectedDeviceHandler(object sender, BleConnectedDevice device)
        {
            try
            {
                _logger.LogInformation("Device {DeviceId} connected", device.DeviceId);

                ResetMissedHeartbeats(device.DeviceId);

                var isConnected = true;
                if (isConnected != _lastPublishedConnected)
                {
                    _lastPublishedConnected = isConnected;
                    await OnBleDeviceConnectionStateChanged(isConnected);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling of device connection");
            }
        }

        /// <summary>
        /// The lock monitor sees the disconnect first. The connection state is then recomputed from
        /// the devices still connected.
        /// </summary>
        async void DisconnectedDeviceHandler(object sender, BleConnectedDevice device)
        {
            try
            {
                _logger.LogInformation("Device {DeviceId} disconnected", device.DeviceId);

                await _lockMonitor.EvaluateDisconnect(device.DeviceId);

                var isConnected = _blePeripheral.ConnectedDevices.Count > 0;
                if (isConnected != _lastPublishedConnected)
                {
                    _lastPublishedConnected = isConnected;
                    OnBleDeviceConnectionStateChanged(isConnected);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling of device disconnection");
            }
        }

        /// <summary>
        /// As an async void handler, this method must catch its own exceptions, so each failed RSSI
        /// evaluation is logged here.
        /// </summary>
        async void RssiReceivedHandler(object sender, (string DeviceId, int Rssi) e)
        {
            try
            {
                await _lockMonitor.EvaluateRssi(e.DeviceId, e.Rssi);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while handling of device RSSI");
            }
        }

        /// <summary>
        /// After cleanup, heartbeat requests are dropped without being counted as missed.
        /// </summary>
        void OnHeartbeatDue(object sender, string deviceId)
        {
            if (_isBleCleanedUp)
                return;

            // Only one heartbeat may be in flight at a time.
            if (Interlocked.CompareExchange(ref _heartbeatInFlight, 1, 0) != 0)
            {
                RecordMissedHeartbeat(deviceId, "the previous heartbeat has not completed");
                return;
            }

            // The current peripheral is captured now, so a later swap does not change where this
            // heartbeat goes.
            _ = SendHeartbeatAsync(_blePeripheral, deviceId);
        }

        /// <summary>
        /// A false return counts as a miss, and an exception is only logged without changing the
        /// count.
        /// </summary>
        async Task SendHeartbeatAsync(BlePeripheral peripheral, string deviceId)
        {
            try
            {
                if (await peripheral.SendHeartbeatAsync(deviceId))
                    RecordSentHeartbeat(deviceId);
                else
                    RecordMissedHeartbeat(deviceId, "the device is not connected or the send failed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending a heartbeat to mobile authenticator {DeviceId}", deviceId);
            }
            finally
            {
                // Reopens the gate on every path, including exceptions, so one failed send cannot
                // block later heartbeats.
                Interlocked.Exchange(ref _heartbeatInFlight, 0);
            }
        }

        /// <summary>
        /// A warning is logged only for the first miss of a run. Example: three misses for A log
        /// one warning with the count at 3; a miss for B then logs again and restarts the count at
        /// 1.
        /// </summary>
        void RecordMissedHeartbeat(string deviceId, string reason)
        {
            lock (_missedHeartbeatsLock)
            {
                if (string.Equals(_missedHeartbeatsDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    _missedHeartbeats++;
                    return;
                }

                _missedHeartbeatsDeviceId = deviceId;
                _missedHeartbeats = 1;
            }

            _logger.LogWarning("Heartbeat to mobile authenticator {DeviceId} missed: {Reason}.", deviceId, reason);
        }

        /// <summary>
        /// A reset for a device that is not being tracked leaves another device's count untouched.
        /// </summary>
        void ResetMissedHeartbeats(string deviceId)
        {
            lock (_missedHeartbeatsLock)
            {
                if (!string.Equals(_missedHeartbeatsDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    return;

                _missedHeartbeatsDeviceId = null;
                _missedHeartbeats = 0;
            }
        }

        /// <summary>
        /// Tracking is cleared whichever device succeeded, but the count is reported only when it
        /// belonged to this device. Example: after 3 misses for A, a successful send to A logs
        /// "sent after 3 missed".
        /// </summary>
        void RecordSentHeartbeat(string deviceId)
        {
            var missed = 0;
            lock (_missedHeartbeatsLock)
            {
                if (string.Equals(_missedHeartbeatsDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    missed = _missedHeartbeats;

                _missedHeartbeatsDeviceId = null;
                _missedHeartbeats = 0;
            }

            if (missed > 0)
                _logger.LogInformation("Heartbeat to mobile authenticator {DeviceId} sent after {Missed} missed.", deviceId, missed);
            else
                _logger.LogDebug("Heartbeat sent to mobile authenticator {DeviceId}.", deviceId);
        }

        async Task OnBleDeviceConnectionStateChanged(bool isConnected)
        {
            await _metaPubSub.SafePublish(new BleDeviceConnectionStateChangedMessage(isConnected), _logger);
        }

        /// <summary>
        /// Answers a query by publishing the same change message that connect and disconnect events
        /// push, with the state computed from ConnectedDevices.
        /// </summary>
        async Task BleDeviceConnectionStateChanged(GetBleConnectionStateMessage msg)
        {
            var isConnected = _blePeripheral.ConnectedDevices.Count > 0;
            _logger.LogInformation("Received request for BLE connection state: {IsConnected}", isConnected);
            await _metaPubSub.SafePublish(new BleDeviceConnectionStateChangedMessage(isConnected), _logger);
        }

        /// <summary>
        /// Order matters: the peripheral must be initialized before handlers are attached and the
        /// CanLogon value is broadcast, and advertising starts last. If any step throws, the later
        /// steps are skipped and the error is logged, with _isBleCleanedUp already false.
        /// </summary>
        async Task InitializeBle()
        {
            try
            {
                // Recreate the peripheral after a previous cleanup
                if (_isBleCleanedUp)
                {
                    _blePeripheral = new BlePeripheral(_bleManager, _bleCommandProcessor, _logger);
                }
                else
                {
                    _logger.LogWarning("BLE Peripheral is not disposed, reusing existing instance");
                }

                _isBleCleanedUp = false;

                // Guid.Parse throws FormatException when the workstation id is not a GUID; the
                // catch below logs it.
                var serviceId = Guid.Parse(_workstationInfoProvider.WorkstationId);
                _logger.LogInformation("Initializing BlePeripheral with Workstation ID: {WorkstationId}", serviceId);

                await _blePeripheral.InitializeAsync(serviceId);
                _logger.LogInformation("BLE Peripheral initialized successfully, subscribing to events");

                SubscribeEvents();

                // Manually apply initial state
                _logger.LogInformation("Broadcasting initial CanLogon state: {CanLogon}", _connectionState.IsCredentialProviderConnected);
                // Credential provider changes only arrive as events, so the current value has to
                // be pushed once by hand.
                _blePeripheral.BroadcastCanLogon(Convert.ToByte(_connectionState.IsCredentialProviderConnected));

                _logger.LogInformation("BLE initialization completed successfully, starting advertising");
                StartAdvertising();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while initializing BleControlModule");
            }
        }

        void StartAdvertising()
        {
            _logger.LogInformation("Starting BLE advertising");
            _blePeripheral.StartAdvertising();
        }

        /// <summary>
        /// Errors from the cleanup are logged and not rethrown.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                _logger.LogInformation("Disposing BleControlModule, cleaning up BLE resources and unsubscribing from events");

                await CleanupBle();

                _bluetoothRadioMonitor.StateChanged -= OnBluetoothRadioStateChanged;
                _connectionState.CredentialProviderStateChanged -= OnCanLogonStateChanged;
                _lockMonitor.HeartbeatDue -= OnHeartbeatDue;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while disposing BleControlModule");
            }
        }

        public async ValueTask CleanupBle()
        {
            // Repeated calls, such as a suspend followed by dispose, return here and do not
            // dispose the peripheral a second time.
            if (_isBleCleanedUp)
                return;

            try
            {
                _logger.LogInformation("Cleaning up BLE resources, stopping advertising and unsubscribing from events");

                // Unlock is withdrawn before advertising stops, so subscribers learn it is gone
                // even if StopAdvertising throws.
                await SetBleUnlockAvailabilityAsync(false);
                _blePeripheral.StopAdvertising();

                _blePeripheral.DeviceConnected -= ConnectedDeviceHandler;
                _blePeripheral.DeviceDisconnected -= DisconnectedDeviceHandler;
                _blePeripheral.RssiReceived -= RssiReceivedHandler;
                _blePeripheral.AdvertisingStateChanged -= OnPeripheralAdvertisingStateChanged;

                // Give some time for BLE stack to clean up
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while cleaning up BLE resources");
            }
            finally
            {
                // Runs even when an earlier step threw, so the flag is always set and the next
                // InitializeBle always builds a new peripheral.
                _blePeripheral.Dispose();
                _isBleCleanedUp = true;
            }
        }
    }
}
