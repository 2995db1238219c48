using System;
using System.Threading.Tasks;

namespace Valvavan.BLE.Windows;

/// <summary>
/// Separates data exchange from the connection and advertising lifecycle in IBleManager.
/// </summary>
public interface IBleTransceiver
{
    /// <summary>
    /// Occurs when new data is received from a connected BLE device.
    /// The event argument provides the device identifier and the received byte array.
    /// </summary>
    event EventHandler<DataReceivedEventArgs> DataReceived;

    /// <summary>
    /// Sends a byte array to the specified connected BLE device.
    /// </summary>
    /// <param name="deviceId">The identifier of the target BLE device.</param>
    /// <param name="data">The binary payload to transmit.</param>
    /// <returns>
    /// A task that represents the asynchronous send operation.
    /// The task result is true if the data was sent successfully; otherwise, false.
    /// </returns>
    Task<bool> SendAsync(string deviceId, byte[] data);
}
