using ZALNELIO.SDK.Client.Device;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TaskResponse = ServiceLibrary.Implementation.ServerCommunication.Models.HardwareVaultTaskResponse;
namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// There are three paths, and none does another's work. ExecuteAsync runs queued tasks in order
    /// and halts at the first one not applied: with A, B and C where B is rejected, A is applied
    /// and deleted from the server while B and C stay pending. ExecuteProfilesAsync handles only
    /// postbox profiles. ApplyPendingBindProfileAsync skips gating and reports through the session
    /// gate.
    /// </summary>
    internal interface IHwVaultTaskExecutionProcessor
    {
        /// <summary>
        /// Executes the given tasks on <paramref name="session"/> in list order, one at a time, stopping
        /// at the first task that is not Applied and leaving the rest of the list untouched - the
        /// untouched remainder is the pending set queued for a later attempt. A task is marked pending on
        /// the vault first and deleted from the server queue only after the vault confirms it applied,
        /// leaving its section ciphertext for the local sync processor to decrypt inline
        /// </summary>
        Task<HwVaultTaskExecutionResult> ExecuteAsync(
            IHwVaultDevice session,
            IReadOnlyList<TaskResponse> tasks,
            CancellationToken ct);

        /// <summary>
        /// Applies the desktop-delivered profile the vault pulled from its own postbox, and nothing
        /// else: no server queue, no device name, no rescue-data keys, no pin requirement
        /// </summary>
        Task<HwVaultTaskExecutionResult> ExecuteProfilesAsync(
            IHwVaultDevice session,
            IReadOnlyList<TaskResponse> profileTasks,
            CancellationToken ct);

        /// <summary>
        /// Applies the queued bind task's own device-name and sections in a connected session, after the
        /// profile has re-verified and its RSA key source recorded. No lock gating, glance, or PIN
        /// check: the ceremony already authorized the bind under its own ECDH channel binding, and the
        /// sections are applied inside the still-unlocked session exactly as
        /// <see cref="IHwVaultDevice.BindDeviceAsync"/> allows
        /// </summary>
        Task<HwVaultTaskSessionGate> ApplyPendingBindProfileAsync(
            IHwVaultDevice session,
            TaskResponse bindTask,
            CancellationToken ct);
    }
}
