/*
 * Immutable notice of whether the session is locked (true) or unlocked (false).
 */
namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public sealed class SessionStateChangedMessage
    {
        public bool IsLocked { get; }
        public SessionStateChangedMessage(bool islocked)
        {
            IsLocked = islocked;
        }
    }
}
