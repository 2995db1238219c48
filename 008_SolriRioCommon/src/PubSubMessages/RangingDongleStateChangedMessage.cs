namespace SolriRio.Common.PubSubMessages
{
    /// <summary>
    /// Notifies subscribers about the availability of a ranging dongle and the details
    /// of specific dongle.
    /// </summary>
    public sealed class RangingDongleStateChangedMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RangingDongleStateChangedMessage"/> class.
        /// </summary>
        /// <param name="state">The actual state of the dongles.</param>
        /// <param name="firmwareVersion">The actual firmware version of the dongle.</param>
        /// <param name="serialNumber">The actual serial number of the dongle.</param>
        public RangingDongleStateChangedMessage(RangingDongleState state, string firmwareVersion, string serialNumber)
        {
            // All three values are stored as passed, and firmware version and serial number are
            // not checked for null or empty. The message is immutable, so every change needs a new
            // instance.
            State = state;
            FirmwareVersion = firmwareVersion;
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// Gets the state of the dongle.
        /// </summary>
        public RangingDongleState State { get; }

        /// <summary>
        /// Gets the firmware version of the device.
        /// </summary>
        public string FirmwareVersion { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public string SerialNumber { get; }
    }
}
