using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using Valvavan.BLE.Windows.Peripheral.Commands;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.BLE.Windows.Peripheral
{
    /// <summary>
    /// The workstation side of the phone protocol over an <see cref="IBleManager"/>: tracks the
    /// connected phones, hands each command frame a phone writes to the command processor and
    /// notifies the phone with its answer, raises the RSSI a phone reports, and tells the phones
    /// whether the workstation can log on.
    /// </summary>
    public sealed class BlePeripheral : IDisposable
    {
        /// <summary>
        /// Command code of <see cref="DesktopStatusCommand"/> (the phone's commands use 1..4, RSSI
        /// update 100, disconnect request 103).
        /// </summary>
        private const byte DesktopStatusCommandCode = 101;

        private const byte RssiUpdateCommandCode = 100;

        private readonly IBleManager _bleManager;
        private readonly IBleCommandProcessor _commandProcessor;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, BleConnectedDevice> _connectedDevices = new(StringComparer.OrdinalIgnoreCase);
        private IBleTransceiver? _transceiver;
        private byte _canLogon;

        public event EventHandler<BleConnectedDevice>? DeviceConnected;
        public event EventHandler<BleConnectedDevice>? DeviceDisconnected;

        /// <summary>
        /// A phone's <see cref="RssiUpdateCommand"/>: its device id and the signal it hears, in dBm.
        /// </summary>
        public event EventHandler<(string DeviceId, int Rssi)>? RssiReceived;

        /// <summary>
        /// TRUE while advertising is active
        /// </summary>
        public event EventHandler<bool>? AdvertisingStateChanged;

        public ICollection<BleConnectedDevice> ConnectedDevices => _connectedDevices.Values;

        public BlePeripheral(IBleManager bleManager, IBleCommandProcessor commandProcessor, ILogger logger)
        {
            _bleManager = bleManager;
            _commandProcessor = commandProcessor;
            _logger = logger;

            _bleManager.BleClientConnected += OnBleClientConnected;
            _bleManager.BleClientDisconnected += OnBleClientDisconnected;
            _bleManager.AdvertisingStateChanged += OnAdvertisingStateChanged;
        }

        public async Task InitializeAsync(Guid workstationId)
        {
            var transceiver = await _bleManager.InitializeBleTransceiver(workstationId);

            // The manager hands back the same transceiver while it stays initialized, so the
            // handler is moved rather than added twice.
            if (_transceiver != null)
                _transceiver.DataReceived -= OnDataReceived;
            _transceiver = transceiver;
            _transceiver.DataReceived += OnDataReceived;
        }

        public void StartAdvertising() => _bleManager.StartAdvertising();

        public void StopAdvertising() => _bleManager.StopAdvertising();

        /// <summary>
        /// Sets the value phones read and notifies every connected phone of it.
        /// </summary>
        public void BroadcastCanLogon(byte canLogon)
        {
            _canLogon = canLogon;
            _bleManager.SetCanLogon(canLogon);

            foreach (var deviceId in _connectedDevices.Keys)
                _ = SendAsync(deviceId, new DesktopStatusCommand(DesktopStatusCommandCode, canLogon, false));
        }

        /// <summary>
        /// Notifies the phone of the current desktop status; false when it is not connected or the
        /// notification failed.
        /// </summary>
        public Task<bool> SendHeartbeatAsync(string deviceId)
        {
            if (!_connectedDevices.ContainsKey(deviceId))
                return Task.FromResult(false);

            return SendAsync(deviceId, new DesktopStatusCommand(DesktopStatusCommandCode, _canLogon, false));
        }

        private async Task<bool> SendAsync(string deviceId, BleOutgoingCommand command)
        {
            var transceiver = _transceiver;
            if (transceiver == null)
                return false;

            return await transceiver.SendAsync(deviceId, command.ToBytes());
        }

        /// <summary>
        /// async void is needed to match the event signature; exceptions must be caught here.
        /// </summary>
        private async void OnDataReceived(object? sender, DataReceivedEventArgs e)
        {
            try
            {
                var message = BleIncomingMessage.FromBytes(e.Data);
                if (message == null)
                {
                    _logger.LogWarning("Dropped {Length} bytes from {DeviceId}: shorter than a command header", e.Data.Length, e.DeviceId);
                    return;
                }

                if (message.CommandCode == RssiUpdateCommandCode)
                {
                    RssiReceived?.Invoke(this, (e.DeviceId, new RssiUpdateCommand(message).Rssi));
                    return;
                }

                _logger.LogInformation("Command {CommandCode} received from {DeviceId}", message.CommandCode, e.DeviceId);
                var response = await _commandProcessor.ProcessCommandAsync(e.DeviceId, new BleIncomingCommand(message));
                if (response != null && !await SendAsync(e.DeviceId, response))
                    _logger.LogWarning("Response {CommandCode} to {DeviceId} was not delivered", response.CommandCode, e.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing data from {DeviceId}", e.DeviceId);
            }
        }

        private void OnBleClientConnected(object? sender, string deviceId)
        {
            var device = new BleConnectedDevice(deviceId);
            if (_connectedDevices.TryAdd(deviceId, device))
                DeviceConnected?.Invoke(this, device);
        }

        /// <summary>
        /// The device is removed before the event, so handlers count only the phones still there.
        /// </summary>
        private void OnBleClientDisconnected(object? sender, string deviceId)
        {
            if (_connectedDevices.TryRemove(deviceId, out var device))
                DeviceDisconnected?.Invoke(this, device);
        }

        private void OnAdvertisingStateChanged(object? sender, bool isAdvertising)
        {
            AdvertisingStateChanged?.Invoke(this, isAdvertising);
        }

        /// <summary>
        /// Detaches from the manager and releases its Bluetooth resources, so the next peripheral
        /// initializes it afresh.
        /// </summary>
        public void Dispose()
        {
            _bleManager.BleClientConnected -= OnBleClientConnected;
            _bleManager.BleClientDisconnected -= OnBleClientDisconnected;
            _bleManager.AdvertisingStateChanged -= OnAdvertisingStateChanged;
            if (_transceiver != null)
                _transceiver.DataReceived -= OnDataReceived;
            _transceiver = null;

            _bleManager.Cleanup();
            _connectedDevices.Clear();
        }
    }
}
