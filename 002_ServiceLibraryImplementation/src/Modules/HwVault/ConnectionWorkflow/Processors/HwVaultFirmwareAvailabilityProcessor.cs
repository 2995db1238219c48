using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.HwVault;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.Settings.Registry;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// Decides whether a newer vault firmware is available and, when it is, tells
    /// the client.
    /// </summary>
    /// <remarks>
    /// The check asks the server which firmwares exist for this vault model, keeps
    /// only those on the configured release stage and built for this device's variant,
    /// drops versions that are not newer than the running one, and takes the newest of
    /// what is left. It then records that firmware keyed by the vault's Windows device id
    /// and publishes a change message.
    ///
    /// Failures are logged and no update is reported.
    /// </remarks>
    internal sealed class HwVaultFirmwareAvailabilityProcessor : IHwVaultFirmwareAvailabilityProcessor
    {
        private readonly IWebApiClient _webApiClient;
        private readonly IHwVaultFirmwareOffers _offers;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<HwVaultFirmwareAvailabilityProcessor> _logger;

        public HwVaultFirmwareAvailabilityProcessor(
            IWebApiClient webApiClient,
            IHwVaultFirmwareOffers offers,
            IMetaPubSub metaPubSub,
            ILogger<HwVaultFirmwareAvailabilityProcessor> logger)
        {
            _webApiClient = webApiClient ?? throw new ArgumentNullException(nameof(webApiClient));
            _offers = offers ?? throw new ArgumentNullException(nameof(offers));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task CheckAsync(IHwVaultDevice session, CancellationToken cancellationToken = default)
        {
            try
            {
                // Start from a clean slate so a failed or empty check reads as "no
                // update", and so a re-check of the same vault replaces its offer
                // rather than accumulating.
                _offers.Clear(session.WindowsDeviceId);

                string modelCode = session.ModelCode;
                if (string.IsNullOrWhiteSpace(modelCode))
                {
                    _logger.LogInformation(
                        "Firmware availability check skipped for {HwVault}: model code is not known.", session.Id);
                    return;
                }

                string runningVersion = session.FirmwareVersion;
                if (string.IsNullOrWhiteSpace(runningVersion))
                {
                    _logger.LogInformation(
                        "Firmware availability check skipped for {HwVault}: device reports no firmware version.", session.Id);
                    return;
                }

                // The stage is read again on every check, so a changed setting takes effect on the
                // next connection without a restart.
                var releaseStage = RegistryFirmwareReleaseStageSetting.GetReleaseStage(_logger);

                var firmwares = await _webApiClient.GetAvailableFirmwaresAsync(modelCode, cancellationToken);

                var variant = HwVaultFirmwareVariant.Of(session);

                var release = SelectNewest(firmwares, releaseStage, variant, runningVersion, session.Id);
                if (release is null)
                    return;

                _logger.LogInformation(
                    "Firmware {Version} ({Id}, {Variant}) available for {HwVault} (running {Running}, stage {Stage}).",
                    release.Version, release.Id, variant, session.Id, runningVersion, releaseStage);

                // Record comes before publish, so a subscriber reacting to the message can already
                // find the offer. The offer is keyed by WindowsDeviceId, not session.Id, and must
                // use the same key as Clear above.
                _offers.Record(session.WindowsDeviceId, new HwVaultFirmwareOffer(release.Id, release.Version, variant));

                // SafePublish is given a null logger here. Any error it does throw is still caught
                // and logged below.
                await MetaPubSubUtils.SafePublish(
                    _metaPubSub,
                    new HwVaultFirmwareAvailabilityChangedMessage(session.WindowsDeviceId, release.Version, release.Id),
                    logger: null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Firmware availability check failed for {HwVault}; no update will be reported.", session.Id);
            }
        }

        /// <summary>
        /// The newest firmware that qualifies for this vault: published on the chosen release
        /// <paramref name="stage"/>, built for this device's <paramref name="variant"/>,
        /// and newer than <paramref name="runningVersion"/>.
        /// </summary>
        internal FirmwareSummary? SelectNewest(
            IReadOnlyList<FirmwareSummary> firmwares, FirmwareReleaseStage stage, string variant, string runningVersion, string vaultId)
        {
            FirmwareSummary? newest = null;

            foreach (var candidate in firmwares)
            {
                // Entries that are null or have a blank Id or Version are skipped silently. An
                // empty list returns null.
                if (candidate is null || string.IsNullOrWhiteSpace(candidate.Id) || string.IsNullOrWhiteSpace(candidate.Version))
                    continue;

                // Stages must match exactly. A firmware on a different stage is never offered,
                // even if it is newer.
                if (candidate.ReleaseStage != stage)
                    continue;

                // A firmware built for another variant is not an update for this device.
                if (!HwVaultFirmwareVariant.Matches(candidate.Variant, variant))
                    continue;

                // A candidate that is not newer than the running version is skipped;
                // one that cannot be compared is also logged.
                if (!FirmwareVersionComparer.IsNewer(runningVersion, candidate.Version, out var comparable))
                {
                    if (!comparable)
                    {
                        _logger.LogWarning(
                            "Firmware version not comparable for {HwVault}: running '{Running}', candidate '{Candidate}'.",
                            vaultId, runningVersion, candidate.Version);
                    }
                    continue;
                }

                // Candidates reaching this line are already known to be comparable against the
                // running version. Between two candidates, only a strictly newer one replaces the
                // current best, so on equal versions the first in list order wins. A pair that
                // cannot be compared keeps the current best.
                if (newest is null || FirmwareVersionComparer.IsNewer(newest.Version, candidate.Version, out _))
                    newest = candidate;
            }

            return newest;
        }
    }
}
