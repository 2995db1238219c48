namespace SolriRio.Common.PubSubMessages.HwVault;

// How a guided "Bind new hardware vault" operation ended. Success is the zero value on the wire.
public enum HwVaultBindingOutcome : int
{
    /// <summary>
    /// Explicit values. New outcomes take 3 onward so existing numbers keep their meaning.
    /// </summary>
    Bound = 0,
    NotConfirmed = 1,
    Failed = 2,
}
