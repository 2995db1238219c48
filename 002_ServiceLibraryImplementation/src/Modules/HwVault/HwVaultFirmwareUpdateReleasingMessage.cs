namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Carries the identifier of a vault that is being released for a firmware update.
/// </summary>
internal sealed class HwVaultFirmwareUpdateReleasingMessage
{
    /// <param name="hwVaultId">The vault being released.</param>
    public HwVaultFirmwareUpdateReleasingMessage(string hwVaultId)
    {
        // Stored without validation; an empty id is passed on as is.
        HwVaultId = hwVaultId;
    }

    /// <summary>The vault being released.</summary>
    public string HwVaultId { get; }
}
