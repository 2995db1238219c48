namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport
{
    /// <summary>
    /// The transport the operator chose for this workstation, held in the service for as long as it
    /// runs. Surviving a restart is beyond the arbiter's job; it starts on
    /// <see cref="HwVaultTransport.WindowsBluetooth"/>, the addin's own default
    /// </summary>
    internal interface IHwVaultTransportSelection
    {
        HwVaultTransport Current { get; }

        /// <summary>
        /// This only changes the held value; nothing here persists it, so a restart returns to
        /// WindowsBluetooth.
        /// </summary>
        void Select(HwVaultTransport transport);
    }
}
