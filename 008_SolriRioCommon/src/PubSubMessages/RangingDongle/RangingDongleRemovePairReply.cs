namespace SolriRio.Common.PubSubMessages.RangingDongle;

/// <summary>
/// Reply to <see cref="RangingDongleRemovePairMessage"/>.
/// </summary>
public sealed class RangingDongleRemovePairReply
{
    /// <summary>
    /// True when the pair was removed.
    /// </summary>
    public bool Removed
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to empty when not set, and Removed defaults to false.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}
