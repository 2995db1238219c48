using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    // Discovery and pairing, run through the dongle. The connected dongle is its operator, so there is
    // no offline second place to be
    internal interface IDonglePairingService
    {
        event EventHandler<IReadOnlyList<DongleVaultCandidate>> CandidatesChanged;
        /// <summary>
        /// Pairing progress is pushed here as well as returned from PairAsync.
        /// </summary>
        event EventHandler<DonglePairProgress> ProgressChanged;

        /// <summary>
        /// The expected refusals come back as DongleDiscoveryStart values; only Started means
        /// discovery is running.
        /// </summary>
        Task<DongleDiscoveryStart> StartDiscoveryAsync(CancellationToken cancellationToken);
        /// <summary>
        /// It takes no token, so stopping cannot itself be cancelled.
        /// </summary>
        Task StopDiscoveryAsync();

        // Pairing runs while discovery runs too, so a vault still advertising openly keeps appearing
        // and a slot vanishes the moment its vault is bonded
        Task<DonglePairProgress> PairAsync(DongleAddress key, CancellationToken cancellationToken);

        // Clears the dongle's 15 bond slots, for a grid discovery reports as full while the Bluetooth
        // list shows no bonds. False when the firmware predates the command
        Task<bool> ClearBondPoolAsync(CancellationToken cancellationToken);
    }
}
