using ZALNELIO.SDK.Client.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Tells whether a vault session is anchored to a server: the vault's server label is the anchor.
/// </summary>
internal static class HwVaultServerAnchor
{
    /// <summary>True when the session carries a server label.</summary>
    public static bool IsHeld(IHwVaultDevice device)
        => !string.IsNullOrEmpty(device.ServerLabel);
}
