/*
 * Message reporting whether the BLE device is now connected, as one mutable flag.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class BleDeviceConnectionStateChangedMessage
    {
        public bool IsConnected { get; set; }

        public BleDeviceConnectionStateChangedMessage(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }
}
