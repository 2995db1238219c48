namespace SolriRio.Common.PubSubMessages.HwVault;

// Hardware-button gesture surfaced to subscribers.
public enum HwVaultButtonGesture : byte
{
    /// <summary>
    /// Starts at 1, so 0 means no gesture and default(HwVaultButtonGesture) matches no member.
    /// </summary>
    One = 1,
    Double = 2,
    Triple = 3,
    Fourfold = 4,
    Long = 5,
}
