namespace SolriRio.Common.PubSubMessages
{
    /// <summary>
    /// Signals that the bluetooth radio power state has changed.
    /// </summary>
    public sealed class BluetoothRadioStateChangedMessage
    {
        /// <summary>
        /// Gets a value indicating whether the Bluetooth radio is powered on.
        /// </summary>
        public bool IsRadioPoweredOn { get; }


        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothRadioStateChangedMessage"/> class.
        /// </summary>
        /// <param name = "isRadioPoweredOn">The value indicating whether the Bluetooth radio is powered on.</param>
        public BluetoothRadioStateChangedMessage(bool isRadioPoweredOn)
        {
            // The property has no setter, so each radio state change needs a new message instance.
            IsRadioPoweredOn = isRadioPoweredOn;
        }
    }
}
