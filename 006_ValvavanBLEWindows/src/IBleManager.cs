using System;
using System.Threading.Tasks;

namespace Valvavan.BLE.Windows;

/// <summary>
/// Raises connection events with the client's device ID as a plain string rather than a dedicated
/// event-args type.
/// </summary>
public interface IBleManager
{
    /// <summary>
    /// Event triggered when a BLE client (device) successfully connects to the workstation.
    /// The event argument is the client's device ID.
    /// </summary>
    event EventHandler<string> BleClientConnected;

    /// <summary>
    /// Event triggered when a BLE client (device) disconnects from the workstation.
    /// The event argument is the client's device ID.
    /// </summary>
    event EventHandler<string> BleClientDisconnected;

    /// <summary>
    /// Event triggered when the Bluetooth radio state changes (e.g., turned on or off).
    /// The event argument's IsOn indicates whether the Bluetooth radio is currently on (true) or off/unavailable (false).
    /// </summary>
    event EventHandler<BluetoothRadioStateChangedEventArgs> BluetoothRadioStateChanged;

    /// <summary>
    /// Initializes and manages the BLE connection lifecycle and provides an object that can be used to send data.
    /// </summary>
    /// <returns>An <see cref="IBleTransceiver"/> instance used for BLE communication.</returns>
    Task<IBleTransceiver> InitializeBleTransceiver(Guid workstationId);
    
    /// <summary>
    /// Releases all Bluetooth-related resources, stops advertising and disconnects any active client.
    /// </summary>
    void Cleanup();
    
    /// <summary>
    /// Stops the BLE advertising of the Workstation service.
    /// </summary>
    void StopAdvertising();
    
    /// <summary>
    /// Starts BLE advertising of the Workstation service.
    /// </summary>
    void StartAdvertising();

    /// <summary>
    /// Sets the "can logon" status characteristic value and notifies any connected client.
    /// </summary>
    /// <param name="canLogon">Value indicating whether logon is allowed.</param>
    void SetCanLogon(byte canLogon); 
}
