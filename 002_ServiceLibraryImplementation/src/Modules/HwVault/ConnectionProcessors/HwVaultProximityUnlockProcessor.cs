/*
 * Starts an unlock through an injected trigger once a vault's distance samples stay within the
 * unlock distance for at least one second. Each sample first refreshes the ignore list when within
 * the lock distance, then must pass the connect policy, ignore list, setting and distance checks;
 * a failing sample ends that vault's dwell. Dwell start times are kept per vault under _dwellSync,
 * and a compare-and-swap flag allows one unlock in flight across all vaults. After each attempt,
 * whatever its outcome, the vault is put on the ignore list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using SolriRio.Common.Settings;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Distance;
using ServiceLibrary.Implementation.Settings;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    /// <summary>
    /// Triggers the unlock pipeline when a known hardware vault comes into
    /// proximity and stays there for <see cref="UnlockDwell"/>.
    ///
    /// It is agnostic to WHAT runs once the vault is close: a
    /// <see cref="IHwVaultUnlockTrigger"/> wired in
    /// <see cref="Start"/> does the per-host behaviour, while this class owns
    /// the shared detection concerns (distance thresholds, connect policy,
    /// ignore list) and keeps at most one unlock in flight.
    /// </summary>
    internal sealed class HwVaultProximityUnlockProcessor : IHwVaultProximityUnlockProcessor
    {
        /// <summary>
        /// The least time between the first in-range sample and a later one for the dwell to count.
        /// </summary>
        internal static readonly TimeSpan UnlockDwell = TimeSpan.FromSeconds(1);

        private readonly IHwVaultManager _hwVaultManager;
        private readonly Distance.IHwVaultDistanceSource _distanceSource;
        private readonly IHwVaultConnectPolicy _connectPolicy;
        private readonly AdvertisementIgnoreList _ignoreList;
        private readonly ISettingsManager<ProximitySettings> _settingsManager;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<HwVaultProximityUnlockProcessor> _logger;

        /// <summary>
        /// 0 when idle and 1 while an unlock runs; changed only through Interlocked.
        /// </summary>
        private int _isUnlockInProgress;
        /// <summary>
        /// Set by Start; a dwell that completes before it is set starts no unlock.
        /// </summary>
        private IHwVaultUnlockTrigger _unlockTrigger;

        private readonly object _dwellSync = new object();
        /// <summary>
        /// Time of the first in-range sample for each vault, with case-insensitive keys; guarded by
        /// _dwellSync.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _inRangeSince
            = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        public HwVaultProximityUnlockProcessor(
            IHwVaultManager hwVaultManager,
            Distance.IHwVaultDistanceSource distanceSource,
            IHwVaultConnectPolicy connectPolicy,
            AdvertisementIgnoreList ignoreList,
            ISettingsManager<ProximitySettings> settingsManager,
            TimeProvider timeProvider,
            ILogger<HwVaultProximityUnlockProcessor> logger)
        {
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _distanceSource = distanceSource ?? throw new ArgumentNullException(nameof(distanceSource));
            _connectPolicy = connectPolicy ?? throw new ArgumentNullException(nameof(connectPolicy));
            _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start(IHwVaultUnlockTrigger trigger)
        {
            _unlockTrigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
            _distanceSource.DistanceMeasured += OnDistanceMeasured;
            _hwVaultManager.ClientDisconnected += OnClientDisconnected;
            _logger.LogInformation("Started.");
        }

        public void Stop()
        {
            _distanceSource.DistanceMeasured -= OnDistanceMeasured;
            _hwVaultManager.ClientDisconnected -= OnClientDisconnected;
            // Clearing the dwell starts makes every dwell begin anew after a restart; the trigger
            // stays set.
            lock (_dwellSync) { _inRangeSince.Clear(); }
            _logger.LogInformation("Stopped.");
        }

        private void OnDistanceMeasured(object sender, ServiceLibrary.Implementation.Modules.HwVault.Distance.HwVaultDistanceSample e)
        {
            var proximitySettings = _settingsManager.Settings.Proximity;

            // Touched for any sample within the lock distance, a bound separate from the unlock
            // distance, whether or not an unlock follows.
            if (e.DistanceCm <= proximitySettings.LockProximity)
                _ignoreList.Touch(e.DeviceId);

            if (!MayUnlockThrough(e, proximitySettings))
            {
                // Any failing sample resets the dwell, so the second must be covered by an
                // unbroken run of passing samples.
                EndDwell(e.DeviceId);
                return;
            }

            if (!HasDwelt(e.DeviceId))
                return;

            // Null with no trigger wired: nothing to unlock through.
            IHwVaultUnlockTrigger unlockTrigger = _unlockTrigger;
            if (unlockTrigger is null)
                return;

            // Only the caller that changes the flag from 0 to 1 goes on. A vault turned away here
            // has already lost its dwell entry, so it starts a new dwell.
            if (Interlocked.CompareExchange(ref _isUnlockInProgress, 1, 0) != 0)
                return;

            _logger.LogInformation("{HwVault} (SN {SerialNumber}) within unlock range ({DistanceCm:F0} cm ≤ {Threshold} cm) for {Dwell}; triggering unlock.",
                _hwVaultManager.GetVaultId(e.DeviceId), e.SerialNumber, e.DistanceCm, proximitySettings.UnlockProximity, UnlockDwell);
            // Not awaited; TriggerUnlockAsync clears the flag in its finally block.
            _ = TriggerUnlockAsync(unlockTrigger, e.DeviceId, e.SerialNumber);
        }

        private bool MayUnlockThrough(Distance.HwVaultDistanceSample e, HwVaultProximitySettings settings)
        {
            // The checks run in this order and stop at the first false, so the connect policy is
            // asked on every sample.
            return _connectPolicy.MayAttemptAutomaticConnect()
                && !_ignoreList.IsIgnored(e.DeviceId)
                && settings.EnabledUnlockByProximity
                && e.DistanceCm <= settings.UnlockProximity;
        }

        private void OnClientDisconnected(object sender, HwVaultDisconnectedEventArgs e)
        {
            EndDwell(e.WindowsDeviceId);
        }

        /// <summary>
        /// True once the vault has stayed in unlock range for
        /// <see cref="UnlockDwell"/>; the first in-range sample starts the dwell.
        /// </summary>
        private bool HasDwelt(string deviceId)
        {
            // For example, samples at 0 s, 0.6 s and 1.2 s return false, false and true; the entry
            // is then removed, so the next sample starts a new dwell.
            var now = _timeProvider.GetUtcNow();
            lock (_dwellSync)
            {
                if (!_inRangeSince.TryGetValue(deviceId, out var since))
                {
                    _inRangeSince[deviceId] = now;
                    return false;
                }
                if (now - since < UnlockDwell)
                    return false;

                _inRangeSince.Remove(deviceId);
                return true;
            }
        }

        private void EndDwell(string deviceId)
        {
            lock (_dwellSync) { _inRangeSince.Remove(deviceId); }
        }

        private async Task TriggerUnlockAsync(IHwVaultUnlockTrigger trigger, string deviceId, string serialNumber)
        {
            try
            {
                // The unlock also activates proximity lock, and no cancellation is passed.
                var result = await trigger.TryUnlockAsync(
                    deviceId,
                    activateProximityLock: true,
                    cause: WorkstationActionCause.HardwareVaultProximity(serialNumber),
                    CancellationToken.None);
                if (result != HwVaultUnlockAttemptResult.Succeeded)
                {
                    _logger.LogWarning("Unlock for {HwVault} ended as {Result}; device suppressed until out of range.",
                        _hwVaultManager.GetVaultId(deviceId), result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unlock for {HwVault} threw; device suppressed until out of range.", _hwVaultManager.GetVaultId(deviceId));
            }
            finally
            {
                // The vault is ignored after success as well as failure, and the in-flight flag is
                // cleared only afterwards.
                _ignoreList.Ignore(deviceId);
                Interlocked.Exchange(ref _isUnlockInProgress, 0);
            }
        }
    }
}
