namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// A bonded HW Vault's distance changed.
    /// </summary>
    public class HwVaultProximityChangedMessage
    {
        public string DeviceId { get; }
        public double DistanceCm { get; }

        /// <summary>The lock proximity for the vault, in cm.</summary>
        public int LockProximityCm { get; }

        /// <summary>
        /// The values are stored unchecked. DistanceCm is fractional while LockProximityCm is whole
        /// centimetres, so compare them as doubles.
        /// </summary>
        public HwVaultProximityChangedMessage(string deviceId, double distanceCm, int lockProximityCm)
        {
            DeviceId = deviceId;
            DistanceCm = distanceCm;
            LockProximityCm = lockProximityCm;
        }
    }
}
