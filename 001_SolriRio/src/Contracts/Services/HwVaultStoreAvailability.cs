namespace SolriRio.Contracts.Services
{
    /// <summary>
    /// Whether a connected HW Vault can currently be offered as a store.
    /// </summary>
    public enum HwVaultStoreAvailability
    {
        /// <summary>Device is ready to be used as a Save target.</summary>
        Available,
        /// <summary>Device has no vault yet.</summary>
        NoVault,
        /// <summary>Vault exists, but the app has not unlocked a storage session yet.</summary>
        AuthenticationRequired,
    }
}
