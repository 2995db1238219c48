/*
 * Turns dongle signal-strength readings into tap gestures that start a manual vault connection.
 * Each distance event carrying a local RSSI is attributed to a ranged vault. A tap is a reading
 * above -23 dBm whose previous reading was at or below it, or absent. The previous reading is
 * cleared when the relay link drops, when the tracked vault changes, and on Start and Stop. Taps
 * start at most one connection attempt at a time on the thread pool, and for 1.5 seconds after
 * each attempt ends, further taps are dropped. Start subscribes to the events and Stop
 * unsubscribes.
 */
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    internal sealed class HwVaultTapProcessor : IHwVaultTapProcessor
    {
        /// <summary>
        /// Readings strictly above this count as near; exactly -23 counts as far.
        /// </summary>
        internal const int TapThresholdDbm = -23;

        internal static readonly TimeSpan PauseAfterAttempt = TimeSpan.FromMilliseconds(1500);

        private readonly IDongleSessionHost _host;
        private readonly IDongleVaultStatus _vaults;
        private readonly IHwVaultManager _hwVaultManager;
        private readonly IHwVaultManualConnectionProcessor _manualConnection;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<HwVaultTapProcessor> _logger;

        private readonly object _sync = new object();

        //----------------------------- Detector state, guarded by _sync ------------------------------
        //The last measurement on the link, a tap is the step across the threshold from it
        private int? _previousRssi;

        //The tracked vault the stream is attributed to, reattributing zeroes the history
        private string _trackedVaultId;

        //--------------------------- Attempt / debounce state -----------------------------------
        //One attempt at a time, a tap inside that attempt is dropped rather than queued
        private int _isAttemptInProgress;

        //Exclusive end of the pause after an attempt, a tap inside it is dropped
        private DateTimeOffset _quietUntil = DateTimeOffset.MinValue;


        public HwVaultTapProcessor(
            IDongleSessionHost host,
            IDongleVaultStatus vaults,
            IHwVaultManager hwVaultManager,
            IHwVaultManualConnectionProcessor manualConnection,
            TimeProvider timeProvider,
            ILogger<HwVaultTapProcessor> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _manualConnection = manualConnection ?? throw new ArgumentNullException(nameof(manualConnection));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }


        /// <summary>
        /// The volatile read lets callers outside the lock see the flag set through Interlocked.
        /// </summary>
        internal bool IsAttemptInProgress => Volatile.Read(in _isAttemptInProgress) != 0;


        public void Start()
        {
            lock (_sync)
            {
                // Seeding from the current tracked vault makes a later Changed event that reports
                // the same id leave the history untouched.
                _trackedVaultId = _vaults.Tracked?.VaultId;
                _previousRssi = null;
            }

            _host.EventReceived += OnEvent;
            _host.LinkChanged += OnLinkChanged;
            _vaults.Changed += OnTrackedVaultChanged;

            _logger.LogInformation("Started.");
        }


        public void Stop()
        {
            _host.EventReceived -= OnEvent;
            _host.LinkChanged -= OnLinkChanged;
            _vaults.Changed -= OnTrackedVaultChanged;

            lock (_sync)
            {
                // With no history, the first reading after a restart counts as a tap if it is
                // above the threshold.
                _previousRssi = null;
            }

            _logger.LogInformation("Stopped.");
        }


        private void OnLinkChanged(object sender, DongleLinkState link)
        {
            // Once the relay drops, a device that is still close when the link returns taps on its
            // first reading.
            if (!link.Relay)
            {
                Forget();
            }
        }


        private void OnTrackedVaultChanged(object sender, EventArgs e)
        {
            string trackedVaultId = _vaults.Tracked?.VaultId;

            lock (_sync)
            {
                // Both ids null also count as equal; an id differing only in case does not reset
                // the history.
                if (string.Equals(trackedVaultId, _trackedVaultId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _trackedVaultId = trackedVaultId;
                _previousRssi = null;
            }
        }


        private void Forget()
        {
            lock (_sync)
            {
                _previousRssi = null;
            }
        }


        private void OnEvent(object sender, DongleEvent e)
        {
            if (e is not DongleDistanceEvent { RssiLocalDbm: int rssi })
            {
                return;
            }

            // A reading that cannot be attributed is ignored and does not update _previousRssi.
            DongleRangedVault vault = DongleRangingAttribution.Resolve(_host, _vaults, _hwVaultManager);
            if (vault is null)
            {
                return;
            }

            int? previous;
            lock (_sync)
            {
                // Read and replace happen in one locked step, so concurrent events each see a
                // distinct previous value.
                previous = _previousRssi;
                _previousRssi = rssi;
            }

            // Examples: previous -40, now -20 gives a tap; previous -20, now -18 gives none, since
            // it is already near; previous -20, now -30 is only recorded and rearms the detector.
            // With previous null, the comparison is false, so -20 taps.
            if (rssi <= TapThresholdDbm || previous > TapThresholdDbm)
            {
                return;
            }

            OnTap(vault, rssi, previous);
        }


        //Acting on the transition, stopping at a device whose level only sits above the threshold
        //would be indistinguishable from one merely held there, and would reconnect it every debounce period
        private void OnTap(DongleRangedVault vault, int rssi, int? previous)
        {
            string hwVaultId = _hwVaultManager.GetVaultId(vault.VaultId);

            // The compare-exchange claims the single attempt slot; taps that lose it are dropped,
            // not queued.
            if (Interlocked.CompareExchange(ref _isAttemptInProgress, 1, 0) != 0)
            {
                _logger.LogInformation(
                    "Tap from {HwVault} (rssi_l {Rssi} dBm) dropped: an attempt is running.",
                    hwVaultId, rssi);
                return;
            }

            DateTimeOffset quietUntil;
            lock (_sync)
            {
                quietUntil = _quietUntil;
            }

            // The slot is claimed before the pause is checked, so this path must release it, or no
            // later tap could ever start an attempt.
            if (_timeProvider.GetUtcNow() < quietUntil)
            {
                Interlocked.Exchange(ref _isAttemptInProgress, 0);

                _logger.LogInformation(
                    "Tap from {HwVault} (rssi_l {Rssi} dBm) dropped: within the pause after the last attempt.",
                    hwVaultId, rssi);
                return;
            }

            _logger.LogInformation(
                "Tap from {HwVault} (rssi_l {Rssi} dBm, previous {Previous}); raising a manual connection.",
                hwVaultId, rssi, previous?.ToString() ?? "none");

            // Fire-and-forget: the slot stays taken until the finally block in RunAttemptAsync
            // releases it.
            _ = Task.Run(() => RunAttemptAsync(vault.VaultId));
        }


        private async Task RunAttemptAsync(string vaultId)
        {
            try
            {
                await _manualConnection.StartTapConnectionAsync(vaultId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tap connection for {HwVault} threw.",
                    _hwVaultManager.GetVaultId(vaultId));
            }
            finally
            {
                lock (_sync)
                {
                    // The pause runs from the end of the attempt, not from the tap: an attempt
                    // that finishes at T keeps taps out until T plus 1.5 s.
                    _quietUntil = _timeProvider.GetUtcNow() + PauseAfterAttempt;
                }

                // The pause end is stored before the slot is released, so the next tap to win the
                // slot always sees the new pause.
                Interlocked.Exchange(ref _isAttemptInProgress, 0);
            }
        }
    }
}
