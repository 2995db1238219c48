/*
 * Connects the dongle pairing services to the pub/sub bus. Request messages from clients are
 * routed to the pairing service, the pairing state monitor or the vault manager, and most handlers
 * then publish a matching reply. Pairing-state, candidate and pair-progress events from those
 * services are turned into bus messages and published without being awaited. Each internal enum is
 * mapped to its message counterpart, and any value without a mapping falls back to a Failed or
 * Unknown member. The injected services are the adapter's only state.
 */
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ipc;

/// <summary>
/// All wiring happens in the constructor, and no member here detaches it, so the adapter stays
/// attached to the services for as long as they hold its handlers.
/// </summary>
internal sealed class RangingDongleIpcAdapter
{
    private readonly IDonglePairingStateMonitor _pairingState;
    private readonly IDonglePairingService _pairing;
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<RangingDongleIpcAdapter> _logger;

    public RangingDongleIpcAdapter(
        IDonglePairingStateMonitor pairingState,
        IDonglePairingService pairing,
        IHwVaultManager hwVaultManager,
        IMetaPubSub metaPubSub,
        ILogger<RangingDongleIpcAdapter> logger)
    {
        // Every argument is checked before anything is subscribed, so a null argument throws
        // without leaving handlers attached to the other services.
        _pairingState = pairingState ?? throw new ArgumentNullException(nameof(pairingState));
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Service events are hooked before the bus subscriptions, so a state change raised during
        // setup is still forwarded to the bus.
        _pairingState.Changed += OnPairingStateChanged;
        _pairing.CandidatesChanged += OnCandidatesChanged;
        _pairing.ProgressChanged += OnPairProgress;

        // All eight request handlers follow the same pattern: each is passed through
        // MetaPubSubUtils.GetSafeHandler together with the logger.
        _metaPubSub.Subscribe<LoginClientRequestMessage>(MetaPubSubUtils.GetSafeHandler<LoginClientRequestMessage>(
            OnClientLoginAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleStartDiscoveryMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleStartDiscoveryMessage>(
            OnStartDiscoveryAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleStopDiscoveryMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleStopDiscoveryMessage>(
            OnStopDiscoveryAsync, _logger));
        _metaPubSub.Subscribe<RangingDonglePairMessage>(MetaPubSubUtils.GetSafeHandler<RangingDonglePairMessage>(
            OnPairAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleClearBondPoolMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleClearBondPoolMessage>(
            OnClearBondPoolAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleUseArmedVaultMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleUseArmedVaultMessage>(
            OnUseArmedVaultAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleUseKnownPairedVaultMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleUseKnownPairedVaultMessage>(
            OnUseKnownPairedVaultAsync, _logger));
        _metaPubSub.Subscribe<RangingDongleRemovePairMessage>(MetaPubSubUtils.GetSafeHandler<RangingDongleRemovePairMessage>(
            OnRemovePairAsync, _logger));
    }

    /// <summary>
    /// Sends the current state as soon as a client logs in, so the client does not have to wait for
    /// the next Changed event to learn it.
    /// </summary>
    private Task OnClientLoginAsync(LoginClientRequestMessage message)
    {
        var state = _pairingState.Current;
        _logger.LogInformation("Client login: sending dongle pairing state {Kind}.", state.Kind);
        return PublishPairingStateAsync(state);
    }

    /// <summary>
    /// CancellationToken.None means discovery cannot be cancelled from this side, and the reply
    /// carries the start result mapped by ToMessage.
    /// </summary>
    private async Task OnStartDiscoveryAsync(RangingDongleStartDiscoveryMessage message)
    {
        var start = await _pairing.StartDiscoveryAsync(CancellationToken.None);
        await _metaPubSub.SafePublish(new RangingDongleStartDiscoveryReply { Result = ToMessage(start) }, _logger);
    }

    /// <summary>
    /// Unlike the other requests, stopping discovery publishes no reply.
    /// </summary>
    private Task OnStopDiscoveryAsync(RangingDongleStopDiscoveryMessage message)
        => _pairing.StopDiscoveryAsync();

    /// <summary>
    /// When the address does not parse, a Failed progress message is published with reason
    /// "bad-address" and the raw string echoed back. Otherwise pairing is started but not awaited.
    /// </summary>
    private Task OnPairAsync(RangingDonglePairMessage message)
    {
        var address = DongleAddress.TryParse(message.Address);
        if (address is null)
        {
            _logger.LogWarning("Pair request with an address that does not parse: {Address}", message.Address);
            return _metaPubSub.SafePublish(new RangingDonglePairProgressMessage
            {
                Address = message.Address,
                Stage = RangingDonglePairStage.Failed,
                Reason = "bad-address",
            }, _logger);
        }
        // The pair task is discarded, so this handler returns at once. The outcome reaches clients
        // only through ProgressChanged and OnPairProgress, keyed by address.
        _ = _pairing.PairAsync(address.Value, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The reply reports whether the service cleared the bond pool.
    /// </summary>
    private async Task OnClearBondPoolAsync(RangingDongleClearBondPoolMessage message)
    {
        var cleared = await _pairing.ClearBondPoolAsync(CancellationToken.None);
        await _metaPubSub.SafePublish(new RangingDongleClearBondPoolReply { Cleared = cleared }, _logger);
    }

    /// <summary>
    /// The reply reports the monitor's Done flag as returned.
    /// </summary>
    private async Task OnUseArmedVaultAsync(RangingDongleUseArmedVaultMessage message)
    {
        var done = await _pairingState.UseArmedVaultAsync(CancellationToken.None);
        await _metaPubSub.SafePublish(new RangingDongleUseArmedVaultReply { Done = done }, _logger);
    }

    private async Task OnUseKnownPairedVaultAsync(RangingDongleUseKnownPairedVaultMessage message)
    {
        var outcome = await _pairingState.UseKnownPairedVaultAsync(CancellationToken.None);
        // Only Rearmed and AddDevice keep their meaning. Every other outcome, including enum
        // values added later, is reported as Failed.
        var result = outcome switch
        {
            DongleUseKnownPairedVaultResult.Rearmed =>
                RangingDongleUseKnownPairedVaultResult.Rearmed,
            DongleUseKnownPairedVaultResult.AddDevice =>
                RangingDongleUseKnownPairedVaultResult.AddDevice,
            _ =>
                RangingDongleUseKnownPairedVaultResult.Failed,
        };
        await _metaPubSub.SafePublish(new RangingDongleUseKnownPairedVaultReply { Result = result }, _logger);
    }

    private async Task OnRemovePairAsync(RangingDongleRemovePairMessage message)
    {
        // Stays false when the id is not a dongle vault or when unpairing throws, so the reply is
        // sent in every case.
        var removed = false;
        if (DongleVaultId.IsDongleVault(message.DeviceId))
        {
            _logger.LogInformation("Remove pair requested for {VaultId}.",
                _hwVaultManager.GetVaultId(message.DeviceId));
            try
            {
                // Exceptions are caught and logged so that a failed unpair still produces a reply
                // with Removed false, not a silent drop.
                removed = await _hwVaultManager.UnpairAsync(message.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Remove pair failed for {VaultId}.",
                    _hwVaultManager.GetVaultId(message.DeviceId));
            }
        }
        else
        {
            _logger.LogWarning("Remove pair requested for {Id}, which is not a dongle vault.", message.DeviceId);
        }

        // DeviceId is echoed back so the client can match the reply to its request.
        await _metaPubSub.SafePublish(new RangingDongleRemovePairReply
        {
            DeviceId = message.DeviceId,
            Removed = removed,
        }, _logger);
    }

    /// <summary>
    /// Event handlers return void, so the publish task is discarded.
    /// </summary>
    private void OnPairingStateChanged(object? sender, DonglePairingState state)
        => _ = PublishPairingStateAsync(state);

    /// <summary>
    /// ToArray copies the candidates when the event fires, so the message does not depend on later
    /// changes to the list. Id is derived from the name and the raw address value.
    /// </summary>
    private void OnCandidatesChanged(object? sender, IReadOnlyList<DongleVaultCandidate> candidates)
    {
        _ = _metaPubSub.SafePublish(new RangingDongleCandidatesChangedMessage
        {
            Candidates = candidates.Select(c => new RangingDongleVaultCandidate
            {
                Address = c.Address.ToString(),
                Id = ZALNELIO.SDK.Client.Device.HwVaultId.From(c.Name, c.Address.Value),
                Name = c.Name,
                Rssi = c.Rssi,
            }).ToArray()
        }, _logger);
    }

    /// <summary>
    /// Reason is passed through unchanged. Any stage outside the five listed, such as a new enum
    /// member, reaches clients as Failed.
    /// </summary>
    private void OnPairProgress(object? sender, DonglePairProgress progress)
    {
        _ = _metaPubSub.SafePublish(new RangingDonglePairProgressMessage
        {
            Address = progress.Address.ToString(),
            Stage = progress.Stage switch
            {
                DonglePairStage.Pending => RangingDonglePairStage.Pending,
                DonglePairStage.Paired => RangingDonglePairStage.Paired,
                DonglePairStage.TimedOut => RangingDonglePairStage.TimedOut,
                DonglePairStage.PoolFull => RangingDonglePairStage.PoolFull,
                DonglePairStage.AlreadyPaired => RangingDonglePairStage.AlreadyPaired,
                _ => RangingDonglePairStage.Failed,
            },
            Reason = progress.Reason,
        }, _logger);
    }

    /// <summary>
    /// For example, Paired becomes KnownPairedVault and ArmedForAnotherVault becomes OtherVault.
    /// Any kind not listed becomes Unknown. OtherVaultName is copied whatever the kind.
    /// </summary>
    private Task PublishPairingStateAsync(DonglePairingState state)
        => _metaPubSub.SafePublish(new RangingDonglePairingStateChangedMessage
        {
            State = state.Kind switch
            {
                DonglePairingStateKind.Unpaired => RangingDonglePairingState.NoVault,
                DonglePairingStateKind.Paired => RangingDonglePairingState.KnownPairedVault,
                DonglePairingStateKind.ArmedForAnotherVault => RangingDonglePairingState.OtherVault,
                _ => RangingDonglePairingState.Unknown,
            },
            OtherVaultName = state.OtherVaultName,
        }, _logger);

    /// <summary>
    /// Maps the four known start results one to one. Any other value becomes Failed.
    /// </summary>
    private static RangingDongleDiscoveryStart ToMessage(DongleDiscoveryStart start) => start switch
    {
        DongleDiscoveryStart.Started => RangingDongleDiscoveryStart.Started,
        DongleDiscoveryStart.NoDongle => RangingDongleDiscoveryStart.NoDongle,
        DongleDiscoveryStart.AlreadyPaired => RangingDongleDiscoveryStart.AlreadyPaired,
        DongleDiscoveryStart.PoolFull => RangingDongleDiscoveryStart.PoolFull,
        _ => RangingDongleDiscoveryStart.Failed,
    };
}
