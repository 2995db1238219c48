/*
 * Exception reporting that no owner info was found for a vault serial number.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault.Exceptions
{
    internal sealed class VaultOwnerNotFoundException : Exception
    {
        public VaultOwnerNotFoundException(string serialNumber)
            : base($"Vault owner info not found for serial number '{serialNumber}'.")
        {
        }
    }
}
