/*
 * Builds the hardware vault page as a set of flat, bindable flags and texts, all recomputed in one
 * place, Refresh. Refresh reads a snapshot from the vault registry and combines it with the last
 * dongle, pairing, radio, proximity, battery and connection messages, which are kept in private
 * fields. Each bus message and each registry change is handed to the UI dispatcher, stored, and
 * followed by a full Refresh. Refresh first decides between dongle mode and Bluetooth mode, then
 * fills the dongle surface, the paired-vault list and the connected vault's card in that order,
 * because later steps read flags the earlier ones set. The commands act on the devices Refresh
 * picked and pass the work on to the flows or the service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Common.Utils;
using SolriRio.Contracts.RangingDongle;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Modules.HwVaultFirmwareUpdate;
using SolriRio.Modules.HwVaultWipe;
using SolriRio.Modules.RangingDongle;
using SolriRio.ViewModels.Controls;
using SolriRio.ViewModels.PasswordManager;

namespace SolriRio.ViewModels
{
    /// <summary>
    /// The hardware vault page: the connected vault's card and what it needs (PIN, firmware, wipe), the
    /// ranging dongle's surface, and the paired vaults to connect over Bluetooth. Everything is recomputed
    /// from the service's vault catalog and the dongle, radio, proximity and connection messages.
    /// </summary>
    internal sealed partial class HwVaultViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the vault catalog snapshot; its SnapshotChanged event triggers a Refresh.
        /// </summary>
        private readonly IHwVaultRegistry _registry;
        /// <summary>
        /// Gives the session client for a device id, which the card commands need before they can
        /// act.
        /// </summary>
        private readonly IHwVaultSessionAccessor _sessions;
        private readonly IPubSubPipeClient _pipeClient;
        private readonly IHwVaultAuthenticationFlow _authenticationFlow;
        private readonly IHwVaultWipeFlow _wipeFlow;
        private readonly IHwVaultFirmwareUpdateFlow _firmwareUpdateFlow;
        private readonly IRangingDongleFlow _rangingDongleFlow;
        private readonly IUiDispatcher _uiDispatcher;
        private readonly ILogger<HwVaultViewModel> _logger;

        // The state below is read and written on the UI dispatcher only.
        private readonly Dictionary<string, PairedHwVaultViewModel> _pairedItems = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Device ids with an outstanding connection request. ConnectVaultAsync adds them; the
        /// completion message or a failed publish removes them.
        /// </summary>
        private readonly HashSet<string> _connecting = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Device ids whose last manual connection ended with NoLink. An id is cleared when a new
        /// attempt starts, when a different outcome arrives, or when the vault shows up as
        /// connected.
        /// </summary>
        private readonly HashSet<string> _noLink = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest proximity message per device; a newer message replaces the older one. Refresh
        /// drops the entry once the device is no longer connected.
        /// </summary>
        private readonly Dictionary<string, HwVaultProximityChangedMessage> _proximity = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest battery report per device. It takes precedence over the catalog's reading and is
        /// dropped when the device disconnects.
        /// </summary>
        private readonly Dictionary<string, HwVaultBatteryDto> _batteries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first dongle message; Refresh reads that as RangingDongleState.None, i.e.
        /// not dongle mode.
        /// </summary>
        private RangingDongleStateChangedMessage? _dongle;
        private RangingDonglePairingStateChangedMessage? _dongleVaultState;
        /// <summary>
        /// Starts true, so the Bluetooth-off state is not shown before the first radio message
        /// arrives.
        /// </summary>
        private bool _isRadioOn = true;
        /// <summary>
        /// The first connected vault of the current mode's sorted list, or null; every card command
        /// works on it.
        /// </summary>
        private HwVaultDeviceDto? _card;
        /// <summary>
        /// The workstation's own vault shown on the dongle surface while nothing is connected; null
        /// when the surface is hidden.
        /// </summary>
        private HwVaultDeviceDto? _dongleCard;
        /// <summary>
        /// The device the page-level Connect button acts on; null whenever that button has no
        /// target.
        /// </summary>
        private HwVaultDeviceDto? _connectTarget;
        /// <summary>
        /// The notice about a different vault on the dongle; null unless that case is shown. It
        /// also decides which action each of its two buttons takes.
        /// </summary>
        private DongleOtherVaultNotice? _otherVaultNotice;

        public HwVaultViewModel(
            ServiceRequiredMessageControlViewModel service,
            PasswordManagerViewModel passwordManagerViewModel,
            IHwVaultRegistry registry,
            IHwVaultSessionAccessor sessions,
            IPubSubPipeClient pipeClient,
            IHwVaultAuthenticationFlow authenticationFlow,
            IHwVaultWipeFlow wipeFlow,
            IHwVaultFirmwareUpdateFlow firmwareUpdateFlow,
            IRangingDongleFlow rangingDongleFlow,
            IUiDispatcher uiDispatcher,
            ILogger<HwVaultViewModel> logger)
        {
            // Every dependency is required; a null one throws here, before any subscription is
            // made.
            Service = service ?? throw new ArgumentNullException(nameof(service));
            PasswordManagerViewModel = passwordManagerViewModel ?? throw new ArgumentNullException(nameof(passwordManagerViewModel));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
            _authenticationFlow = authenticationFlow ?? throw new ArgumentNullException(nameof(authenticationFlow));
            _wipeFlow = wipeFlow ?? throw new ArgumentNullException(nameof(wipeFlow));
            _firmwareUpdateFlow = firmwareUpdateFlow ?? throw new ArgumentNullException(nameof(firmwareUpdateFlow));
            _rangingDongleFlow = rangingDongleFlow ?? throw new ArgumentNullException(nameof(rangingDongleFlow));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            PageTitle = "HwVaultPage_Title".Localize();

            // The handler goes through the dispatcher, because all page state is only touched on
            // the UI thread.
            _registry.SnapshotChanged += (_, _) => _uiDispatcher.Run(Refresh);
            var bus = _pipeClient.MetaPubSub;
            // Each subscription below stores the message in its cache field, then refreshes the
            // whole page via OnUi.
            bus.Subscribe(OnUi<RangingDongleStateChangedMessage>(m => _dongle = m));
            bus.Subscribe(OnUi<RangingDonglePairingStateChangedMessage>(m => _dongleVaultState = m));
            bus.Subscribe(OnUi<BluetoothRadioStateChangedMessage>(m => _isRadioOn = m.IsRadioPoweredOn));
            bus.Subscribe(OnUi<HwVaultProximityChangedMessage>(m => _proximity[m.DeviceId] = m));
            bus.Subscribe(OnUi<HwVaultBatteryChangedMessage>(m => _batteries[m.DeviceId] = m.Battery));
            // Updates the connecting and no-link sets. No field is assigned directly here; the
            // page picks up the change in the Refresh that OnUi runs afterwards.
            bus.Subscribe(OnUi<HwVaultManualConnectionCompletedMessage>(OnManualConnectionCompleted));
            // Fire-and-forget: SubscribeOnServerAsync catches and logs its own exceptions, so the
            // discarded task never ends faulted.
            _ = SubscribeOnServerAsync();

            // Initial build from whatever the registry holds now. With no dongle message yet, the
            // page starts in Bluetooth mode.
            Refresh();
        }

        public ServiceRequiredMessageControlViewModel Service { get; }

        /// <summary>
        /// What PasswordManagerControl takes as its DataContext; its accounts follow the card's vault, listed while it is
        /// connected and authenticated.
        /// </summary>
        public PasswordManagerViewModel PasswordManagerViewModel { get; }

        /// <summary>
        /// Localized once, when the object is built; later Refreshes do not change it.
        /// </summary>
        public string PageTitle { get; }

        /// <summary>
        /// Holds cached PairedHwVaultViewModel instances, reused across Refreshes. Sync moves items
        /// in place instead of replacing them.
        /// </summary>
        public ObservableCollection<PairedHwVaultViewModel> PairedVaults { get; } = new();

        /// <summary>The paired vaults (of several) that hold a failure; the same items as in PairedVaults.</summary>
        public ObservableCollection<PairedHwVaultViewModel> HeldFailureVaults { get; } = new();

        // Header: the ranging dongle.
        [ObservableProperty] public partial bool IsDongleMode { get; private set; }
        [ObservableProperty] public partial bool IsSingleDongle { get; private set; }
        [ObservableProperty] public partial bool IsMultipleDongles { get; private set; }
        [ObservableProperty] public partial string? DongleFirmwareVersion { get; private set; }
        [ObservableProperty] public partial string? DongleSerialNumber { get; private set; }

        // The dongle's surface while its vault is not connected.
        [ObservableProperty] public partial bool ShowDongleSurface { get; private set; }
        [ObservableProperty] public partial bool ShowDongleInactiveCard { get; private set; }
        [ObservableProperty] public partial bool ShowDongleBondLost { get; private set; }
        [ObservableProperty] public partial bool ShowDongleConnect { get; private set; }
        [ObservableProperty] public partial bool ShowDongleOtherVault { get; private set; }
        [ObservableProperty] public partial bool ShowAddDevice { get; private set; }
        [ObservableProperty] public partial string DongleCardDeviceName { get; private set; } = string.Empty;
        [ObservableProperty] public partial string DongleCardSerialNumber { get; private set; } = string.Empty;
        [ObservableProperty] public partial string DongleCardFirmwareVersion { get; private set; } = string.Empty;
        /// <summary>
        /// HwVaultHeldFailureDto.None when there is no own vault on the dongle surface.
        /// </summary>
        [ObservableProperty] public partial HwVaultHeldFailureDto DongleCardHeldFailure { get; private set; }
        [ObservableProperty] public partial HwVaultConnectionIndicatorState DongleCardConnectionState { get; private set; }
        [ObservableProperty] public partial string DongleCardConnectionTooltip { get; private set; } = string.Empty;
        /// <summary>
        /// Taken from the other-vault notice; empty when no notice is shown.
        /// </summary>
        [ObservableProperty] public partial string OtherDongleVaultResourcePrefix { get; private set; } = string.Empty;
        [ObservableProperty] public partial string OtherDongleVaultMessage { get; private set; } = string.Empty;
        [ObservableProperty] public partial string OtherDongleVaultPrimaryLabel { get; private set; } = string.Empty;
        [ObservableProperty] public partial string OtherDongleVaultSecondaryLabel { get; private set; } = string.Empty;

        // The Bluetooth surface while no vault is connected.
        [ObservableProperty] public partial bool ShowConnectSurface { get; private set; }
        [ObservableProperty] public partial bool ShowFeatureBlurbs { get; private set; }
        [ObservableProperty] public partial bool ShowPairingGuidance { get; private set; }
        [ObservableProperty] public partial bool IsBluetoothOff { get; private set; }
        [ObservableProperty] public partial bool HasSinglePairedVault { get; private set; }
        [ObservableProperty] public partial bool HasMultiplePairedVaults { get; private set; }
        [ObservableProperty] public partial bool ShowSingleVaultConnectHint { get; private set; }
        [ObservableProperty] public partial bool ShowSingleHeldFailure { get; private set; }
        [ObservableProperty] public partial bool ShowMultipleHeldFailures { get; private set; }
        [ObservableProperty] public partial HwVaultHeldFailureDto SinglePairedVaultHeldFailure { get; private set; }
        /// <summary>
        /// True only when the page's connect target has a request in flight; it also disables
        /// Connect via CanConnect.
        /// </summary>
        [ObservableProperty] public partial bool IsConnectionInProgress { get; private set; }
        [ObservableProperty] public partial string ConnectButtonText { get; private set; } = string.Empty;

        // The connected vault's card.
        [ObservableProperty] public partial bool ShowVaultContent { get; private set; }
        [ObservableProperty] public partial string CardDeviceName { get; private set; } = string.Empty;
        [ObservableProperty] public partial string CardSerialNumber { get; private set; } = string.Empty;
        [ObservableProperty] public partial string CardFirmwareVersion { get; private set; } = string.Empty;
        [ObservableProperty] public partial string CardUserName { get; private set; } = string.Empty;
        [ObservableProperty] public partial string CardUserEmail { get; private set; } = string.Empty;
        [ObservableProperty] public partial bool CardIsConnected { get; private set; }
        [ObservableProperty] public partial HwVaultConnectionIndicatorState CardConnectionState { get; private set; }
        [ObservableProperty] public partial string CardConnectionTooltip { get; private set; } = string.Empty;
        [ObservableProperty] public partial HwVaultBatteryDto? CardBattery { get; private set; }
        [ObservableProperty] public partial string CardBatteryTooltip { get; private set; } = string.Empty;
        /// <summary>
        /// Stays 0 until a proximity message arrives for the connected card, and returns to 0 when
        /// there is no card.
        /// </summary>
        [ObservableProperty] public partial double CardDistanceCm { get; private set; }
        [ObservableProperty] public partial int CardLockProximityCm { get; private set; }
        [ObservableProperty] public partial bool IsFirmwareUpdateAvailable { get; private set; }
        [ObservableProperty] public partial string CardAvailableFirmwareVersion { get; private set; } = string.Empty;
        [ObservableProperty] public partial bool IsVaultIncompatible { get; private set; }
        [ObservableProperty] public partial bool IsFirmwareOutdated { get; private set; }
        [ObservableProperty] public partial bool IsVaultStatusRejected { get; private set; }
        [ObservableProperty] public partial bool IsDeviceLocked { get; private set; }
        [ObservableProperty] public partial bool IsFullLocked { get; private set; }
        [ObservableProperty] public partial bool IsRequiredAuthentication { get; private set; }
        [ObservableProperty] public partial bool IsPinChangeRequired { get; private set; }
        [ObservableProperty] public partial bool IsPasswordManagerVisible { get; private set; }
        [ObservableProperty] public partial bool IsPasswordManagerEnabled { get; private set; }

        /// <summary>
        /// Runs only when the value actually changes, so the password manager reloads on every
        /// flip, on and off. The refresh task is not awaited.
        /// </summary>
        partial void OnIsPasswordManagerEnabledChanged(bool value) => _ = PasswordManagerViewModel.RefreshAsync();

        /// <summary>
        /// The service sends these only to a client that subscribed (the catalog and battery are subscribed by the
        /// service channel); the pipe client subscribes them again on every connection, before the login that makes
        /// the service send its dongle, pairing and radio state.
        /// </summary>
        private async Task SubscribeOnServerAsync()
        {
            // The subscriptions run one after another. An exception in any of them skips the rest
            // and ends in the warning below.
            try
            {
                await _pipeClient.TrySubscribeOnServer<RangingDongleStateChangedMessage>();
                await _pipeClient.TrySubscribeOnServer<RangingDonglePairingStateChangedMessage>();
                await _pipeClient.TrySubscribeOnServer<BluetoothRadioStateChangedMessage>();
                await _pipeClient.TrySubscribeOnServer<HwVaultProximityChangedMessage>();
                await _pipeClient.TrySubscribeOnServer<HwVaultManualConnectionCompletedMessage>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "HwVault page: subscribing to the service's messages failed.");
            }
        }

        /// <summary>
        /// Adapts a state setter into a bus handler. The handler only queues work on the dispatcher
        /// and returns at once; on the UI thread it applies the message, then runs Refresh, so no
        /// message can change the cache without the page being recomputed. The handler is wrapped
        /// by MetaPubSubUtils.GetSafeHandler together with the logger.
        /// </summary>
        private Func<T, Task> OnUi<T>(Action<T> apply)
            => MetaPubSubUtils.GetSafeHandler<T>(message =>
            {
                _uiDispatcher.Run(() =>
                {
                    apply(message);
                    Refresh();
                });
                return Task.CompletedTask;
            }, _logger);

        private void OnManualConnectionCompleted(HwVaultManualConnectionCompletedMessage message)
        {
            // A completion with no device id cannot be matched to a request, so it changes
            // nothing.
            if (message.WindowsDeviceId is not { } deviceId)
                return;

            // Ends the Connecting state for that vault. Only a NoLink outcome is remembered; any
            // other outcome clears an earlier NoLink mark.
            _connecting.Remove(deviceId);
            if (message.Outcome == HwVaultManualConnectionOutcome.NoLink)
                _noLink.Add(deviceId);
            else
                _noLink.Remove(deviceId);
        }

        /// <summary>
        /// Recomputes every page property from the registry snapshot and the cached message state.
        /// It is called after every message, every registry change, and at each step of a
        /// connection request.
        /// </summary>
        private void Refresh()
        {
            // The service orders its catalog by name, then id; the registry keeps no order.
            var devices = _registry.GetSnapshot()
                .OrderBy(d => d.DeviceName ?? d.DeviceId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Disconnected devices lose their cached battery and proximity. A reconnected vault
            // then shows the catalog's battery and zero distance until new reports arrive, instead
            // of stale ones.
            foreach (var device in devices.Where(d => !d.IsConnected))
            {
                _batteries.Remove(device.DeviceId);
                _proximity.Remove(device.DeviceId);
            }

            // A missing dongle message counts as None. Single and Multiple both turn on dongle
            // mode; only Single enables the dongle surface below.
            var dongleState = _dongle?.State ?? RangingDongleState.None;
            IsDongleMode = dongleState != RangingDongleState.None;
            IsSingleDongle = dongleState == RangingDongleState.Single;
            IsMultipleDongles = dongleState == RangingDongleState.Multiple;
            DongleFirmwareVersion = IsDongleMode ? _dongle?.FirmwareVersion : null;
            DongleSerialNumber = IsDongleMode ? _dongle?.SerialNumber : null;

            // With a dongle plugged in the service reaches vaults through it, and without one over Bluetooth.
            var vaults = devices.Where(d => RangingDongleVaultId.IsDongleVault(d.DeviceId) == IsDongleMode).ToList();
            // With several connected vaults, the first one in name order becomes the card.
            _card = vaults.FirstOrDefault(d => d.IsConnected);
            RefreshDongleSurface(vaults);
            // In dongle mode the Bluetooth list is given no vaults. PairedVaults is emptied and
            // every cached paired item is dropped.
            RefreshConnectSurface(IsDongleMode ? [] : vaults);
            // Runs after both surfaces, because the connect target below reads ShowDongleConnect,
            // ShowConnectSurface and HasSinglePairedVault.
            RefreshCard();

            // Dongle mode connects the own dongle vault only while its Connect button is offered.
            // Bluetooth mode connects only a single paired vault while none is connected; with
            // several paired vaults, each list item connects through its own callback.
            _connectTarget = IsDongleMode
                ? (ShowDongleConnect ? _dongleCard : null)
                : (ShowConnectSurface && HasSinglePairedVault ? vaults[0] : null);
            IsConnectionInProgress = _connectTarget is not null && _connecting.Contains(_connectTarget.DeviceId);
            ConnectButtonText = (IsConnectionInProgress ? "HwVault_ConnectingButton" : "HwVault_ConnectButton").Localize();

            // Each CanExecute reads fields set during this Refresh, so all commands are asked to
            // re-evaluate it.
            ConnectCommand.NotifyCanExecuteChanged();
            RemovePairCommand.NotifyCanExecuteChanged();
            DisconnectCommand.NotifyCanExecuteChanged();
            WipeCommand.NotifyCanExecuteChanged();
            UpdateFirmwareCommand.NotifyCanExecuteChanged();
            AuthenticateCommand.NotifyCanExecuteChanged();
            OtherDongleVaultPrimaryCommand.NotifyCanExecuteChanged();
            OtherDongleVaultSecondaryCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Fills the single-dongle surface shown while no vault is connected, and picks _dongleCard
        /// and the other-vault notice.
        /// </summary>
        private void RefreshDongleSurface(List<HwVaultDeviceDto> vaults)
        {
            // Several dongles can't be told apart, so only the header says they are there.
            ShowDongleSurface = IsSingleDongle && _card is null;
            // The workstation's own vault for the dongle is the one the service knows from its pairing record.
            var own = ShowDongleSurface ? vaults.FirstOrDefault(d => d.IsFromPairingRecord) ?? vaults.FirstOrDefault() : null;
            _dongleCard = own;

            // The other-vault case only shows on the visible surface, and only when the dongle's
            // pairing state reports OtherVault.
            ShowDongleOtherVault = ShowDongleSurface && _dongleVaultState?.State == RangingDonglePairingState.OtherVault;
            ShowDongleInactiveCard = own is not null;
            ShowDongleBondLost = own?.IsBondLost == true;
            // Connect is offered only for an own vault with an intact bond while no other-vault
            // notice is shown. Example: own vault with IsBondLost true gives ShowDongleBondLost
            // true and ShowDongleConnect false.
            ShowDongleConnect = ShowDongleInactiveCard && !ShowDongleBondLost && !ShowDongleOtherVault;
            // Add device fills the surface only when there is no own vault and no other-vault
            // notice.
            ShowAddDevice = ShowDongleSurface && own is null && !ShowDongleOtherVault;

            // With no own vault these become empty texts, HeldFailure None, and the NotConnected
            // indicator.
            DongleCardDeviceName = DisplayName(own);
            DongleCardSerialNumber = own?.SerialNumber ?? string.Empty;
            DongleCardFirmwareVersion = own?.FirmwareVersion ?? string.Empty;
            DongleCardHeldFailure = own?.HeldFailure ?? HwVaultHeldFailureDto.None;
            DongleCardConnectionState = IndicatorState(own);
            DongleCardConnectionTooltip = IndicatorTooltip(DongleCardConnectionState);

            // The notice text and button roles depend on whether an own vault exists, on the other
            // vault's name from the pairing message, and on the own vault's name.
            _otherVaultNotice = ShowDongleOtherVault
                ? DongleOtherVaultNotice.For(own is not null, _dongleVaultState?.OtherVaultName, own?.DeviceName)
                : null;
            OtherDongleVaultResourcePrefix = _otherVaultNotice?.ResourcePrefix ?? string.Empty;
            // Format yields an empty string for a missing text, so the labels are cleared along
            // with the notice.
            OtherDongleVaultMessage = Format(_otherVaultNotice?.Message);
            OtherDongleVaultPrimaryLabel = Format(_otherVaultNotice?.PrimaryLabel);
            OtherDongleVaultSecondaryLabel = Format(_otherVaultNotice?.SecondaryLabel);
        }

        /// <summary>
        /// Builds the Bluetooth list of paired vaults and the flags that depend on how many there
        /// are. In dongle mode the list it gets is empty.
        /// </summary>
        private void RefreshConnectSurface(List<HwVaultDeviceDto> vaults)
        {
            ShowConnectSurface = !IsDongleMode && _card is null;
            IsBluetoothOff = !_isRadioOn;

            // A vault now seen as connected drops its NoLink mark.
            foreach (var device in vaults.Where(d => d.IsConnected))
                _noLink.Remove(device.DeviceId);
            var items = vaults.Select(device =>
            {
                // Item objects are kept per device id, so the same instance survives across
                // Refreshes. Its callback connects by that item's own DeviceId.
                if (!_pairedItems.TryGetValue(device.DeviceId, out var item))
                    _pairedItems[device.DeviceId] = item = new PairedHwVaultViewModel(device.DeviceId, item => ConnectVaultAsync(item.DeviceId));
                // Each item is given the current device record and its connecting and no-link
                // marks.
                item.Update(device, _connecting.Contains(device.DeviceId), _noLink.Contains(device.DeviceId));
                return item;
            }).ToList();
            // Ids no longer in the list are removed from the cache. The keys are copied with
            // ToList first, because removing entries while enumerating the dictionary's keys would
            // throw.
            foreach (var gone in _pairedItems.Keys.Except(vaults.Select(d => d.DeviceId), StringComparer.OrdinalIgnoreCase).ToList())
                _pairedItems.Remove(gone);
            // Brings PairedVaults into the same order as the sorted items without recreating them.
            Sync(PairedVaults, items);

            // Exactly one of the three count cases holds: none (feature blurbs, plus pairing
            // guidance unless Bluetooth is off), one, or several.
            HasSinglePairedVault = items.Count == 1;
            HasMultiplePairedVaults = items.Count > 1;
            ShowFeatureBlurbs = items.Count == 0;
            ShowPairingGuidance = items.Count == 0 && !IsBluetoothOff;
            // The connect hint is shown exactly when there are several paired vaults.
            ShowSingleVaultConnectHint = HasMultiplePairedVaults;

            // A single paired vault shows its failure directly. With several, the failures go to
            // HeldFailureVaults instead. Example: three paired vaults, one holding a failure, give
            // one item in HeldFailureVaults and ShowMultipleHeldFailures true.
            SinglePairedVaultHeldFailure = HasSinglePairedVault ? items[0].HeldFailure : HwVaultHeldFailureDto.None;
            ShowSingleHeldFailure = SinglePairedVaultHeldFailure != HwVaultHeldFailureDto.None;
            Sync(HeldFailureVaults, HasMultiplePairedVaults
                ? items.Where(i => i.HeldFailure != HwVaultHeldFailureDto.None).ToList()
                : []);
            ShowMultipleHeldFailures = HeldFailureVaults.Count > 0;
        }

        /// <summary>
        /// Fills the connected vault's card and the status flags that decide what the card asks of
        /// the user.
        /// </summary>
        private void RefreshCard()
        {
            // Every field below falls back to empty, null, 0 or NotConnected when there is no
            // card.
            var card = _card;
            ShowVaultContent = card is not null;
            CardDeviceName = DisplayName(card);
            CardSerialNumber = card?.SerialNumber ?? string.Empty;
            CardFirmwareVersion = card?.FirmwareVersion ?? string.Empty;
            CardUserName = card?.OwnerName ?? string.Empty;
            CardUserEmail = card?.OwnerEmail ?? string.Empty;
            // _card only ever holds a connected vault, so this is true exactly when there is a
            // card.
            CardIsConnected = card?.IsConnected == true;
            CardConnectionState = IndicatorState(card);
            CardConnectionTooltip = IndicatorTooltip(CardConnectionState);

            // A battery report is newer than the catalog's reading.
            CardBattery = card is null ? null : _batteries.GetValueOrDefault(card.DeviceId) ?? card.Battery;
            // The tooltip key comes from BatteryTooltipKind, and Percent is passed as the format
            // argument. Example: 42 percent, not charging, not low gives the Percent key formatted
            // with 42.
            CardBatteryTooltip = string.Format(CultureInfo.CurrentUICulture,
                $"HwVaultBatteryTooltip_{BatteryTooltipKind(CardBattery)}".Localize(), CardBattery?.Percent);
            // Without a proximity message for this card, both distances stay 0.
            var proximity = card is null ? null : _proximity.GetValueOrDefault(card.DeviceId);
            CardDistanceCm = proximity?.DistanceCm ?? 0;
            CardLockProximityCm = proximity?.LockProximityCm ?? 0;

            // An update counts as available only when both the version and the firmware id are
            // present; UpdateFirmwareAsync needs the id.
            IsFirmwareUpdateAvailable = !string.IsNullOrEmpty(card?.AvailableFirmwareVersion) && !string.IsNullOrEmpty(card.AvailableFirmwareId);
            CardAvailableFirmwareVersion = card?.AvailableFirmwareVersion ?? string.Empty;

            // One reason at a time why the vault can't be used, in this order; the PIN is asked only of a usable vault.
            var state = card?.AuthState ?? HwVaultAuthStateDto.Unknown;
            // Incompatibility outranks everything: rejection, lock, password manager and
            // authentication all become false. Example: a compatible, not rejected, FullLocked
            // card gives IsDeviceLocked and IsFullLocked true, and IsRequiredAuthentication false.
            IsVaultIncompatible = card is not null && card.Incompatibility != HwVaultIncompatibilityDto.None;
            IsFirmwareOutdated = card?.Incompatibility == HwVaultIncompatibilityDto.FirmwareOutdated;
            IsVaultStatusRejected = card?.IsStatusRejected == true && !IsVaultIncompatible;
            IsDeviceLocked = card is not null && !IsVaultIncompatible && !IsVaultStatusRejected
                && state is HwVaultAuthStateDto.BootLocked or HwVaultAuthStateDto.FullLocked;
            IsFullLocked = IsDeviceLocked && state == HwVaultAuthStateDto.FullLocked;
            // Visible only for a card that is compatible, not rejected and not locked. This check
            // also guarantees the card is non-null when IsPasswordManagerEnabled uses the
            // null-forgiving operator.
            IsPasswordManagerVisible = card is not null && !IsVaultIncompatible && !IsVaultStatusRejected && !IsDeviceLocked;
            // Uninitialized, Unauthenticated and PinChangeRequired all ask for authentication,
            // which also enables the Authenticate command.
            IsRequiredAuthentication = IsPasswordManagerVisible
                && state is HwVaultAuthStateDto.Uninitialized or HwVaultAuthStateDto.Unauthenticated or HwVaultAuthStateDto.PinChangeRequired;
            IsPinChangeRequired = IsRequiredAuthentication && state == HwVaultAuthStateDto.PinChangeRequired;
            // The store's rule: it serves an authenticated vault once the service has finished its main workflow.
            IsPasswordManagerEnabled = IsPasswordManagerVisible && state == HwVaultAuthStateDto.Authenticated && card!.IsMainWorkflowFinished;
        }

        /// <summary>Ready once the service has finished connecting the vault (the vault list the flows use holds it then).</summary>
        internal static HwVaultConnectionIndicatorState IndicatorState(HwVaultDeviceDto? device)
            => device is not { IsConnected: true } ? HwVaultConnectionIndicatorState.NotConnected
                : device.IsMainWorkflowFinished ? HwVaultConnectionIndicatorState.Ready
                : HwVaultConnectionIndicatorState.NotReady;

        /// <summary>
        /// The checks are ordered: a charge error outranks charging, charging outranks a low level,
        /// and a low level is reported even when Percent is null. Example: a low battery that is
        /// charging gives Charging.
        /// </summary>
        internal static HwVaultBatteryTooltipKind BatteryTooltipKind(HwVaultBatteryDto? battery)
            => battery is null ? HwVaultBatteryTooltipKind.Unknown
                : battery.ChargeError ? HwVaultBatteryTooltipKind.ChargeError
                : battery.Charging ? HwVaultBatteryTooltipKind.Charging
                : HwVaultBatteryThresholds.IsLow(battery) ? HwVaultBatteryTooltipKind.NeedsCharging
                : battery.Percent is null ? HwVaultBatteryTooltipKind.Unknown
                : HwVaultBatteryTooltipKind.Percent;

        /// <summary>
        /// The resource key ends with the enum member's name, e.g.
        /// HwVaultConnectionIndicator_Ready.
        /// </summary>
        private static string IndicatorTooltip(HwVaultConnectionIndicatorState state)
            => $"HwVaultConnectionIndicator_{state}".Localize();

        /// <summary>
        /// Falls back from the device name to Id, then to DeviceId, and gives an empty string when
        /// there is no device.
        /// </summary>
        private static string DisplayName(HwVaultDeviceDto? device)
            => device is null ? string.Empty : device.DeviceName ?? device.Id ?? device.DeviceId;

        /// <summary>
        /// The key is localized first and then formatted with the notice's arguments in the current
        /// UI culture.
        /// </summary>
        private static string Format(DongleNoticeText? text)
            => text is null ? string.Empty : string.Format(CultureInfo.CurrentUICulture, text.Key.Localize(), text.Args);

        /// <summary>Moves, inserts and removes items so the collection holds the wanted items in order.</summary>
        private static void Sync(ObservableCollection<PairedHwVaultViewModel> target, List<PairedHwVaultViewModel> wanted)
        {
            // After step i, positions 0 to i already match wanted, because each wanted item is
            // either inserted at i or moved there from later on. Example: target A,B,C and wanted
            // C,A: C moves to 0 giving C,A,B; A is already at 1; the trailing B is removed below.
            for (int i = 0; i < wanted.Count; i++)
            {
                int at = target.IndexOf(wanted[i]);
                if (at < 0)
                    target.Insert(i, wanted[i]);
                else if (at != i)
                    target.Move(at, i);
            }

            // Only unwanted items remain past wanted.Count, so trimming from the end leaves
            // exactly the wanted list.
            while (target.Count > wanted.Count)
                target.RemoveAt(target.Count - 1);
        }

        /// <summary>
        /// Returns the card and its session client only when there is a card and the session
        /// accessor has a client for its device id.
        /// </summary>
        private bool TryGetCardClient([NotNullWhen(true)] out HwVaultDeviceDto? device, [NotNullWhen(true)] out IHwVaultSessionClient? client)
        {
            device = _card;
            client = null;
            return device is not null && _sessions.TryGetClient(device.DeviceId, out client);
        }

        /// <summary>Runs on the UI thread, as commands do.</summary>
        private async Task ConnectVaultAsync(string deviceId)
        {
            // A second request for a vault that is already connecting is ignored.
            if (!_connecting.Add(deviceId))
                return;
            // A new attempt clears any earlier NoLink mark, and the Refresh shows the Connecting
            // state at once.
            _noLink.Remove(deviceId);
            Refresh();

            try
            {
                // The service answers with HwVaultManualConnectionCompletedMessage for this vault.
                await _pipeClient.PublishOnServer(new StartHwVaultPairedConnectionMessage(deviceId));
            }
            catch (Exception ex)
            {
                // When the publish fails, no completion message will come, so the Connecting state
                // is cleared here to allow another try.
                _logger.LogWarning(ex, "HwVault page: the connection request for {DeviceId} failed.", deviceId);
                _connecting.Remove(deviceId);
                Refresh();
            }
        }

        /// <summary>
        /// Disabled while the target's request is in flight, which also blocks double clicks.
        /// </summary>
        private bool CanConnect() => _connectTarget is not null && !IsConnectionInProgress;

        [RelayCommand(CanExecute = nameof(CanConnect))]
        private Task ConnectAsync() => _connectTarget is { } target ? ConnectVaultAsync(target.DeviceId) : Task.CompletedTask;

        /// <summary>
        /// Only in dongle mode: the connected vault first, otherwise the own vault from the dongle
        /// surface.
        /// </summary>
        private HwVaultDeviceDto? RemovePairTarget => IsDongleMode ? _card ?? _dongleCard : null;

        private bool CanRemovePair() => RemovePairTarget is not null;

        [RelayCommand(CanExecute = nameof(CanRemovePair))]
        private Task RemovePairAsync() => RemovePairTarget is { } device ? _rangingDongleFlow.RemovePairAsync(device) : Task.CompletedTask;

        /// <summary>
        /// Always enabled; the dongle flow decides what to do.
        /// </summary>
        [RelayCommand]
        private Task AddDeviceAsync() => _rangingDongleFlow.AddDeviceAsync();

        /// <summary>
        /// Both notice buttons are enabled only while the other-vault notice is shown.
        /// </summary>
        private bool CanAnswerOtherVault() => _otherVaultNotice is not null;

        /// <summary>With a record the primary button goes back to the own vault; without, it uses the other one.</summary>
        [RelayCommand(CanExecute = nameof(CanAnswerOtherVault))]
        private Task OtherDongleVaultPrimaryAsync() => AnswerOtherVaultAsync(ownVault: _otherVaultNotice?.PrimaryReturnsToOwnKey == true);

        /// <summary>
        /// Always takes the action the primary button does not take, because its flag is the
        /// negation of the primary's.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAnswerOtherVault))]
        private Task OtherDongleVaultSecondaryAsync() => AnswerOtherVaultAsync(ownVault: _otherVaultNotice?.PrimaryReturnsToOwnKey == false);

        /// <summary>"Back to my vault" and "Add another vault" both ask for the known paired vault; the flow adds one when there is none.</summary>
        private Task AnswerOtherVaultAsync(bool ownVault)
            => ownVault ? _rangingDongleFlow.UseKnownPairedVaultAsync() : _rangingDongleFlow.UseArmedVaultAsync();

        /// <summary>
        /// Disconnect and Wipe are enabled whenever there is a card, even if its session client
        /// turns out to be missing.
        /// </summary>
        private bool HasCard() => _card is not null;

        [RelayCommand(CanExecute = nameof(HasCard))]
        private async Task DisconnectAsync()
        {
            // Returns quietly when there is no card or no session client for it by the time the
            // command runs.
            if (!TryGetCardClient(out var device, out var client))
                return;

            // A failed disconnect is only logged. The page changes only when the catalog reports
            // the vault as disconnected.
            var result = await client.DisconnectAsync();
            if (!result.IsSuccess)
                _logger.LogWarning("HwVault page: disconnecting {DeviceId} failed: {Failure}.", device.DeviceId, result.Failure);
        }

        [RelayCommand(CanExecute = nameof(HasCard))]
        private async Task WipeAsync()
        {
            // The wipe flow gets both the device record and its session client.
            if (TryGetCardClient(out var device, out var client))
                await _wipeFlow.WipeAsync(device, client);
        }

        private bool CanUpdateFirmware() => IsFirmwareUpdateAvailable;

        [RelayCommand(CanExecute = nameof(CanUpdateFirmware))]
        private async Task UpdateFirmwareAsync()
        {
            // Also requires the device record to carry a firmware id at the moment the command
            // runs.
            if (TryGetCardClient(out var device, out var client) && device.AvailableFirmwareId is { } firmwareId)
                await _firmwareUpdateFlow.UpdateAsync(device, client, firmwareId);
        }

        /// <summary>
        /// Enabled only while the card asks for authentication, as decided in RefreshCard.
        /// </summary>
        private bool CanAuthenticate() => IsRequiredAuthentication;

        [RelayCommand(CanExecute = nameof(CanAuthenticate))]
        private async Task AuthenticateAsync()
        {
            // The authentication flow receives the card and its session client. The page reflects
            // the result only through later catalog changes.
            if (TryGetCardClient(out var device, out var client))
                await _authenticationFlow.AuthenticateAsync(device, client);
        }
    }
}
