using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    /// <summary>
    /// Reads what the connected dongle is bonded to, and re-reads it whenever the dongle's state can
    /// have changed: a link coming up, a device being added, the bond being cleared. Starting reads at
    /// once; a read that finds no dongle settles the state back to Unknown
    /// </summary>
    internal interface IDonglePairingStateMonitor
    {
        /// <summary>
        /// This stays Unknown until a read completes, and returns to Unknown after a read finds no
        /// dongle.
        /// </summary>
        DonglePairingState Current { get; }

        /// <summary>
        /// The event carries the new state, so a handler need not read Current back.
        /// </summary>
        event EventHandler<DonglePairingState> Changed;

        /// <summary>
        /// Subscribe to Changed before calling Start, since starting reads at once.
        /// </summary>
        void Start();
        void Stop();

        /// <summary>
        /// Starts a ceremony for the vault the dongle is armed for. False when nothing is armed, or the
        /// dongle rejected the request
        /// </summary>
        Task<bool> UseArmedVaultAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Reconnects to the vault whose bond the dongle reports, through add-device. Works whether or
        /// not auto-reconnect is on: with it on the dongle owns the attempt and a held reconnection is
        /// released, so the addin connects with the dongle's own utilities at hand
        /// </summary>
        Task<DongleUseKnownPairedVaultResult> UseKnownPairedVaultAsync(CancellationToken cancellationToken);
    }
}
