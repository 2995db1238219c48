using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Releases the Windows pairing of a device that has no device id anywhere - the dongle pool's
    /// residue, whose vault was wiped before it was ever connected, so neither half of the pairing row
    /// survives to find it by
    /// </summary>
    internal interface IWindowsPairingByAddressRemover
    {
        /// <summary>
        /// <para>
        /// <paramref name="vaultId"/> may be null, which is what this is for: a pool member's record
        /// is removed regardless, since that record is what would re-execute a wipe nobody is asking
        /// for
        /// </para>
        /// <para>
        /// The return value reports whether Windows was actually asked to let the device go - false
        /// covers no address for it, Bluetooth unusable, and the OS refusing. A caller holding a
        /// dongle record keeps it on false, for one retry, because that record is also what remembers
        /// which vault to watch for: dropping it on a hardware fault strands a pairing whose device
        /// id never arrived. The OS call returns HResult S_OK regardless of whether something was
        /// removed
        /// </para>
        /// </summary>
        Task<bool> RemoveAsync(ulong bluetoothAddress, string? vaultId, CancellationToken cancellationToken = default);
    }
}
