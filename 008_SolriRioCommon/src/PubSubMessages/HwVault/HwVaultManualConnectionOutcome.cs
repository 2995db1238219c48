namespace SolriRio.Common.PubSubMessages.HwVault;

// How a manual pairing attempt ended. Succeeded is the zero value on the wire.
public enum HwVaultManualConnectionOutcome : int
{
    /// <summary>
    /// Explicit values 0–5. New outcomes take 6 onward so numbers already sent keep their meaning.
    /// </summary>
    Succeeded = 0,
    NoLink = 1,
    TooFar = 2,
    Dropped = 3,
    Failed = 4,
    Unsupported = 5,
}
