// Stand-in for 006's Windows GATT server (Peripheral.Helpers.BleManager with its BleTransceiver) and for
// the phones around it: a phone connects only while the workstation advertises, reads the CanLogon byte,
// writes command frames and collects the notifications sent to it; a phone given a signal strength reports it
// (006's RssiUpdateCommand) at each desktop status the workstation sends it, as its heartbeat. Not the product's own code.
using System.Collections.Concurrent;
using System.Text;
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using Valvavan.BLE.Windows;
using Valvavan.BLE.Windows.Peripheral.Commands;
using Valvavan.BLE.Windows.Peripheral.Interface;

namespace BlePhone;

public sealed class PhoneBleManager : IBleManager, IBleTransceiver
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<byte[]>> _phones = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _rssi = new(StringComparer.OrdinalIgnoreCase);
    private Guid? _workstationId;
    private bool _isInitialized;
    private bool _isAdvertising;
    private byte _canLogon;

    public event EventHandler<string>? BleClientConnected;
    public event EventHandler<string>? BleClientDisconnected;
    public event EventHandler<bool>? AdvertisingStateChanged;
    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    /// <summary>The workstation id a scanning phone sees in the service data; null while not advertising.</summary>
    public Guid? AdvertisedWorkstationId => _isAdvertising ? _workstationId : null;

    public Task<IBleTransceiver> InitializeBleTransceiver(Guid workstationId)
    {
        _workstationId = workstationId;
        _isInitialized = true;
        return Task.FromResult<IBleTransceiver>(this);
    }

    public void StartAdvertising()
    {
        if (!_isInitialized)
            throw new InvalidOperationException("Service provider is not initialized. Call InitializeBleTransceiver first.");
        _isAdvertising = true;
        AdvertisingStateChanged?.Invoke(this, true);
    }

    public void StopAdvertising()
    {
        _isAdvertising = false;
        AdvertisingStateChanged?.Invoke(this, false);
    }

    /// <summary>As on Windows: the service goes away and its clients are forgotten without disconnect events.</summary>
    public void Cleanup()
    {
        _isInitialized = false;
        _isAdvertising = false;
        _phones.Clear();
        AdvertisingStateChanged?.Invoke(this, false);
    }

    public void SetCanLogon(byte canLogon) => _canLogon = canLogon;

    public Task<bool> SendAsync(string deviceId, byte[] data)
    {
        if (!_phones.TryGetValue(deviceId, out var inbox))
            return Task.FromResult(false);
        inbox.Enqueue(data);
        // The phone answers the desktop status (code 101) with the signal it hears, after the send returns.
        if (BleIncomingMessage.FromBytes(data)?.CommandCode == 101 && _rssi.TryGetValue(deviceId, out var rssi))
            _ = Task.Run(() => { if (_phones.ContainsKey(deviceId)) Write(deviceId, new RssiUpdateCommand(rssi).ToBytes()); });
        return Task.FromResult(true);
    }

    // The phone's side.

    public void Connect(string deviceId)
    {
        if (!_isAdvertising)
            throw new InvalidOperationException("No workstation is advertising.");
        if (_phones.TryAdd(deviceId, new ConcurrentQueue<byte[]>()))
            BleClientConnected?.Invoke(this, deviceId);
    }

    public void Disconnect(string deviceId)
    {
        if (_phones.TryRemove(deviceId, out _))
            BleClientDisconnected?.Invoke(this, deviceId);
    }

    /// <summary>The signal strength (dBm) the phone hears and reports from now on; null: it stops reporting.</summary>
    public void SetRssi(string deviceId, int? rssi)
    {
        if (rssi is int value)
            _rssi[deviceId] = value;
        else
            _rssi.TryRemove(deviceId, out _);
    }

    public byte ReadCanLogon(string deviceId)
    {
        EnsureConnected(deviceId);
        return _canLogon;
    }

    public void Write(string deviceId, byte[] frame)
    {
        EnsureConnected(deviceId);
        DataReceived?.Invoke(this, new DataReceivedEventArgs(deviceId, frame));
    }

    /// <summary>Writes a command whose payload is the UTF-8 fields joined by NUL, as the phone's commands are.</summary>
    public void WriteCommand(string deviceId, byte commandCode, bool isResponseExpected, params string[] fields)
    {
        var payload = Encoding.UTF8.GetBytes(string.Join('\0', fields));
        Write(deviceId, new BleOutgoingCommand(commandCode, payload, isResponseExpected).ToBytes());
    }

    /// <summary>The notifications received since the last call, decoded; frames too short to decode are skipped.</summary>
    public IReadOnlyList<BleIncomingMessage> TakeNotifications(string deviceId)
    {
        EnsureConnected(deviceId);
        var messages = new List<BleIncomingMessage>();
        while (_phones[deviceId].TryDequeue(out var frame))
            if (BleIncomingMessage.FromBytes(frame) is { } message)
                messages.Add(message);
        return messages;
    }

    private void EnsureConnected(string deviceId)
    {
        if (!_phones.ContainsKey(deviceId))
            throw new InvalidOperationException($"Phone {deviceId} is not connected.");
    }
}
