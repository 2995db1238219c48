/*
 * Runs the dialog that finds and pairs a ranging dongle as a state machine over
 * AddDongleDeviceStep, whose current value drives the Is* flags and the close-button text.
 * StartAsync subscribes once to candidate and pair-progress messages, then asks the server to
 * start discovery, and the reply picks the next step. While scanning, candidate messages update
 * the Candidates list in place. PairAsync is handed to each candidate view model as its callback;
 * it publishes a pair request and then follows progress messages for that address. StopAsync
 * unsubscribes and sends a stop only if a discovery run was accepted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Common.Utils;
using SolriRio.Helpers;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SolriRio.ViewModels.Dialogs
{
    /// <summary>
    /// A step of the add-dongle-device flow.
    /// </summary>
    public enum AddDongleDeviceStep
    {
        Checking,
        PoolFull,
        Scanning,
        Pairing,
        Paired,
        Failed
    }

    /// <summary>
    /// Drives the add-dongle-device dialog. It asks the service to scan for candidate dongles, lists them
    /// and triggers a pairing once one is chosen.
    /// </summary>
    public sealed partial class AddDongleDeviceDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Timeout for the request/reply calls to the server (start discovery, clear bond pool):
        /// 30000 ms is 30 seconds.
        /// </summary>
        private const int ResponseTimeoutMs = 30000;

        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly ILogger<AddDongleDeviceDialogViewModel> _logger;
        private readonly DispatcherQueue _dispatcherQueue;
        /// <summary>
        /// Kept so that StopAsync unsubscribes the same delegate instances that StartAsync
        /// subscribed.
        /// </summary>
        private Func<RangingDongleCandidatesChangedMessage, Task> _candidatesHandler;
        private Func<RangingDonglePairProgressMessage, Task> _pairProgressHandler;
        /// <summary>
        /// Stops a repeated StartAsync from subscribing the handlers a second time.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// True only after the server answered Started, until a stop or a pair begins;
        /// StopDiscoveryAsync checks it so it sends at most one stop per run.
        /// </summary>
        private bool _discovering;
        /// <summary>
        /// Address of the candidate being paired; OnPairProgress ignores progress for any other
        /// address.
        /// </summary>
        private string _pairingAddress;

        /// <summary>
        /// Every Is* flag, HasNoCandidates and CloseButtonText is computed from Step, so changing
        /// Step raises a notification for each of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsChecking))]
        [NotifyPropertyChangedFor(nameof(IsPoolFull))]
        [NotifyPropertyChangedFor(nameof(IsScanning))]
        [NotifyPropertyChangedFor(nameof(IsPairing))]
        [NotifyPropertyChangedFor(nameof(IsPaired))]
        [NotifyPropertyChangedFor(nameof(IsFailed))]
        [NotifyPropertyChangedFor(nameof(HasNoCandidates))]
        [NotifyPropertyChangedFor(nameof(CloseButtonText))]
        private AddDongleDeviceStep step;

        /// <summary>
        /// Set when the server reports the Pending stage, and cleared when discovery or a new pair
        /// starts.
        /// </summary>
        [ObservableProperty]
        private bool isWaitingForButton;

        [ObservableProperty]
        private string pairingMessage = string.Empty;

        [ObservableProperty]
        private string outcomeMessage = string.Empty;

        /// <summary>
        /// Candidate dongles, in the order the service reports them.
        /// </summary>
        public ObservableCollection<AddDongleDeviceCandidateViewModel> Candidates { get; } = new();

        public bool IsChecking => Step == AddDongleDeviceStep.Checking;
        public bool IsPoolFull => Step == AddDongleDeviceStep.PoolFull;
        public bool IsScanning => Step == AddDongleDeviceStep.Scanning;
        public bool IsPairing => Step == AddDongleDeviceStep.Pairing;
        public bool IsPaired => Step == AddDongleDeviceStep.Paired;
        public bool IsFailed => Step == AddDongleDeviceStep.Failed;

        /// <summary>
        /// Also depends on Candidates.Count, so the constructor raises its notification on every
        /// collection change.
        /// </summary>
        public bool HasNoCandidates => IsScanning && Candidates.Count == 0;

        public string CloseButtonText => (IsPaired ? "Button_Close" : "Button_Cancel").Localize();

        public AddDongleDeviceDialogViewModel(
            IPubSubPipeClient pubSubPipeClient,
            ILogger<AddDongleDeviceDialogViewModel> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // If no dispatcher queue can be obtained for the constructing thread, _dispatcherQueue
            // may end up null, and RunOnDispatcher then runs handler work on the thread that
            // delivered the message.
            try
            {
                _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            }
            catch (Exception)
            {
                _dispatcherQueue = null;
            }

            Candidates.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoCandidates));
        }

        /// <summary>
        /// Subscribes to the pair / candidates topics and starts the discovery run.
        /// </summary>
        public Task StartAsync()
        {
            // A second StartAsync skips subscribing but still restarts discovery.
            if (!_subscribed)
            {
                _subscribed = true;
                _candidatesHandler = MetaPubSubUtils.GetSafeHandler<RangingDongleCandidatesChangedMessage>(OnCandidatesChanged, _logger);
                _pairProgressHandler = MetaPubSubUtils.GetSafeHandler<RangingDonglePairProgressMessage>(OnPairProgress, _logger);
                _pubSubPipeClient.MetaPubSub.Subscribe(_candidatesHandler);
                _pubSubPipeClient.MetaPubSub.Subscribe(_pairProgressHandler);
            }

            return BeginDiscoveryAsync();
        }

        /// <summary>
        /// Unsubscribes and stops any running discovery.
        /// </summary>
        public async Task StopAsync()
        {
            if (_subscribed)
            {
                _subscribed = false;
                _pubSubPipeClient.MetaPubSub.Unsubscribe(_candidatesHandler);
                _pubSubPipeClient.MetaPubSub.Unsubscribe(_pairProgressHandler);
            }

            // Runs even when not subscribed; it does nothing unless a discovery run is active.
            await StopDiscoveryAsync();
        }

        /// <summary>
        /// Restarts discovery from scratch and reuses the existing subscriptions.
        /// </summary>
        [RelayCommand]
        private Task TryAgainAsync()
        {
            return BeginDiscoveryAsync();
        }

        /// <summary>
        /// Shows Checking while the server clears the pool. A Cleared reply starts a new discovery;
        /// a false reply or any exception, including a timeout, falls through to Fail.
        /// </summary>
        [RelayCommand]
        private async Task ClearBondPoolAsync()
        {
            Step = AddDongleDeviceStep.Checking;

            try
            {
                var reply = await _pubSubPipeClient.ProcessOnServer<RangingDongleClearBondPoolMessage, RangingDongleClearBondPoolReply>(
                    new RangingDongleClearBondPoolMessage(), ResponseTimeoutMs);
                if (reply.Cleared)
                {
                    // Returns so the Fail call below runs only when clearing did not succeed.
                    await BeginDiscoveryAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Clearing the dongle's bond pool failed.");
            }

            Fail("AddDongleDevice_ClearFailed_Message".Localize());
        }

        /// <summary>
        /// Resets the list and starts a new discovery run.
        /// </summary>
        private async Task BeginDiscoveryAsync()
        {
            // Resets the list and the waiting flag before asking the server, so stale candidates
            // from an earlier run never show during Checking.
            Step = AddDongleDeviceStep.Checking;
            Candidates.Clear();
            IsWaitingForButton = false;

            RangingDongleDiscoveryStart start;
            try
            {
                // A thrown exception, such as a timeout, is treated the same as a Failed reply.
                var reply = await _pubSubPipeClient.ProcessOnServer<RangingDongleStartDiscoveryMessage, RangingDongleStartDiscoveryReply>(
                    new RangingDongleStartDiscoveryMessage(), ResponseTimeoutMs);
                start = reply.Result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Starting dongle discovery failed.");
                start = RangingDongleDiscoveryStart.Failed;
            }

            // Started moves to Scanning; PoolFull shows the pool-full step, from which
            // ClearBondPoolAsync can be run; AlreadyPaired and NoDongle get their own messages;
            // any other value gets the generic discovery-failed message.
            switch (start)
            {
                case RangingDongleDiscoveryStart.Started:
                    // Only this case marks discovery as running, so a stop is sent only for a run
                    // the server accepted.
                    _discovering = true;
                    Step = AddDongleDeviceStep.Scanning;
                    break;
                case RangingDongleDiscoveryStart.PoolFull:
                    Step = AddDongleDeviceStep.PoolFull;
                    break;
                case RangingDongleDiscoveryStart.AlreadyPaired:
                    Fail("AddDongleDevice_AlreadyPaired_Message".Localize());
                    break;
                case RangingDongleDiscoveryStart.NoDongle:
                    Fail("AddDongleDevice_NoDongle_Message".Localize());
                    break;
                default:
                    Fail("AddDongleDevice_DiscoveryFailed_Message".Localize());
                    break;
            }
        }

        private async Task StopDiscoveryAsync()
        {
            if (!_discovering)
            {
                return;
            }

            // Cleared before publishing, so a failed stop is not sent again by a later call.
            _discovering = false;
            try
            {
                await _pubSubPipeClient.PublishOnServer(new RangingDongleStopDiscoveryMessage());
            }
            catch (Exception ex)
            {
                // Logged at debug level and swallowed, so StopAsync still completes.
                _logger.LogDebug(ex, "Stopping dongle discovery failed.");
            }
        }

        /// <summary>
        /// Starts the pairing of the chosen candidate.
        /// </summary>
        private async Task PairAsync(AddDongleDeviceCandidateViewModel candidate)
        {
            // Discovery stops on its own once a pair begins server-side; just reflect that here.
            _discovering = false;
            // Address and Step are set before the request is published, so progress for this
            // address that comes back passes the IsPairing and address checks in OnPairProgress.
            _pairingAddress = candidate.Address;
            IsWaitingForButton = false;
            PairingMessage = Format("AddDongleDevice_Pairing_Starting", candidate.DisplayName);
            Step = AddDongleDeviceStep.Pairing;

            try
            {
                await _pubSubPipeClient.PublishOnServer(new RangingDonglePairMessage { Address = candidate.Address });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sending the pair request failed.");
                // A failed send shows the same message as a failed discovery start.
                Fail("AddDongleDevice_DiscoveryFailed_Message".Localize());
            }
        }

        /// <summary>
        /// Reorders the list to match the message's order. Example: list [A,B,C] and message
        /// [C,A,D]. At i=0, C moves from 2 to 0, giving [C,A,B]; at i=1, A stays; at i=2, D is
        /// inserted, giving [C,A,D,B]. B is left in the dictionary and is removed, giving [C,A,D].
        /// </summary>
        private Task OnCandidatesChanged(RangingDongleCandidatesChangedMessage message)
        {
            RunOnDispatcher(() =>
            {
                // Updates that arrive after scanning has ended (while pairing, paired or failed)
                // are dropped, so the list stays fixed.
                if (!IsScanning)
                {
                    return;
                }

                // Addresses are matched ignoring case. Each matched entry is removed from the
                // dictionary, so whatever remains at the end was not in the message.
                var byAddress = Candidates.ToDictionary(c => c.Address, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < message.Candidates.Length; i++)
                {
                    var vc = message.Candidates[i];
                    // Falls back to the Id when the candidate reports no name.
                    var displayName = vc.Name ?? vc.Id;

                    // An existing entry is updated in place, keeping its view model instance
                    // rather than replacing it.
                    if (byAddress.Remove(vc.Address, out var existing))
                    {
                        existing.DisplayName = displayName;
                        existing.Rssi = vc.Rssi;
                        int currentIndex = Candidates.IndexOf(existing);
                        if (currentIndex != i)
                        {
                            Candidates.Move(currentIndex, i);
                        }
                    }
                    else
                    {
                        Candidates.Insert(i, new AddDongleDeviceCandidateViewModel(vc.Address, displayName, vc.Rssi, PairAsync));
                    }
                }

                foreach (var removed in byAddress.Values)
                {
                    Candidates.Remove(removed);
                }
            });

            return Task.CompletedTask;
        }

        private Task OnPairProgress(RangingDonglePairProgressMessage message)
        {
            RunOnDispatcher(() =>
            {
                // Addresses are compared ignoring case, the same way as in OnCandidatesChanged.
                if (!IsPairing || !string.Equals(message.Address, _pairingAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Uses the listed display name when the candidate is still present, and otherwise
                // the raw address.
                var displayName = Candidates
                    .FirstOrDefault(c => string.Equals(c.Address, message.Address, StringComparison.OrdinalIgnoreCase))
                    ?.DisplayName ?? message.Address;

                // Pending keeps Step at Pairing and sets IsWaitingForButton; Paired ends the flow;
                // PoolFull returns to the pool-full step; TimedOut and AlreadyPaired fail with
                // fixed messages; any other stage fails with the server's Reason, or an empty
                // string when Reason is null.
                switch (message.Stage)
                {
                    case RangingDonglePairStage.Pending:
                        IsWaitingForButton = true;
                        PairingMessage = Format("AddDongleDevice_Pairing_Message", displayName);
                        break;
                    case RangingDonglePairStage.Paired:
                        OutcomeMessage = Format("AddDongleDevice_Paired_Message", displayName);
                        Step = AddDongleDeviceStep.Paired;
                        break;
                    case RangingDonglePairStage.PoolFull:
                        Step = AddDongleDeviceStep.PoolFull;
                        break;
                    case RangingDonglePairStage.TimedOut:
                        Fail("AddDongleDevice_TimedOut_Message".Localize());
                        break;
                    case RangingDonglePairStage.AlreadyPaired:
                        Fail("AddDongleDevice_AlreadyPaired_Message".Localize());
                        break;
                    default:
                        Fail(Format("AddDongleDevice_Failed_Message", message.Reason ?? string.Empty));
                        break;
                }
            });

            return Task.CompletedTask;
        }

        private void Fail(string message)
        {
            // The message is set before Step changes, so it is already in place when the Failed
            // state is announced.
            OutcomeMessage = message;
            Step = AddDongleDeviceStep.Failed;
        }

        private static string Format(string resourceKey, string value)
        {
            // If the localized format is null or empty, "{0}" is used instead. For example, a
            // missing AddDongleDevice_Paired_Message gives just the display name, "Dongle A".
            var format = resourceKey.Localize();
            return string.Format(System.Globalization.CultureInfo.CurrentUICulture,
                string.IsNullOrEmpty(format) ? "{0}" : format, value);
        }

        /// <summary>
        /// Runs the action on the UI thread; falls back to running it directly when no dispatcher is
        /// available.
        /// </summary>
        private void RunOnDispatcher(Action action)
        {
            if (_dispatcherQueue is not null)
            {
                // The action is queued and runs later, so the message handlers return
                // Task.CompletedTask before their UI work has run; the TryEnqueue result is not
                // checked.
                _dispatcherQueue.TryEnqueue(() => action());
            }
            else
            {
                action();
            }
        }
    }
}
