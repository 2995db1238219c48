namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport
{
    /// <summary>
    /// WindowsBluetooth is the zero value, so an unset transport defaults to it.
    /// </summary>
    internal enum HwVaultTransport
    {
        // Tells the dongle's addin to stand down, so the addin never contends with Windows for the
        // vault's one connection
        WindowsBluetooth,

        Dongle,
    }
}
