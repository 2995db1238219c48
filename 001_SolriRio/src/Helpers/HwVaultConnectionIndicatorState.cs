namespace SolriRio.Helpers
{
    /// <summary>
    /// Compact connection indicator state for the HW Vault header / manager panel.
    /// </summary>
    public enum HwVaultConnectionIndicatorState
    {
        /// <summary>No connection.</summary>
        NotConnected,
        /// <summary>Connected, but not ready yet.</summary>
        NotReady,
        /// <summary>Connected and ready to use.</summary>
        Ready,
    }
}
