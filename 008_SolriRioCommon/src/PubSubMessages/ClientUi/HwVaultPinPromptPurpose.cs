/*
 * Int-backed reasons for a PIN prompt, explicitly numbered starting at Enter.
 */
namespace SolriRio.Common.PubSubMessages.ClientUi;

public enum HwVaultPinPromptPurpose : int
{
    Enter = 0,
    Setup = 1,
    ChangeRequired = 2,
    ChangeRequiredWithCurrent = 3,
}
