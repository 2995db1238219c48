using System;
using System.Threading.Tasks;

namespace Valvavan.BLE.Windows.Peripheral.Interface
{
    /// <summary>
    /// Agent-side control of the BLE peripheral: advertising, client connection events and the
    /// logon flag.
    /// </summary>
    public interface IBleManager
    {
        /// <summary>
        /// Remote client identifier
        /// </summary>
        event EventHandler<string> BleClientConnected;

        /// <summary>
        /// Remote client identifier
        /// </summary>
        event EventHandler<string> BleClientDisconnected;

        /// <summary>
        /// Paramenter is TRUE if adevrtising is active
        /// </summary>
        event EventHandler<bool> AdvertisingStateChanged;

        /// <param name="workstationId">Identifier that is used to decrypt password from BLE message</param>
        Task<IBleTransceiver> InitializeBleTransceiver(Guid workstationId);

        /// <summary>
        /// Clean up resources on app exit
        /// </summary>
        void Cleanup();
        /// <summary>
        /// Advertising state changes are reported through AdvertisingStateChanged.
        /// </summary>
        void StopAdvertising();
        void StartAdvertising();
        /// <summary>
        /// The value is a single byte, matching the one-byte payload of DesktopStatusCommand.
        /// </summary>
        void SetCanLogon(byte canLogon);
    }

    /// <summary>
    /// Sends and receives raw byte messages for a remote device identified by the platform device
    /// ID.
    /// </summary>
    public interface IBleTransceiver
    {
        /// <summary>
        /// String is device platform specific ID
        ///  - Windows: Bluetooth device address
        /// </summary>
        event EventHandler<DataReceivedEventArgs>? DataReceived;

        /// <summary>
        /// Send raw BLE message through notify characteristics
        /// </summary>
        Task<bool> SendAsync(string deviceId, byte[] data);
    }
}
