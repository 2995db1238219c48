using ZALNELIO.SDK.Client.Device;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using System.Threading;
using System.Threading.Tasks;

using TaskResponse = ServiceLibrary.Implementation.ServerCommunication.Models.HardwareVaultTaskResponse;
namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Delivers server-queued tasks to a connected hardware vault
    /// </summary>
    internal interface IHwVaultTaskDeliveryService
    {
        /// <summary>
        /// Pulls the overview and the server's task queue, and applies each task's rescue-data section
        /// to the vault as it is stored - the pairing-time fetch only stored the overview, which the
        /// workstation profile never needed on the pipe. The response is returned periodic delivery
        /// reads the same queue right after this
        /// </summary>
        Task<HwVaultTaskFetchOutcome> FetchAndStoreAsync(IHwVaultDevice session, CancellationToken ct);

        /// <summary>
        /// Dispatches the server's queued tasks to the vault, honouring glance enforcement - requiring a
        /// lock-gated task to prompt the user on the vault's own display and prompt_on_any widening that
        /// to every task - when the settings carry glance policy from this client
        /// </summary>
        Task<HwVaultTaskDeliveryOutcome> DeliverPendingTasksAsync(IHwVaultDevice session, CancellationToken ct);

        /// <summary>
        /// Dispatches whichever profile the device reports as unsent. Independent of the task queue, and
        /// ungated, for the reason <see cref="DeliverPendingTasksAsync"/> warns against: nothing
        /// publishes after a profile rewrites the tile under its own ref, so the lock cannot follow
        /// </summary>
        /// <returns>
        /// Passed with nothing pending, so there is nothing to prepare. Failed when a pending
        /// profile exists but the vault cannot accept it, so the caller holds the attempt out of the
        /// user's hands until something actually reported means otherwise
        /// </returns>
        Task<HwVaultTaskSessionGate> DeliverPendingProfileAsync(IHwVaultDevice session, CancellationToken ct);

        /// <summary>
        /// Drops whatever tasks the last fetch left pending on
        /// <paramref name="session"/>. Called by the coordinator's session registration for every
        /// session it adopts, so a stale queue from an earlier pairing cannot be applied to whichever
        /// vault this session turns out to reach
        /// </summary>
        void ClearPendingTasks(IHwVaultDevice session);

        /// <summary>
        /// True when the last fetch queued a bind task the device has not yet applied.
        /// <see cref="IHwVaultPairingStateRecorder"/> uses this to tell a server-initiated rebind's
        /// pairing reset apart from a user's own disconnect while the vault still reports bound -
        /// <see cref="IHwVaultDevice.IsPairedWith"/> and <see cref="IHwVaultDevice.HasBondedAddresses"/>
        /// alone cannot distinguish the two, and until this check, both were treated as a user
        /// disconnect (which also skipped <see cref="IHwVaultPostWipeUnpairer.UnpairAsync"/> entirely)
        /// </summary>
        bool HasPendingBindTask(IHwVaultDevice session);

        /// <summary>
        /// Returns the wipe task the last fetch left queued on <paramref name="session"/>, or
        /// <c>null</c> when none is pending. Only a vault the workflow has nothing in progress on is
        /// offered such a task to act on
        /// </summary>
        TaskResponse? GetPendingWipeTask(IHwVaultDevice session);

        /// <summary>
        /// Returns the minimum pin length from the last fetch's queued pin-change task ("set_pin"
        /// section), or <c>null</c> when none is pending. The desktop consumes this at connection start
        /// (via the dto) to know whether a pin change is queued. Only a vault the workflow has nothing
        /// in progress on is offered the pin-change task to act on
        /// </summary>
        byte? GetPendingPinMinLength(IHwVaultDevice session);

        /// <summary>
        /// Returns a profile the last fetch left queued on <paramref name="session"/>, read out of the
        /// vault's own postbox rather than the server queue: a profile that never reached the postbox
        /// has nothing for the desktop to bind with, so it is reported absent
        /// </summary>
        HardwareVaultProfilePayload? GetPendingBindProfile(IHwVaultDevice session);
    }
}
