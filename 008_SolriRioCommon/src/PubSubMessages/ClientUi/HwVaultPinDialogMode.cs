namespace SolriRio.Common.PubSubMessages.ClientUi;

public enum HwVaultPinDialogMode : int
{
    /// <summary>
    /// Explicit values 0–4. These numbers differ from HwVaultPinPromptPurpose (ChangeRequired is 3
    /// here, 2 there).
    /// </summary>
    EnterOnly = 0,              // One PIN field, no confirmation.
    WithConfirm = 1,            // PIN + confirm fields.
    OldAndNewWithConfirm = 2,   // OldPin + NewPin + confirm fields.
    ChangeRequired = 3,         // One new-PIN field plus confirm, compulsory change.
    ChangeRequiredWithCurrent = 4, // Compulsory change with the current PIN present.
}
