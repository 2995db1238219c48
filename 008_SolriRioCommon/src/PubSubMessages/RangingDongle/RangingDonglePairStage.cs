namespace SolriRio.Common.PubSubMessages.RangingDongle
{
    // Lifecycle stage of one row emitted while a ranging dongle pairing session is running.
    public enum RangingDonglePairStage
    {
        Pending,
        Paired,
        Failed,
        TimedOut,
        PoolFull,
        AlreadyPaired
    }
}
