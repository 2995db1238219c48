/*
 * Immutable event data pairing a device identifier with received bytes, rejecting null for either.
 */
using System;

namespace Valvavan.BLE.Windows;

public sealed class DataReceivedEventArgs : EventArgs
{
    public string DeviceId { get; }
    public byte[] Data { get; }

    public DataReceivedEventArgs(string deviceId, byte[] data)
    {
        DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        // Stores the caller's array itself, not a copy.
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }
}
