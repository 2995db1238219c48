namespace ServiceLibrary.Implementation.Modules.HwVault.Exceptions
{
    /// <summary>The server holds no vault record for a serial number.</summary>
    internal sealed class VaultNotFoundOnServerException : Exception
    {
        /// <summary>
        /// Raised when the server has no record of the vault at all, as distinct from a vault whose
        /// owner is unknown.
        /// </summary>
        public VaultNotFoundOnServerException(string serialNumber)
            : base($"The server holds no record of the hardware vault with serial number '{serialNumber}'.")
        {
        }
    }
}
