/*
 * Bridges a local GATT characteristic and byte-array messages. A client's write comes in through
 * the WriteRequested handler, which copies the value, answers the write when asked and raises
 * DataReceived with the writer's device id. SendAsync goes the other way: it finds the subscribed
 * client whose session has that device id and notifies it. Detach stops both directions through
 * the flag SendAsync checks first.
 */
using Valvavan.BLE.Windows.Peripheral.Interface;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Valvavan.BLE.Windows.Peripheral.Helpers
{
    /// <summary>
    /// Moves raw messages over the commands characteristic: writes from a client are raised as
    /// DataReceived, sends go out as notifications to the subscribed client of that device.
    /// </summary>
    public sealed class BleTransceiver : IBleTransceiver
    {
        private readonly GattLocalCharacteristic _characteristic;
        private readonly ILogger _logger;
        /// <summary>
        /// Set once by Detach and never cleared.
        /// </summary>
        private bool _isDetached;

        public event EventHandler<DataReceivedEventArgs>? DataReceived;

        public BleTransceiver(GattLocalCharacteristic characteristic, ILogger logger)
        {
            _characteristic = characteristic;
            _logger = logger;
            _characteristic.WriteRequested += Characteristic_WriteRequested;
        }

        public async Task<bool> SendAsync(string deviceId, byte[] data)
        {
            if (_isDetached)
                return false;

            try
            {
                // Device ids are compared ignoring case, as the peripheral's dictionary of
                // connected phones does.
                GattSubscribedClient? client = _characteristic.SubscribedClients.FirstOrDefault(c =>
                    string.Equals(c.Session?.DeviceId.Id, deviceId, StringComparison.OrdinalIgnoreCase));
                if (client == null)
                {
                    _logger.LogWarning("Cannot notify {DeviceId}: it is not subscribed", deviceId);
                    return false;
                }

                var writer = new DataWriter();
                writer.WriteBytes(data);
                // DetachBuffer hands the written bytes over as the IBuffer the notify call takes.
                // Only the one matching client is notified.
                GattClientNotificationResult result = await _characteristic.NotifyValueAsync(writer.DetachBuffer(), client);
                if (result.Status != GattCommunicationStatus.Success)
                    _logger.LogWarning("Notify to {DeviceId} failed: {Status}", deviceId, result.Status);

                return result.Status == GattCommunicationStatus.Success;
            }
            catch (Exception ex)
            {
                // Failures surface as false, never as an exception, so callers test only the
                // result.
                _logger.LogError(ex, "Error notifying {DeviceId}", deviceId);
                return false;
            }
        }

        /// <summary>
        /// async void is needed to match the WinRT event signature; the deferral is completed
        /// whatever happens.
        /// </summary>
        private async void Characteristic_WriteRequested(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
        {
            // The deferral keeps the write request open across the awaits below. The finally block
            // completes it on every path.
            var deferral = args.GetDeferral();
            try
            {
                var request = await args.GetRequestAsync();
                var data = new byte[request.Value.Length];
                DataReader.FromBuffer(request.Value).ReadBytes(data);

                // The answer to a WriteWithResponse write is sent before DataReceived runs, so the
                // phone's write is acknowledged before its command is handled.
                if (request.Option == GattWriteOption.WriteWithResponse)
                    request.Respond();

                DataReceived?.Invoke(this, new DataReceivedEventArgs(args.Session.DeviceId.Id, data));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling Write request");
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Stops receiving; later sends return false.
        /// </summary>
        public void Detach()
        {
            _isDetached = true;
            _characteristic.WriteRequested -= Characteristic_WriteRequested;
        }
    }
}
