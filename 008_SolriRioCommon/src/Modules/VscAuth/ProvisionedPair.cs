namespace SolriRio.Common.Modules.VscAuth
{
    /// <summary>
    /// Identifies a completed pairing that should be deleted.
    /// </summary>
    public sealed class ProvisionedPair
    {
        /// <summary>Stable identity from <c>PairingCompletedMessage.ProvisionedPairId</c>.</summary>
        public string ProvisionedPairId { get; }

        /// <summary>Optional human name for UI text only — not operational identity.</summary>
        public string MobileDeviceName { get; }

        /// <summary>
        /// Neither argument is checked; a null or empty id is stored as given.
        /// </summary>
        public ProvisionedPair(string provisionedPairId, string mobileDeviceName)
        {
            ProvisionedPairId = provisionedPairId;
            MobileDeviceName = mobileDeviceName;
        }
    }
}
