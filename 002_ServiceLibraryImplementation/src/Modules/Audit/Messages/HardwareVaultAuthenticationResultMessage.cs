namespace ServiceLibrary.Implementation.Modules.Audit.Messages;

// Whether the unlock workstation request was accepted - user presence, success or failure.
internal sealed class HardwareVaultAuthenticationResultMessage
{
    public bool Success { get; }
    public string VaultName { get; }

    /// <summary>
    /// Success is false when the request failed or user presence was not given.
    /// </summary>
    public HardwareVaultAuthenticationResultMessage(bool success, string vaultName)
    {
        Success = success;
        VaultName = vaultName;
    }
}
