/*
 * Hosts a Bluetooth LE GATT peripheral on Windows. InitializeBleTransceiver checks the default
 * adapter, radio state and peripheral-role support, then creates one service with one
 * write/notify/read characteristic and wraps that characteristic in a transceiver.
 * StartAdvertising needs the service provider that initialization creates, and it advertises the
 * workstation GUID bytes as service data. Reads of the characteristic return a single byte set
 * through SetCanLogon. Subscribed clients are kept by device id in a lock-guarded dictionary: a
 * connect event is raised when a device is first seen, and a disconnect event when its session
 * leaves the Active state. Cleanup unhooks the handlers this class attached and resets its state
 * so that initialization can run again.
 */
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;

using Microsoft.Extensions.Logging;

using Valvavan.BLE.Common;

namespace Valvavan.BLE.Windows
{
    public sealed class BleManager : IBleManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the 16 bytes from Guid.ToByteArray. They are advertised unchanged as service data
        /// and are reassigned on every InitializeBleTransceiver call.
        /// </summary>
        private byte[] _pcIdentifier;

        private GattServiceProvider _serviceProvider;
        private GattLocalCharacteristic _commandsCharacteristic;
        private BleTransceiver? _transceiver;

        /// <summary>
        /// Keyed by the session's device id and compared case-insensitively. Clients whose session
        /// is null all share the key "Unknown", so only the first of them is tracked.
        /// </summary>
        private readonly Dictionary<string, GattSubscribedClient> _clientsByDeviceId
            = new Dictionary<string, GattSubscribedClient>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards every access to _clientsByDeviceId. Events are raised and session handlers
        /// attached or detached outside this lock.
        /// </summary>
        private readonly object _clientsLock = new object();
        private bool _isInitialized;
        /// <summary>
        /// The one byte returned to any central that reads the characteristic. It starts at 0 and
        /// changes only through SetCanLogon.
        /// </summary>
        private byte _canLogon = 0;

        public event EventHandler<string>? BleClientConnected;
        public event EventHandler<string>? BleClientDisconnected;
        public event EventHandler<BluetoothRadioStateChangedEventArgs>? BluetoothRadioStateChanged;

        private Radio? _bluetoothRadio;

        public BleManager(ILogger<BleManager> logger)
        {
            _logger = logger;
        }

        public void SetCanLogon(byte canLogon)
        {
            _canLogon = canLogon;
        }

        public async Task<IBleTransceiver> InitializeBleTransceiver(Guid workstationId)
        {
            // Assigned before the initialized check, so a repeated call still changes what the
            // next StartAdvertising sends, while the existing transceiver is returned unchanged.
            _pcIdentifier = workstationId.ToByteArray();
            if (_isInitialized)
            {
                _logger.LogWarning("BleManager is already initialized. Skipping.");
                // _isInitialized becomes true only after _transceiver is assigned, so the
                // transceiver is non-null here unless Cleanup has run in between.
                return _transceiver!;
            }

            try
            {
                var btAdapter = await BluetoothAdapter.GetDefaultAsync();
                if (btAdapter == null)
                {
                    throw new Exception("Bluetooth adapter not found. Please ensure Bluetooth is enabled on your device.");
                }

                // Subscribe to Bluetooth Radio state changes
                if (_bluetoothRadio == null)
                {
                    // Subscribed at most once per initialized lifetime, because Cleanup sets
                    // _bluetoothRadio back to null and a later call subscribes again.
                    var radio = await btAdapter.GetRadioAsync();
                    if (radio != null)
                    {
                        _bluetoothRadio = radio;
                        _bluetoothRadio.StateChanged += Radio_StateChanged;
                        _logger.LogInformation("Subscribed to Bluetooth radio StateChanged");
                    }
                }

                // Every exception thrown in this try block reaches the catch below, which logs it,
                // runs Cleanup and rethrows. A failed call therefore leaves no partially attached
                // handlers.
                bool bluetoothOn = await BleUtils.IsBluetoothOnAsync(_logger);
                if (!bluetoothOn)
                {
                    throw new Exception("Bluetooth is not turned ON. Please turn ON Bluetooth in Windows Settings.");
                }

                if (!btAdapter.IsPeripheralRoleSupported)
                {
                    throw new Exception("This device does not support Bluetooth LE Peripheral role.");
                }

                _logger.LogInformation("Bluetooth OK");

                _logger.LogInformation("Creating service with UUID: {ServiceUuid}", BleDefines.ServiceUuid);
                var serviceResult = await GattServiceProvider.CreateAsync(BleDefines.ServiceUuid);
                if (serviceResult.Error != BluetoothError.Success)
                {
                    // When ResourceInUse is returned, Cleanup releases this instance's provider
                    // and handlers and exactly one retry is made. A second failure of any kind
                    // throws.
                    if (serviceResult.Error == BluetoothError.ResourceInUse)
                    {
                        _logger.LogWarning("Service resource in use. Cleaning up and retrying.");
                        Cleanup();
                        serviceResult = await GattServiceProvider.CreateAsync(BleDefines.ServiceUuid);
                        if (serviceResult.Error != BluetoothError.Success)
                        {
                            throw new Exception($"Failed to create GATT service after cleanup: {serviceResult.Error}");
                        }
                    }
                    else if (serviceResult.Error == BluetoothError.RadioNotAvailable)
                    {
                        _logger.LogError("Bluetooth radio is not available. Turn Bluetooth ON in Windows Settings.");
                        throw new Exception($"Failed to create GATT service: {serviceResult.Error}. Turn Bluetooth ON in Windows Settings.");
                    }
                    else
                    {
                        throw new Exception($"Failed to create GATT service: {serviceResult.Error}");
                    }
                }

                _serviceProvider = serviceResult.ServiceProvider;
                _serviceProvider.AdvertisementStatusChanged += ServiceProvider_AdvertisementStatusChanged;

                _logger.LogInformation("Creating characteristic with UUID: {CharacteristicUuid}", BleDefines.CharacteristicUuid);
                // Write accepts data from centrals, Notify lets centrals subscribe, which drives
                // Characteristic_SubscribedClientsChanged, and Read is answered by
                // Characteristic_ReadRequested.
                var characteristicParameters = new GattLocalCharacteristicParameters
                {
                    CharacteristicProperties = GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify | GattCharacteristicProperties.Read,
                    UserDescription = "Data Transfer Characteristic",
                };
                var characteristicResult = await _serviceProvider.Service.CreateCharacteristicAsync(
                    BleDefines.CharacteristicUuid, characteristicParameters);

                if (characteristicResult.Error != BluetoothError.Success)
                {
                    if (characteristicResult.Error == BluetoothError.ResourceInUse)
                    {
                        Cleanup();
                        throw new Exception("Characteristic resource in use. Please ensure proper cleanup before re-initialization.");
                    }
                    throw new Exception($"Failed to create characteristic: {characteristicResult.Error}");
                }

                _commandsCharacteristic = characteristicResult.Characteristic;
                // The transceiver is created before the handlers are attached, because
                // Characteristic_SubscribedClientsChanged ignores changes while _transceiver is
                // null.
                _transceiver = new BleTransceiver(_commandsCharacteristic, _logger);

                _commandsCharacteristic.SubscribedClientsChanged += Characteristic_SubscribedClientsChanged;
                _commandsCharacteristic.ReadRequested += Characteristic_ReadRequested;

                // Set only after every step has succeeded, so any failure leaves it false and a
                // later call retries the full setup.
                _isInitialized = true;
                _logger.LogInformation("BleManager initialization completed successfully");
                return _transceiver;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize BleManager");
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// Reports true only for RadioState.On. Any other state, such as Off or Disabled, is
        /// forwarded as false.
        /// </summary>
        private void Radio_StateChanged(Radio sender, object args)
        {
            bool isOn = sender.State == RadioState.On;
            _logger.LogInformation("Bluetooth radio state changed: {IsOn}", isOn);
            BluetoothRadioStateChanged?.Invoke(this, new BluetoothRadioStateChangedEventArgs(isOn));
        }
        /// <summary>
        /// Copies and empties the dictionary under the lock, then detaches session handlers outside
        /// it. No BleClientDisconnected event is raised for the clients removed here.
        /// </summary>
        private void ClearClientsAndUnsubscribe()
        {
            Dictionary<string, GattSubscribedClient> snapshot;
            lock (_clientsLock)
            {
                snapshot = new Dictionary<string, GattSubscribedClient>(_clientsByDeviceId);
                _clientsByDeviceId.Clear();
            }

            foreach (var kv in snapshot)
            {
                if (kv.Value.Session != null)
                {
                    kv.Value.Session.SessionStatusChanged -= Session_SessionStatusChanged;
                }
            }

            _logger.LogInformation("All connected clients cleared.");
        }

        public void StartAdvertising()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("Service provider is not initialized. Call InitializeBleTransceiver first.");
            }

            // The service data is just the identifier bytes in order. It becomes an empty buffer
            // when _pcIdentifier is null.
            var writer = new DataWriter();
            if (_pcIdentifier != null)
            {
                foreach (var b in _pcIdentifier)
                {
                    writer.WriteByte(b);
                }
            }

            var serviceData = writer.DetachBuffer();

            // The advertisement is both connectable and discoverable, so centrals can find the
            // service and open a GATT session to subscribe.
            var advParams = new GattServiceProviderAdvertisingParameters
            {
                IsConnectable = true,
                IsDiscoverable = true,
                ServiceData = serviceData
            };

            _serviceProvider.StartAdvertising(advParams);
            _logger.LogInformation("Started advertising");
        }

        public void StopAdvertising()
        {
            // Does nothing when no provider exists, but still logs the stop.
            _serviceProvider?.StopAdvertising();
            _logger.LogInformation("Stopped advertising.");
        }

        /// <summary>
        /// Releases state in a fixed order: clients, then the transceiver, the characteristic
        /// handlers, the provider and the radio subscription. Exceptions are only logged, so an
        /// error partway through leaves the later fields set and _isInitialized unchanged.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                ClearClientsAndUnsubscribe();
                _transceiver?.Detach();
                _transceiver = null;

                if (_commandsCharacteristic != null)
                {
                    _commandsCharacteristic.ReadRequested -= Characteristic_ReadRequested;
                    _commandsCharacteristic.SubscribedClientsChanged -= Characteristic_SubscribedClientsChanged;
                    _commandsCharacteristic = null;
                }

                if (_serviceProvider != null)
                {
                    _serviceProvider.AdvertisementStatusChanged -= ServiceProvider_AdvertisementStatusChanged;
                    _serviceProvider = null;
                }

                if (_bluetoothRadio != null)
                {
                    _bluetoothRadio.StateChanged -= Radio_StateChanged;
                    _bluetoothRadio = null;
                    _logger.LogInformation("Unsubscribed from Bluetooth radio StateChanged");
                }

                _isInitialized = false;
                _logger.LogInformation("BleManager cleanup completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during BleManager cleanup");
            }
        }

        /// <summary>
        /// Because this handler is async void, an exception here cannot reach the event source, so
        /// it is caught and logged. The deferral keeps the read request open across the await.
        /// </summary>
        private async void Characteristic_ReadRequested(GattLocalCharacteristic sender, GattReadRequestedEventArgs args)
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();

                // Copies the current value once, so the response and the debug log show the same
                // byte even if SetCanLogon runs at the same time.
                byte resp = _canLogon;

                var writer = new DataWriter();
                writer.WriteByte(resp);
                // The response is always one byte long, for example 0x01 after SetCanLogon(1).
                request.RespondWithValue(writer.DetachBuffer());
                _logger.LogDebug("CanLogon Read responded with {Value}", resp);
                deferral.Complete();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling CanLogon Read request");
            }
        }

        private void ServiceProvider_AdvertisementStatusChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
        {
            var advertisementStatus = sender.AdvertisementStatus;
            _logger.LogInformation("Advertisement status: {AdvertisementStatus}", advertisementStatus);

            // Only the Aborted status is acted on. Advertising is stopped only if the provider
            // still reports Started or StartedWithoutAllAdvertisementData.
            if (advertisementStatus == GattServiceProviderAdvertisementStatus.Aborted)
            {
                _logger.LogError("Advertisement aborted.");
                if (_serviceProvider?.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started ||
                    _serviceProvider?.AdvertisementStatus == GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData)
                {
                    StopAdvertising();
                }
            }
        }

        private void Characteristic_SubscribedClientsChanged(GattLocalCharacteristic sender, object args)
        {
            try
            {
                // This handler only adds clients. Removal happens through session status events,
                // never because this count goes down.
                int clientCount = sender.SubscribedClients.Count;
                _logger.LogInformation("Subscribed clients changed. Current count: {ClientCount}", clientCount);

                if (clientCount > 0 && _transceiver != null)
                {
                    for (int i = 0; i < sender.SubscribedClients.Count; ++i)
                    {
                        var client = sender.SubscribedClients[i];
                        // A client without a session is recorded as "Unknown", and no status
                        // handler is attached for it.
                        var deviceId = client.Session?.DeviceId.Id ?? "Unknown";

                        lock (_clientsLock)
                        {
                            // A device that is already tracked is skipped, so each device gets one
                            // connect event and one session handler while it stays in the
                            // dictionary.
                            if (_clientsByDeviceId.ContainsKey(deviceId))
                            {
                                continue;
                            }
                            // The client is inserted under the lock before its session handler and
                            // event are set up, so a concurrent change for the same device sees
                            // the key and skips it.
                            _clientsByDeviceId[deviceId] = client;
                        }

                        _logger.LogInformation("Client session: {DeviceId}, state: {SessionStatus}",
                            deviceId, client.Session?.SessionStatus ?? GattSessionStatus.Closed);

                        if (client.Session != null)
                        {
                            client.Session.SessionStatusChanged += Session_SessionStatusChanged;
                        }

                        _logger.LogInformation("Device connected: {DeviceId}", deviceId);
                        // Raised outside the lock, so subscribers can call back into this class
                        // without blocking other client updates.
                        BleClientConnected?.Invoke(this, deviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Characteristic_SubscribedClientsChanged: {Message}", ex.Message);
            }
        }

        private void Session_SessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
        {
            // Any status other than Active, for example Closed, is treated as a disconnect.
            if (args.Status == GattSessionStatus.Active)
            {
                return;
            }

            _logger.LogInformation("Device {DeviceId} disconnected - Session status: {Status}",
                sender.DeviceId.Id, args.Status);

            RemoveConnectedDevice(sender);
        }

        /// <summary>
        /// Looks up and removes the client by device id under the lock, then detaches the handler
        /// of the stored client. BleClientDisconnected is raised even when the id was not in the
        /// dictionary.
        /// </summary>
        private void RemoveConnectedDevice(GattSession sender)
        {
            GattSubscribedClient? removedClient;
            lock (_clientsLock)
            {
                _clientsByDeviceId.TryGetValue(sender.DeviceId.Id, out removedClient);
                _clientsByDeviceId.Remove(sender.DeviceId.Id);
            }

            if (removedClient?.Session != null)
            {
                removedClient.Session.SessionStatusChanged -= Session_SessionStatusChanged;
            }

            _logger.LogInformation("Connected device removed: {DeviceId}", sender.DeviceId.Id);
            BleClientDisconnected?.Invoke(this, sender.DeviceId.Id);
        }
    }
}
