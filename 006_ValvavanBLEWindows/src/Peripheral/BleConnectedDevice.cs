namespace Valvavan.BLE.Windows.Peripheral
{
    /// <summary>
    /// A phone subscribed to the peripheral, by its platform device id.
    /// </summary>
    public sealed class BleConnectedDevice
    {
        public string DeviceId { get; }

        public BleConnectedDevice(string deviceId)
        {
            DeviceId = deviceId;
        }
    }
}
