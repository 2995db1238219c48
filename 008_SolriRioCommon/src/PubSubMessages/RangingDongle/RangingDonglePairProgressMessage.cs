/*
 * Progress report for pairing one address. Reason stays null unless set, and Address defaults to
 * empty.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDonglePairProgressMessage
{
    public RangingDonglePairStage Stage { get; init; }

    public string Address { get; init; } = string.Empty;

    public string? Reason { get; init; }
}
