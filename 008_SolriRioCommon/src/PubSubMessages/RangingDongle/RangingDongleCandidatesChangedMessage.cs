namespace SolriRio.Common.PubSubMessages.RangingDongle;

/// <summary>
/// Signals that the vault candidates list has changed.
/// </summary>
public sealed class RangingDongleCandidatesChangedMessage
{
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as no candidates.
    /// </summary>
    public RangingDongleVaultCandidate[] Candidates { get; init; } = System.Array.Empty<RangingDongleVaultCandidate>();
}
