namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport
{
    /// <summary>
    /// Points the dongle's addin at the transport the operator chose, re-pointing whenever the dongle
    /// link comes up or the choice changes
    /// </summary>
    internal interface IHwVaultTransportModeArbiter
    {
        /// <summary>
        /// Starts watching the dongle link and the transport selection
        /// </summary>
        void Start();
        /// <summary>
        /// Stop pairs with Start; after it, neither a link change nor a new selection re-points the
        /// addin.
        /// </summary>
        void Stop();
    }
}
