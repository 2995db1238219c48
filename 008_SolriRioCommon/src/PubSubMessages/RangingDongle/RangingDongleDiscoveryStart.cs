namespace SolriRio.Common.PubSubMessages.RangingDongle
{
    // Outcome of a discovery-start request for a ranging dongle. Started means the pairing session is active; the remaining members describe failures before it could start.
    public enum RangingDongleDiscoveryStart
    {
        /// <summary>
        /// Started is 0. Values are implicit, so inserting a member renumbers the failures after
        /// it.
        /// </summary>
        Started,
        NoDongle,
        AlreadyPaired,
        PoolFull,
        Failed
    }
}
