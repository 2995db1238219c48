namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Request for the active vault's presence-hold setting and the PIN idle timeout used by idle-reset.
    /// </summary>
    public sealed class GetPresenceHoldSettingsMessage
    {
    }

    /// <summary>
    /// Reply to GetPresenceHoldSettingsMessage; IdleResetAfterSeconds is the PIN idle timeout, in
    /// seconds, that idle-reset uses.
    /// </summary>
    public sealed class GetPresenceHoldSettingsReply
    {
        public bool Enabled { get; init; }

        public int IdleResetAfterSeconds { get; init; }
    }
}
