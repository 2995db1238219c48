namespace SolriRio.Common.PubSubMessages.VscAuth
{
    /// <summary>
    /// VSC provisioned pairs changed message class.
    /// </summary>
    public sealed class ProvisionedPairsChangedMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisionedPairsChangedMessage"/> class.
        /// </summary>
        public ProvisionedPairsChangedMessage()
        {
        }
    }
}
