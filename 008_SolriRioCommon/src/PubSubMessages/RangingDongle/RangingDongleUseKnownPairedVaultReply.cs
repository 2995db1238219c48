namespace SolriRio.Common.PubSubMessages.RangingDongle;

/// <summary>
/// Reply to <see cref="RangingDongleUseKnownPairedVaultMessage"/>.
/// </summary>
public sealed class RangingDongleUseKnownPairedVaultReply
{
    /// <summary>
    /// Holds the enum's default value when the initializer omits it.
    /// </summary>
    public RangingDongleUseKnownPairedVaultResult Result { get; init; }
}
