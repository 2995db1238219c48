using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Releases a wiped vault's Windows pairing. The same release a wipe's own cleanup step performs,
    /// pulled out so the dongle pairing window can do the same work once a connection has only ever
    /// renamed the vault
    /// </summary>
    internal interface IHwVaultPostWipeUnpairer
    {
        /// <summary>
        /// False when Windows could not be asked - no bluetooth address recorded for the unpair,
        /// Bluetooth unusable, or the OS refused. The pairing row is left in place so a later connection
        /// retries, and nothing the caller holds is a reason not to finish
        /// </summary>
        Task<bool> UnpairAsync(string windowsDeviceId);
    }
}
