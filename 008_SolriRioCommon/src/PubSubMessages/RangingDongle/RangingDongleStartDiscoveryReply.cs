namespace SolriRio.Common.PubSubMessages.RangingDongle;

/// <summary>
/// Reply to <see cref="RangingDongleStartDiscoveryMessage"/>.
/// </summary>
public sealed class RangingDongleStartDiscoveryReply
{
    /// <summary>
    /// Holds the enum's default value when the initializer omits it.
    /// </summary>
    public RangingDongleDiscoveryStart Result { get; init; }
}
