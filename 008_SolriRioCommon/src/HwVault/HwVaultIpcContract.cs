namespace SolriRio.Common.HwVault;

// Version constant for the HwVault IPC contract negotiation handshake. Bumped monotonically for any breaking change.
public static class HwVaultIpcContract
{
    /// <summary>
    /// A const is copied into calling assemblies at build time, so they must be rebuilt before they
    /// see a new value.
    /// </summary>
    public const int CurrentVersion = 2;
}
