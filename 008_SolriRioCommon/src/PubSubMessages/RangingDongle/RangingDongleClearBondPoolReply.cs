/*
 * Reply whose Cleared flag stays false unless the sender initializes it.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDongleClearBondPoolReply
{
    public bool Cleared { get; init; }
}
