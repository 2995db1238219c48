namespace SolriRio.Common.PubSubMessages.RangingDongle;

/// <summary>
/// Reply to <see cref="RangingDongleUseArmedVaultMessage"/>.
/// </summary>
public sealed class RangingDongleUseArmedVaultReply
{
    /// <summary>
    /// False unless set in the initializer.
    /// </summary>
    public bool Done
    {
        get;
        init;
    }
}
