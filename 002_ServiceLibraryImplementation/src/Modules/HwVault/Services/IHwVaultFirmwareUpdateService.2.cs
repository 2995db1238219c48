using SolriRio.Common.HwVault;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Installs a firmware image onto a connected vault. Holds the device connection open throughout and
    /// carries the outcome back in the result rather than raising connection-ended, because the caller
    /// still needs the session to continue its own work
    /// </summary>
    internal interface IHwVaultFirmwareUpdateService
    {
        /// <param name="vaultId">The vault's Windows device id, the same one a pairing uses</param>
        /// <param name="expectedVersion">What the caller believes is installed. The image is only
        /// installed when it exceeds this, so the one source of that comparison is the device the image
        /// will land on</param>
        /// <param name="transportSelected">
        /// <para>The task that reports whichever transport the update settles on, USB or bluetooth, once
        /// that is known. Optional. It is awaited, so the update does not move on until the report has
        /// landed: the USB read that decides the transport is already the slow part, and the installing
        /// report rides immediately behind it across the same pipe</para>
        /// <para>The update decides the transport from the settings and what is cabled in. Reported once
        /// the device says which of the two it will take the image over, which is before anything across
        /// that link is known to have worked. A transport can then still fail to come up. The update's
        /// one fall-back, a device that proves it was already past that point, also reports: the first
        /// report was of a transport that is no longer what carried the rest</para>
        /// <para>Not reported when no machine can be produced at all, so the caller falling back to its
        /// own plain BLE attempt has not already been given a reason - that path reports bluetooth for
        /// itself once it begins</para>
        /// </param>
        /// <param name="progress">The task that reports transfer fractions, values between 0.0 and
        /// 1.0</param>
        /// <param name="onInstalling">Fired once the full image is up, before commit and activation. The
        /// caller must act on it synchronously: the vault drops the link coming out of activation
        /// whatever happened here</param>
        Task<HwVaultFirmwareUpdateResult> UpdateAsync(
            string vaultId,
            string? firmwareId,
            string? expectedVersion,
            IProgress<HwVaultFirmwareUpdateTransport>? transportSelected,
            IProgress<double>? progress,
            Action? onInstalling,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns what installing a vault's current offer would mean, without installing anything
        /// </summary>
        Task<HwVaultFirmwareUpdatePlan> PlanAsync(string vaultId, CancellationToken cancellationToken);
    }
}
