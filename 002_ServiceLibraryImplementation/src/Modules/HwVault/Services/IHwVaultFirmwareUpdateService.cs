using SolriRio.Common.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Orchestrates a firmware update of a HW vault key and reports on its result. The plain protocol
/// step is delegated to <see cref="IHwVaultDfuDriver"/>; this holds the parts that are about
/// keeping the rest of the pipeline working while the state it talks to is down.
/// </summary>
internal interface IHwVaultFirmwareUpdateService
{
    /// <summary>
    /// Installs the firmware the server offered for <paramref name="vaultId"/>.
    /// <paramref name="transportSelected"/> is reported as soon as the transport is committed on,
    /// and again if the update falls back to BLE — so a caller can show the user which wire carries
    /// the update while it is still running, rather than only in the result.
    /// <paramref name="progress"/> and <paramref name="onInstalling"/> follow the transport: the
    /// first reports the upload in percent, then <paramref name="onInstalling"/> is invoked exactly
    /// once when the upload is complete — the point of no return. Both may be
    /// <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="expectedVersion"/> is the version of the offer the caller is acting on. When
    /// given, the update is refused while it is not newer than the version the running firmware
    /// reports: that offer is stale, and installing its build would reinstall or downgrade the key.
    /// Left out, the update proceeds regardless.
    /// </remarks>
    Task<HwVaultFirmwareUpdateResult> UpdateAsync(string vaultId, string firmwareId,
        string? expectedVersion = null,
        IProgress<HwVaultFirmwareUpdateTransport>? transportSelected = null,
        IProgress<double>? progress = null, Action? onInstalling = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports how an update of <paramref name="vaultId"/> could go right now without running one:
    /// over USB when the key on USB reads back as <b>this</b> vault's, over BLE for a directly
    /// connected key, and blocked for a dongle key whose own key on USB is missing, different or
    /// unreadable.
    /// </summary>
    /// <remarks>
    /// This reads the USB-attached key rather than trusting the session's last announcement, since
    /// the user may have swapped the key since then. That read may be answered from a cache.
    /// </remarks>
    Task<HwVaultFirmwareUpdatePlan> PlanAsync(string vaultId, CancellationToken cancellationToken = default);
}
