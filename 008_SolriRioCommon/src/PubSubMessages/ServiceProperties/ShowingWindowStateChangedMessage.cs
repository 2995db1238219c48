/*
 * Immutable notice of whether a window is being shown (true) or not (false), set once.
 */
namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public sealed class ShowingWindowStateChangedMessage
    {
        public bool IsShow { get; }
        public ShowingWindowStateChangedMessage(bool isShow)
        {
            IsShow = isShow;
        }
    }
}
