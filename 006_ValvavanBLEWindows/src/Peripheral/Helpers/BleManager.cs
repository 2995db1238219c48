/*
 * Hosts a Bluetooth LE GATT server on Windows that advertises one service carrying the workstation
 * identifier and exposes one read/write/notify characteristic. InitializeBleTransceiver must run
 * first. It checks the adapter, creates the service provider and characteristic, wraps the
 * characteristic in a BleTransceiver, and hooks the read and subscription events. StartAdvertising
 * depends on the provider that initialization stored. Subscription changes register each new
 * client by device id and raise BleClientConnected, while session status changes remove clients
 * and raise BleClientDisconnected. Cleanup unhooks the handlers and resets state so initialization
 * can run again, and the failure paths of initialization also call it.
 */
using Valvavan.BLE.Common;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Valvavan.BLE.Windows.Peripheral.Helpers
{
    // https://learn.microsoft.com/en-us/uwp/api/windows.devices.bluetooth.genericattributeprofile.gattsubscribedclient
    // https://github.com/microsoft/Windows-universal-samples/blob/main/Samples/BluetoothLE/cs/Peripheral/Scenario_GattServer.xaml.cs
    // https://github.com/microsoft/Windows-universal-samples/blob/main/Samples/BluetoothLE/cs/Peripheral/Scenario7_RespondDescriptorRead.xaml.cs
    // https://github.com/microsoft/Windows-universal-samples/blob/main/Samples/BluetoothLE/cs/Peripheral/Scenario1_CreateGattService.xaml.cs
    public sealed class BleManager : IBleManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Raw bytes of the workstation GUID, broadcast as service data by StartAdvertising; null
        /// until InitializeBleTransceiver runs.
        /// </summary>
        private byte[] _pcIdentifier = null!;

        private GattServiceProvider _serviceProvider = null!;
        private GattLocalCharacteristic _commandsCharacteristic = null!;
        /// <summary>
        /// Created once per successful initialization and returned again on repeated calls; Cleanup
        /// detaches it and clears the field.
        /// </summary>
        private BleTransceiver _transceiver = null!;
        /// <summary>
        /// Known subscribed clients keyed by session device id, compared case-insensitively. The
        /// subscription handler fills it, and session loss or Cleanup empties it. Every access goes
        /// through _clientsLock because only event callbacks touch it.
        /// </summary>
        private readonly Dictionary<string, GattSubscribedClient> _clientsByDeviceId = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _clientsLock = new();
        /// <summary>
        /// Set only after the characteristic and its handlers are in place; while true,
        /// InitializeBleTransceiver returns the existing transceiver without rebuilding anything.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Single byte returned to every characteristic read; it is 0 until SetCanLogon is called,
        /// and a change takes effect on the next read.
        /// </summary>
        private byte _canLogon;

        public event EventHandler<string> BleClientConnected;
        public event EventHandler<string> BleClientDisconnected;
        /// <summary>
        /// Raised with true only when the provider reports Started; every other status,
        /// StopAdvertising and Cleanup raise false.
        /// </summary>
        public event EventHandler<bool> AdvertisingStateChanged;

        public BleManager(
            ILogger<BleManager> logger)
        {
            _logger = logger;
        }

        public void SetCanLogon(byte canLogon) => _canLogon = canLogon;

        public async Task<IBleTransceiver> InitializeBleTransceiver(Guid workstationId)
        {
            // Stored before the initialized check, so a repeated call with a different id still
            // changes what the next StartAdvertising broadcasts, even though the provider is
            // reused. ToByteArray gives 16 bytes with the first three GUID fields in little-endian
            // order.
            _pcIdentifier = workstationId.ToByteArray();

            if (_isInitialized)
            {
                _logger.LogWarning("BleManager is already initialized. Skipping.");
                return _transceiver;
            }

            try
            {
                // Check Bluetooth adapter and peripheral support
                BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync() ??
                    throw new Exception("Bluetooth adapter not found. Please ensure Bluetooth is enabled on your device.");

                // Adapter presence alone is not enough: the radio must be on and the adapter must
                // support the peripheral role, or these checks throw before any GATT object is
                // created.
                if (!await BleUtils.IsBluetoothOnAsync(adapter, _logger))
                    throw new Exception("Bluetooth is not turned ON. Please turn ON Bluetooth in Windows Settings.");

                if (!adapter.IsPeripheralRoleSupported)
                    throw new Exception("This device does not support Bluetooth LE Peripheral role.");

                _logger.LogInformation("Bluetooth OK");

                // Create GATT service provider
                _logger.LogInformation("Creating service with UUID: {ServiceUuid}", BleDefines.ServiceUuid);
                // Can throw after one retry on ResourceInUse; the catch below then runs Cleanup
                // again and rethrows.
                var serviceProviderResult = await CreateGattServiceProviderAsync();
                _serviceProvider = serviceProviderResult.ServiceProvider;

                // Hooked before any advertising starts so the first status change is seen; Cleanup
                // unhooks it.
                _serviceProvider.AdvertisementStatusChanged += ServiceProvider_AdvertisementStatusChanged;

                // Create characteristic with required properties
                _logger.LogInformation("Creating characteristic with UUID: {CharacteristicUuid}", BleDefines.CharacteristicUuid);

                // Read requests are answered by Characteristic_ReadRequested; Write and Notify are
                // declared here, and the characteristic is handed to BleTransceiver below.
                var parameters = new GattLocalCharacteristicParameters
                {
                    CharacteristicProperties =
                        GattCharacteristicProperties.Read |
                        GattCharacteristicProperties.Write |
                        GattCharacteristicProperties.Notify,
                    UserDescription = "Data Transfer Characteristic"
                };

                var characteristicResult = await _serviceProvider.Service
                    .CreateCharacteristicAsync(BleDefines.CharacteristicUuid, parameters);

                if (characteristicResult.Error != BluetoothError.Success)
                {
                    // ResourceInUse tears down partial state before throwing; the catch below then
                    // calls Cleanup a second time, which finds the fields already cleared.
                    if (characteristicResult.Error == BluetoothError.ResourceInUse)
                    {
                        Cleanup(); // Perform cleanup to release resources
                        throw new Exception("Characteristic resource in use. Please ensure proper cleanup before re-initialization.");
                    }
                    else
                    {
                        throw new Exception($"Failed to create characteristic: {characteristicResult.Error}");
                    }
                }

                _commandsCharacteristic = characteristicResult.Characteristic;

                // Built before the subscription handler is hooked, because that handler ignores
                // clients while _transceiver is null.
                _transceiver = new BleTransceiver(_commandsCharacteristic, _logger);

                _commandsCharacteristic.SubscribedClientsChanged += Characteristic_SubscribedClientsChanged;
                _commandsCharacteristic.ReadRequested += Characteristic_ReadRequested;

                _isInitialized = true;
                _logger.LogInformation("BleManager initialization completed successfully");

                return _transceiver;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize BleManager");

                // Unhooks handlers and resets fields so a later call can start over; the exception
                // still reaches the caller.
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// This async void event handler takes a deferral so the read stays open while the request
        /// is awaited, and it logs exceptions here because no caller can observe them. The response
        /// is always one byte, e.g. after SetCanLogon(1) a central reads 0x01.
        /// </summary>
        private async void Characteristic_ReadRequested(GattLocalCharacteristic sender, GattReadRequestedEventArgs args)
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                // Read into a local once so the logged value matches the value sent.
                byte value = _canLogon;
                var writer = new DataWriter();
                writer.WriteByte(value);
                request.RespondWithValue(writer.DetachBuffer());

                _logger.LogDebug("CanLogon Read responded with {Value}", value);
                deferral.Complete();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling CanLogon Read request");
            }
        }

        /// <summary>
        /// Only ResourceInUse gets a retry, and only one, with Cleanup run between the attempts.
        /// RadioNotAvailable gets its own log message, and any other error throws directly.
        /// </summary>
        private async Task<GattServiceProviderResult> CreateGattServiceProviderAsync()
        {
            var result = await GattServiceProvider.CreateAsync(BleDefines.ServiceUuid);

            if (result.Error == BluetoothError.Success)
                return result;

            if (result.Error == BluetoothError.ResourceInUse)
            {
                _logger.LogWarning("GATT service resource in use; cleaning up and retrying once.");
                // Unhooks handlers held by any earlier provider and characteristic before the
                // second CreateAsync.
                Cleanup();

                // Retry once
                var retry = await GattServiceProvider.CreateAsync(BleDefines.ServiceUuid);

                if (retry.Error == BluetoothError.Success)
                    return retry;

                throw new Exception($"Failed to create GATT service after cleanup: {retry.Error}");
            }

            if (result.Error == BluetoothError.RadioNotAvailable)
            {
                _logger.LogError("Bluetooth radio is not available. Turn Bluetooth ON in Windows Settings.");
                throw new Exception($"Failed to create GATT service: {result.Error}. Turn Bluetooth ON in Windows Settings.");
            }

            throw new Exception($"Failed to create GATT service: {result.Error}");
        }

        public void StartAdvertising()
        {
            // Guards against calls before initialization or after Cleanup, both of which leave the
            // provider null.
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("Service provider is not initialized. Call InitializeBleTransceiver first.");
            }

            var writer = new DataWriter();

            // Copies the identifier bytes one by one into the service-data buffer.
            if (_pcIdentifier != null)
            {
                foreach (byte b in _pcIdentifier)
                {
                    writer.WriteByte(b);
                }
            }

            IBuffer data = writer.DetachBuffer();

            GattServiceProviderAdvertisingParameters parameters = new GattServiceProviderAdvertisingParameters
            {
                IsConnectable = true,
                IsDiscoverable = true,
                ServiceData = data
            };

            // Does not raise AdvertisingStateChanged itself; true arrives later through
            // ServiceProvider_AdvertisementStatusChanged once the status becomes Started.
            _serviceProvider.StartAdvertising(parameters);

            _logger.LogInformation("Started advertising");
        }

        public void StopAdvertising()
        {
            // Null-conditional, so without a provider this only logs and raises the event. False
            // is raised immediately rather than waiting for the provider's own status event.
            _serviceProvider?.StopAdvertising();
            _logger.LogInformation("Stopped advertising.");
            AdvertisingStateChanged?.Invoke(this, false);
        }

        private void ServiceProvider_AdvertisementStatusChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
        {
            var status = sender.AdvertisementStatus;
            // Aborted is logged as a warning with args.Error; any other status is logged at
            // information level.
            if (status == GattServiceProviderAdvertisementStatus.Aborted)
            {
                _logger.LogWarning("Advertisement status: {AdvertisementStatus}, Error: {Error}", status, args.Error);
            }
            else
            {
                _logger.LogInformation("Advertisement status: {AdvertisementStatus}", status);
            }
            bool isAdvertising = status == GattServiceProviderAdvertisementStatus.Started;
            AdvertisingStateChanged?.Invoke(this, isAdvertising);
        }

        /// <summary>
        /// Only adds clients. A client that unsubscribes is not removed here, because removal is
        /// driven by its session status in Session_SessionStatusChanged.
        /// </summary>
        private void Characteristic_SubscribedClientsChanged(GattLocalCharacteristic sender, object args)
        {
            try
            {
                int clientCount = sender.SubscribedClients.Count;
                _logger.LogInformation("Subscribed clients changed. Current count: {ClientCount}", clientCount);

                // Check for any new clients that are connected
                if (clientCount > 0 && _transceiver != null)
                {
                    for (int i = 0; i < sender.SubscribedClients.Count; i++)
                    {
                        GattSubscribedClient client = sender.SubscribedClients[i];
                        // Clients without a session share the key Unknown, so after the first such
                        // client the rest count as already known and raise no event.
                        string deviceId = client.Session?.DeviceId.Id ?? "Unknown";

                        // Check and insert happen under one lock, so a repeated event cannot
                        // register or announce the same device twice.
                        lock (_clientsLock)
                        {
                            if (_clientsByDeviceId.ContainsKey(deviceId))
                            {
                                continue; // Client already known
                            }
                            _clientsByDeviceId[deviceId] = client;
                        }

                        _logger.LogInformation("Client session: {DeviceId}, state: {SessionStatus}", deviceId, client.Session?.SessionStatus ?? GattSessionStatus.Closed);

                        if (client.Session != null)
                        {
                            // Subscribed once per registered device, since the check above skips
                            // ids that are already known.
                            client.Session.SessionStatusChanged += Session_SessionStatusChanged;
                        }

                        _logger.LogInformation("Device connected: {DeviceId}", deviceId);
                        BleClientConnected?.Invoke(this, deviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Characteristic_SubscribedClientsChanged: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Any status other than Active, e.g. Closed, counts as a disconnect.
        /// </summary>
        private void Session_SessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
        {
            // Check if the device is still connected
            if (args.Status == GattSessionStatus.Active)
            {
                return; // Device is still connected
            }

            _logger.LogInformation("Device {DeviceId} disconnected - Session status: {Status}", sender.DeviceId.Id, args.Status);

            RemoveConnectedDevice(sender);
        }

        private void RemoveConnectedDevice(GattSession sender)
        {
            GattSubscribedClient? removedClient;
            string deviceId = sender.DeviceId.Id;
            lock (_clientsLock)
            {
                // Lookup and removal happen under the lock. If the id was never registered,
                // removedClient stays null, yet BleClientDisconnected is still raised below.
                _clientsByDeviceId.TryGetValue(deviceId, out removedClient);
                _clientsByDeviceId.Remove(deviceId);
            }

            if (removedClient?.Session != null)
            {
                // Unhooked before disposal so no further status events from this session reach the
                // handler.
                removedClient.Session.SessionStatusChanged -= Session_SessionStatusChanged;
                removedClient.Session.Dispose(); // Dispose the session to free up resources
            }

            _logger.LogInformation("Connected device removed: {DeviceId}", deviceId);
            BleClientDisconnected?.Invoke(this, deviceId);
        }

        private void ClearClientsAndUnsubscribe()
        {
            Dictionary<string, GattSubscribedClient> copy;
            lock (_clientsLock)
            {
                // Snapshot taken under the lock so handlers are removed outside it. Sessions are
                // only unhooked here; disposal happens only in RemoveConnectedDevice.
                copy = new Dictionary<string, GattSubscribedClient>(_clientsByDeviceId);
                _clientsByDeviceId.Clear();
            }

            foreach (var kvp in copy)
            {
                if (kvp.Value.Session != null)
                    kvp.Value.Session.SessionStatusChanged -= Session_SessionStatusChanged;
            }

            _logger.LogInformation("All connected clients cleared.");
        }

        /// <summary>
        /// Unified cleanup method to release all resources and event handlers.
        /// </summary>
        public void Cleanup()
        {
            // Each step checks for null or resets its field, so a second call finds nothing left
            // to release. Any exception is logged and not rethrown.
            try
            {
                // Release service provider
                if (_serviceProvider != null)
                {
                    _serviceProvider.AdvertisementStatusChanged -= ServiceProvider_AdvertisementStatusChanged;
                    // Advertising is not stopped here; only the status handler is unhooked and the
                    // reference dropped.
                    _serviceProvider = null!;
                }

                // Cleanup clients
                ClearClientsAndUnsubscribe();

                // Cleanup transceiver
                _transceiver?.Detach();
                _transceiver = null!;

                if (_commandsCharacteristic != null)
                {
                    _commandsCharacteristic.ReadRequested -= Characteristic_ReadRequested;
                    _commandsCharacteristic.SubscribedClientsChanged -= Characteristic_SubscribedClientsChanged;
                    _commandsCharacteristic = null!;
                }

                // Cleared after everything else, so the next InitializeBleTransceiver rebuilds the
                // provider, characteristic and transceiver.
                _isInitialized = false;

                _logger.LogInformation("BleManager cleanup completed");

                // Listeners are told advertising is off even if it was never started.
                AdvertisingStateChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during BleManager cleanup");
            }
        }
    }
}
