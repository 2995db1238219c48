namespace SolriRio.Common.PubSubMessages.HwVault;

// How a server-portal wipe for one hardware vault ended.
public enum HwVaultServerWipeOutcome : int
{
    // The server confirmed the wipe and the vault was erased.
    Completed,
    // The vault was erased and the server verdict could not be determined.
    NotCompleted,
    // No wipe was attempted; the workstation must be signed in to the server.
    RequiresSignIn,
}
