/*
 * Hosts a Bluetooth LE GATT peripheral on the workstation. The constructor starts creating one
 * service with a single characteristic that can be read, written and subscribed to. Advertising,
 * with the workstation id as service data, starts whenever the session is reported locked. Text
 * written to the characteristic is dispatched by its prefix: RSSI reports feed a sliding distance
 * window that publishes a lock request and stops advertising when the phone stays too far away, a
 * name report is forwarded, and colon-separated credentials are published as password or
 * certificate logon messages. Results leave the module only through the pub/sub bus, and handler
 * errors are logged rather than rethrown.
 */
using SolriRio.Common.PubSubMessages.BLE;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using ServiceLibrary.Implementation.Settings;
using System.IO;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace ServiceLibrary.Implementation.Modules.BLE
{
    /// <summary>
    /// Holds the GATT provider and characteristic created during initialization. Both stay null
    /// until InitializeBluetoothLE succeeds, so members that use them must cope with null.
    /// </summary>
    internal class BLEModule
    {
        /// <summary>
        /// Template for the service and characteristic UUIDs. GenerateServiceUuid and
        /// GenerateCharacteristicUuid replace only its first two bytes.
        /// </summary>
        private readonly Guid BaseUuid = Guid.Parse("0000ABCD-0000-1000-8000-00805F9B34FB");
        // Dummy logger path
        private readonly string LogFilePath = @"C:\temp\rssi_log.csv";
        // Define the window size, the majority need, and proximity lock threshold
        private const int DISTANCE_WINDOW_SIZE = 10;
        /// <summary>
        /// A lock needs at least 8 of the 10 buffered distances above the threshold, so up to two
        /// close readings in a run of far ones still allow the lock.
        /// </summary>
        private const int DISTANCE_WINDOW_MAJORITY = 8;
        /// <summary>
        /// The constructor replaces this initial value with the ProximityLockDistance setting. It
        /// is both the lock threshold and the scale for the signal level percentage.
        /// </summary>
        private readonly int _proximityLockDistance = 10; // meters
        /// <summary>
        /// Sliding window of the most recent computed distances, oldest first, holding at most
        /// DISTANCE_WINDOW_SIZE entries.
        /// </summary>
        private readonly Queue<double> _distanceWindow = new Queue<double>();
        /// <summary>
        /// Guards _distanceWindow, because the async write handlers can run overlapping RSSI
        /// reports.
        /// </summary>
        private readonly object _distanceWindowLock = new object();

        private readonly IWorkstationHelper _workstationHelper;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<BLEModule> _logger;

        private GattServiceProvider _serviceProvider;
        private GattLocalCharacteristic _characteristic;
        private BluetoothLEDevice _connectedDevice;
        /// <summary>
        /// Read once at construction. Its Id must parse as a Guid for advertising to start.
        /// </summary>
        private WorkstationInfo _workstationInfo;

        public BLEModule(IWorkstationInfoProvider workstationInfoProvider,
                        ISettingsManager<ServiceSettings> serviceSettingsManager,
                        IWorkstationHelper workstationHelper,
                        IMetaPubSub metaPubSub,
                        ILogger<BLEModule> logger)
        {
            _workstationInfo = workstationInfoProvider.GetWorkstationInfo();

            _workstationHelper = workstationHelper;
            _metaPubSub = metaPubSub;
            _logger = logger;
            // This subscription is made before BLE initialization completes, so a lock message can
            // arrive while _serviceProvider is still null. StartAdvertising then skips the
            // provider call.
            _metaPubSub.Subscribe<SessionStateChangedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<SessionStateChangedMessage>(SessionStateChanged, _logger));
            _proximityLockDistance = serviceSettingsManager.Settings.ProximityLockDistance;
            // Initialization is started without awaiting so construction does not block. A fault
            // is only logged, which leaves the module without a provider or characteristic and
            // with no retry.
            InitializeBluetoothLE().ContinueWith(t => _logger.LogError("Failed to initialize BLE: " + t.Exception?.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task InitializeBluetoothLE()
        {
            _logger.LogInformation("Starting BLE Peripheral Server...");
            // With 0x1234, bytes 0 and 1 become 0x34 and 0x12. Because Guid stores its first group
            // little-endian, the result is 00001234-0000-1000-8000-00805F9B34FB.
            Guid serviceUuid = GenerateServiceUuid(0x1234);
            _logger.LogInformation($"Creating service with UUID: {serviceUuid}");
            GattServiceProviderResult result = await GattServiceProvider.CreateAsync(serviceUuid);
            if (result.Error != BluetoothError.Success)
            {
                throw new Exception($"Failed to create GATT service: {result.Error}");
            }

            _serviceProvider = result.ServiceProvider;
            _serviceProvider.AdvertisementStatusChanged += ServiceProvider_AdvertisementStatusChanged;

            Guid characteristicUuid = GenerateCharacteristicUuid(0x1235);
            _logger.LogInformation($"Creating characteristic with UUID: {characteristicUuid}");
            // Writes require an encrypted link, so credentials and RSSI reports are accepted only
            // over a paired, encrypted connection.
            GattLocalCharacteristicParameters parameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify | GattCharacteristicProperties.Read,
                WriteProtectionLevel = GattProtectionLevel.EncryptionRequired,
                UserDescription = "Data Transfer Characteristic"
            };

            var characteristicResult = await _serviceProvider.Service.CreateCharacteristicAsync(characteristicUuid, parameters);
            if (characteristicResult.Error != BluetoothError.Success)
            {
                throw new Exception($"Failed to create characteristic: {characteristicResult.Error}");
            }
            _characteristic = characteristicResult.Characteristic;

            // Handlers are attached only once the characteristic exists, so none of them can fire
            // before this point.
            _characteristic.ReadRequested += Characteristic_ReadRequested;
            _characteristic.WriteRequested += Characteristic_WriteRequested;
            _characteristic.SubscribedClientsChanged += Characteristic_SubscribedClientsChanged;

            // A lock message that arrived before the provider existed produced no advertising.
            // Checking the current session state here starts advertising in that case.
            if (_workstationHelper.IsActiveSessionLocked())
            {
                StartAdvertising();
            }
        }

        /// <summary>
        /// Only a locked state starts advertising; an unlock message does nothing. Advertising
        /// therefore continues until StopAdvertising runs after a proximity lock.
        /// </summary>
        private Task SessionStateChanged(SessionStateChangedMessage message)
        {
            if (message.IsLocked)
                StartAdvertising();
            return Task.CompletedTask;
        }

        private void ServiceProvider_AdvertisementStatusChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
        {
            _logger.LogInformation($"New Advertisement Status: {sender.AdvertisementStatus}");
        }

        // Custom method to start advertising
        private void StartAdvertising()
        {
            // Guid.Parse throws if the workstation id is not a GUID. That failure and any
            // advertising failure are logged and swallowed, and the peripheral is left not
            // advertising.
            try
            {
                // Convert workstation GUID to byte array
                var workstationGuid = Guid.Parse(_workstationInfo.Id);
                // ToByteArray yields 16 bytes with the first three groups in little-endian order,
                // and this byte order is what appears in the service data.
                byte[] serviceAdvertisingData = workstationGuid.ToByteArray();

                DataWriter dataWriter = new DataWriter();
                foreach (var b in serviceAdvertisingData)
                {
                    dataWriter.WriteByte(b);
                }
                var serviceBuffer = dataWriter.DetachBuffer();

                var advertisingParameters = new GattServiceProviderAdvertisingParameters
                {
                    IsConnectable = true,
                    IsDiscoverable = true, // Default advertising
                    ServiceData = serviceBuffer // Add GUID to service data
                };

                // Null-conditional because this can run before initialization has created the
                // provider.
                _serviceProvider?.StartAdvertising(advertisingParameters);
                _logger.LogInformation("Started advertising with service data...");
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to start advertising: " + ex.Message);
            }
        }

        // Custom method to stop advertising
        private void StopAdvertising()
        {
            if (_serviceProvider != null)
            {
                _serviceProvider.StopAdvertising();
                _logger.LogInformation("Stopped advertising.");
                // Tells subscribers the phone link is considered gone. The matching true is
                // published after each handled write.
                _metaPubSub.Publish(new IsConnectedByBluetoothMessage(false));
            }
        }

        /// <summary>
        /// Puts the low byte of the id into byte 0 and the high byte into byte 1. These are the low
        /// 16 bits of the Guid's first group.
        /// </summary>
        private Guid GenerateServiceUuid(ushort serviceId)
        {
            var uuidBytes = BaseUuid.ToByteArray();
            uuidBytes[0] = (byte)(serviceId & 0xFF);
            uuidBytes[1] = (byte)((serviceId >> 8) & 0xFF);
            return new Guid(uuidBytes);
        }

        /// <summary>
        /// Built the same way as GenerateServiceUuid, so 0x1235 yields
        /// 00001235-0000-1000-8000-00805F9B34FB.
        /// </summary>
        private Guid GenerateCharacteristicUuid(ushort characteristicId)
        {
            var uuidBytes = BaseUuid.ToByteArray();
            uuidBytes[0] = (byte)(characteristicId & 0xFF);
            uuidBytes[1] = (byte)((characteristicId >> 8) & 0xFF);
            return new Guid(uuidBytes);
        }

        /// <summary>
        /// Only logs; the subscriber count drives no other behavior in this module.
        /// </summary>
        private void Characteristic_SubscribedClientsChanged(GattLocalCharacteristic sender, object args)
        {
            int subscribedClientsCount = sender.SubscribedClients.Count;
            _logger.LogInformation($"Subscribed clients changed. Current count: {subscribedClientsCount}");

            if (subscribedClientsCount > 0)
            {
                _logger.LogInformation("At least one client is subscribed.");
            }
            else
            {
                _logger.LogInformation("No clients are currently subscribed.");
            }
        }

        /// <summary>
        /// Only logs the device's connection status.
        /// </summary>
        private void ConnectedDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                _logger.LogInformation("Device connected");
            }
            else
            {
                _logger.LogInformation("Device disconnected");
            }
        }

        // Helper to check peripheral role support
        private async Task<bool> CheckPeripheralRoleSupportAsync()
        {
            var adapter = await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync();
            if (adapter != null)
            {
                return adapter.IsPeripheralRoleSupported;
            }
            return false;
        }

        /// <summary>
        /// This is an async void event handler. The deferral keeps the request open across the
        /// await until Complete is called.
        /// </summary>
        private async void Characteristic_ReadRequested(GattLocalCharacteristic sender, GattReadRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                var request = await args.GetRequestAsync();

                var dataWriter = new DataWriter();
                // Every read gets this same fixed string, whichever client asks.
                dataWriter.WriteString("Hello from PC!");

                request.RespondWithValue(dataWriter.DetachBuffer());

                deferral.Complete(); // Notify system that the response is complete
                _logger.LogInformation("Read request handled.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Error handling read request: " + ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on the text the client wrote. The 'RSSI:' and 'phoneName:' prefixes are
        /// checked first, and anything else is parsed as credentials.
        /// </summary>
        private async void Characteristic_WriteRequested(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();

            try
            {
                var request = await args.GetRequestAsync();
                string receivedData;
                if (request.Value != null)
                {
                    var reader = DataReader.FromBuffer(request.Value);
                    receivedData = reader.ReadString(request.Value.Length);

                    if (receivedData.AsSpan().StartsWith("RSSI:"))
                    {
                        // Parses everything after the five-character prefix, so 'RSSI:-60' gives
                        // -60. Non-numeric text is ignored without an error or log entry.
                        if (int.TryParse(receivedData.AsSpan(5), out int rssiValue))
                        {
                            var resultString = await ProcessRssiValue(rssiValue);
                            _logger.LogInformation($"Received data: {receivedData} dBm, {resultString}");
                        }
                    }
                    else if (receivedData.AsSpan().StartsWith("phoneName:"))
                    {
                        // Substring(10) skips exactly the ten characters of 'phoneName:', so
                        // 'phoneName:abc' yields 'abc'.
                        string phoneName = receivedData.Substring(DISTANCE_WINDOW_SIZE);
                        await _metaPubSub.Publish(new NameChangedMessage(phoneName));
                    }
                    else
                    {
                        var data = receivedData.AsSpan();
                        _logger.LogInformation("Sended unlock message");

                        // If there is no colon, or the first colon is at index 0 (an empty user
                        // name), nothing is published.
                        int firstSeparatorIndex = data.IndexOf(':');
                        if (firstSeparatorIndex > 0)
                        {
                            var lastSeparatorIndex = data.Slice(firstSeparatorIndex + 1).IndexOf(':');
                            // With exactly one colon, 'user:secret' becomes user name 'user' and
                            // password 'secret'; the password may be empty.
                            if (lastSeparatorIndex < 0)
                            {
                                //password
                                var username = data.Slice(0, firstSeparatorIndex).ToString();
                                var password = data.Slice(firstSeparatorIndex + 1).ToString();
                                await _metaPubSub.Publish(new LogonWithPasswordMessage(string.Empty, string.Empty, username, password));
                            }
                            else
                            {
                                //cert VSC
                                lastSeparatorIndex += firstSeparatorIndex + 1;
                                // lastSeparatorIndex now holds an absolute index. For
                                // 'u:p1:p2:key' the colons give first 1, last 4 and second 7, so
                                // the slices are 'u', 'p1', 'p2' and 'key', and any later colons
                                // stay inside the access key. With no third colon, IndexOf returns
                                // -1, second equals last, and nothing is published.
                                int secondSeparatorIndex = data.Slice(lastSeparatorIndex + 1).IndexOf(':') + lastSeparatorIndex + 1;
                                if (secondSeparatorIndex > lastSeparatorIndex)
                                {
                                    var username = data.Slice(0, firstSeparatorIndex).ToString();
                                    var passwordEncr = data.Slice(firstSeparatorIndex + 1, lastSeparatorIndex - firstSeparatorIndex - 1).ToString();
                                    var vscPassword = data.Slice(lastSeparatorIndex + 1, secondSeparatorIndex - lastSeparatorIndex - 1).ToString();
                                    var vscAccesKey = data.Slice(secondSeparatorIndex + 1).ToString();
                                    await _metaPubSub.Publish(new LogonWithCertMessage(string.Empty, vscAccesKey, string.Empty, vscPassword, username, passwordEncr, false));
                                }
                            }
                        }
                    }
                }

                // Published for every write that reaches this point, whatever its content and
                // whether or not it was parsed.
                await _metaPubSub.Publish(new IsConnectedByBluetoothMessage(true));
                // Respond to the write request
                request.Respond();
                // Reached only when every step above succeeded; on an exception the catch block
                // just logs.
                deferral.Complete(); // Notify system that the response is complete
            }
            catch (Exception ex)
            {
                _logger.LogError("Error handling write request: " + ex.Message);
            }
        }

        // Process RSSI value and calculate distance
        private async Task<string> ProcessRssiValue(int rssi)
        {
            // Calculate distance
            double distance = Math.Pow(10, (-48.0 - rssi) / 28.0);
            // Worked values: RSSI -76 gives 10^1 = 10 m, -48 gives 1 m and -104 gives 100 m. Each
            // further 28 dB of weaker signal multiplies the distance by ten.
            distance = Math.Round(distance, 2);

            // Calculate RSSI signal level
            int rssiLevel = (int)(100 - (distance / _proximityLockDistance) * 100);
            // With a 10 m threshold, 1 m gives level 90 and 10 m gives 0. Distances beyond the
            // threshold give negative levels, and the int cast truncates toward zero.
            await _metaPubSub.Publish(new SignalLevelMessage(rssiLevel));

            // Log RSSI and distance to CSV file
            LogToCSV(rssi, distance);

            // Add new value to the window and take action if needed
            bool thresholdExceeded = false;
            // Enqueue, trim and count happen under one lock, so concurrent reports cannot
            // interleave between those steps.
            lock (_distanceWindowLock)
            {
                _distanceWindow.Enqueue(distance);

                // Remove the oldest value if window is full
                if (_distanceWindow.Count > DISTANCE_WINDOW_SIZE)
                {
                    // Dropping the oldest entry keeps the window at ten. No decision is made until
                    // it is full, so the first nine reports after start or after a lock never
                    // trigger one.
                    _distanceWindow.Dequeue();
                }

                // lock if phone disconnects and reduce number of false locks
                if (_distanceWindow.Count == DISTANCE_WINDOW_SIZE && _distanceWindow.Count(d => d > _proximityLockDistance) >= DISTANCE_WINDOW_MAJORITY)
                {
                    // Only distances strictly above the threshold count; exactly 10 m does not.
                    // Clearing the window means ten new readings must accumulate before another
                    // lock can be requested.
                    thresholdExceeded = true;
                    // Clear window
                    _distanceWindow.Clear();
                }
            }

            // Action taken if the majority is met for some distance
            if (thresholdExceeded)
            {
                _logger.LogInformation($"Lock PC after distance was bigger than {_proximityLockDistance} meters for {DISTANCE_WINDOW_MAJORITY} out of {DISTANCE_WINDOW_SIZE} readings");
                // Runs after the lock statement because await is not allowed inside it.
                // Advertising restarts only when a later locked-session message arrives.
                await _metaPubSub.Publish(new LockWorkstationMessage());
                StopAdvertising();
            }
            // The returned text is used only in the write handler's log line.
            return $"Distance: {distance:F2} meters";
        }

        /// <summary>
        /// Called for every parsed RSSI report. Any file system failure is logged and does not
        /// affect the distance logic.
        /// </summary>
        private void LogToCSV(int rssi, double distance)
        {
            try
            {
                // Ensure directory exists
                string directory = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Create file with header if it does not exist
                if (!File.Exists(LogFilePath))
                {
                    // The header is written only when the file does not yet exist.
                    File.WriteAllText(LogFilePath, "Timestamp,RSSI (dBm),Distance (m)\n");
                }

                // Prepare log entry
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Uses local time with milliseconds, and the entry's fields are separated by tabs.
                string logEntry = $"{timestamp}\t{rssi}\t{distance:F2}\n";

                // Appends log entry to the file
                File.AppendAllText(LogFilePath, logEntry);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error writing to log file: " + ex.Message);
            }
        }
    }
}
