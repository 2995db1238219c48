namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Asks the engine whether the active HW Vault's presence-hold setting says the
    /// connection should be held while connected.
    /// </summary>
    public sealed class ShouldHoldPresenceMessage
    {
    }

    /// <summary>
    /// Hold defaults to false when the reply does not set it.
    /// </summary>
    public sealed class ShouldHoldPresenceReply
    {
        public bool Hold { get; init; }
    }
}
