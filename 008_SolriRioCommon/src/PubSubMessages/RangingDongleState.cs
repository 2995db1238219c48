namespace SolriRio.Common.PubSubMessages
{
    // Presence state of a ranging dongle attachment. None = no dongle attached. Single = exactly one dongle attached. Multiple = two or more dongles attached simultaneously.
    public enum RangingDongleState
    {
        /// <summary>
        /// None is the zero value, so an unset state reads as "no dongle attached".
        /// </summary>
        None,
        Single,
        Multiple
    }
}
