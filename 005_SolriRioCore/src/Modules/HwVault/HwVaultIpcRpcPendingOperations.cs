/*
 * Turns per-vault requests to the service into awaited calls that each end in a result value.
 * Every public Execute method hands CallAsync four things: a request factory, accessors for the
 * reply's context and result, and the result type's Err factory. CallAsync tags the request with a
 * fresh correlation id and parks a completion source under that id in _pending. It then makes sure
 * the reply type is subscribed locally and on the server, publishes the request, and waits. The
 * bus handler set up in SubscribeReplyAsync uses the reply's correlation id to find the waiting
 * call in _pending and complete it.
 */
using System.Collections.Concurrent;
using Meta.Lib.Modules.PubSubPipe;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault.IPC;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// The desktop's side of the per-vault RPCs: each call publishes its HwVaultIpc*Request on the service
/// pipe and completes when the *Reply with the same correlation id comes back. A reply that doesn't
/// come in time gives a Timeout failure, a pipe that fails gives an Unknown failure, and the caller's
/// token cancels the wait.
/// </summary>
public sealed class HwVaultIpcRpcPendingOperations
{
    /// <summary>
    /// A safety net for a reply that never comes; callers that need a shorter limit cancel with their
    /// own token (the server sync gives up after three minutes).
    /// </summary>
    public static readonly TimeSpan DefaultReplyTimeout = TimeSpan.FromMinutes(5);

    private readonly IPubSubPipeClient _pipeClient;
    private readonly TimeSpan _replyTimeout;
    /// <summary>
    /// Calls still waiting, keyed by correlation id. An entry is added before its request is
    /// published and is removed in CallAsync's finally, so a reply that arrives after a timeout or
    /// a cancellation finds nothing and is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<object>> _pending = new();
    /// <summary>
    /// One subscription task per reply type. When two first calls race in GetOrAdd, Lazy makes sure
    /// only the stored instance's factory runs, so the handler is registered once. Every later call
    /// of that type awaits the same task.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Lazy<Task>> _replySubscriptions = new();

    /// <summary>
    /// With no replyTimeout given, DefaultReplyTimeout applies. Timeout.InfiniteTimeSpan removes
    /// the limit and leaves only the caller's token to end a wait.
    /// </summary>
    public HwVaultIpcRpcPendingOperations(IPubSubPipeClient pipeClient, TimeSpan? replyTimeout = null)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _replyTimeout = replyTimeout ?? DefaultReplyTimeout;
    }

    /// <summary>
    /// Every Execute method has the same shape: the lambda receives the fresh context to embed in
    /// the request, the reply's Context and Result are read back, and any failure becomes that
    /// result type's Err.
    /// </summary>
    public Task<HwVaultIpcRpcResult> ExecuteInitializeAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcInitializeReply, HwVaultIpcRpcResult>(c => new HwVaultIpcInitializeRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<bool>> ExecuteValidateIdentityAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcValidateIdentityReply, HwVaultIpcRpcResult<bool>>(c => new HwVaultIpcValidateIdentityRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<bool>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>> ExecuteAuthenticatePinAsync(string hwVaultId, string pin, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcAuthenticatePinReply, HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>>(c => new HwVaultIpcAuthenticatePinRequest(hwVaultId, c, pin), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>> ExecuteGetVaultInfoAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcGetVaultInfoReply, HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>>(c => new HwVaultIpcGetVaultInfoRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>> ExecuteStorageWriteAsync(string hwVaultId, byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcStorageWriteReply, HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>>(c => new HwVaultIpcStorageWriteRequest(hwVaultId, c, tableId, recordId, data), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<byte[]>> ExecuteStorageReadAsync(string hwVaultId, byte tableId, ushort recordId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcStorageReadReply, HwVaultIpcRpcResult<byte[]>>(c => new HwVaultIpcStorageReadRequest(hwVaultId, c, tableId, recordId), r => r.Context, r => r.Result, HwVaultIpcRpcResult<byte[]>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteStorageDeleteAsync(string hwVaultId, byte tableId, ushort recordId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcStorageDeleteReply, HwVaultIpcRpcResult>(c => new HwVaultIpcStorageDeleteRequest(hwVaultId, c, tableId, recordId), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>> ExecuteStorageEnumerateAsync(string hwVaultId, byte tableId, ushort startRecordId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcStorageEnumerateReply, HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>>(c => new HwVaultIpcStorageEnumerateRequest(hwVaultId, c, tableId, startRecordId), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<ulong>> ExecuteGetStorageSessionCounterAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcGetStorageSessionCounterReply, HwVaultIpcRpcResult<ulong>>(c => new HwVaultIpcGetStorageSessionCounterRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<ulong>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<string>> ExecuteGetTotpAsync(string hwVaultId, byte tableId, ushort recordId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcGetTotpReply, HwVaultIpcRpcResult<string>>(c => new HwVaultIpcGetTotpRequest(hwVaultId, c, tableId, recordId), r => r.Context, r => r.Result, HwVaultIpcRpcResult<string>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<bool?>> ExecuteWipeAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcWipeReply, HwVaultIpcRpcResult<bool?>>(c => new HwVaultIpcWipeRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<bool?>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteSetPinAsync(string hwVaultId, string newPin, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcSetPinReply, HwVaultIpcRpcResult>(c => new HwVaultIpcSetPinRequest(hwVaultId, c, newPin), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>> ExecuteUnlockPukAsync(string hwVaultId, string puk, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcUnlockPukReply, HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>>(c => new HwVaultIpcUnlockPukRequest(hwVaultId, c, puk), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>> ExecuteChangePinAsync(string hwVaultId, string currentPin, string newPin, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcChangePinReply, HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>>(c => new HwVaultIpcChangePinRequest(hwVaultId, c, currentPin, newPin), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteLogoutAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcLogoutReply, HwVaultIpcRpcResult>(c => new HwVaultIpcLogoutRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteDisconnectAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcDisconnectReply, HwVaultIpcRpcResult>(c => new HwVaultIpcDisconnectRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteEnsureAuthenticatedAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcEnsureAuthenticatedReply, HwVaultIpcRpcResult>(c => new HwVaultIpcEnsureAuthenticatedRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteSyncTimeAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcSyncTimeReply, HwVaultIpcRpcResult>(c => new HwVaultIpcSyncTimeRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult> ExecuteDeliverPendingTasksAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcDeliverPendingTasksReply, HwVaultIpcRpcResult>(c => new HwVaultIpcDeliverPendingTasksRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>> ExecuteSyncWithServerAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcSyncWithServerReply, HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>>(c => new HwVaultIpcSyncWithServerRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>.Err, cancellationToken);

    /// <summary>
    /// Unlike the other requests, this constructor takes the context after the firmware id and
    /// expected version rather than right after the vault id.
    /// </summary>
    public Task<HwVaultIpcRpcResult> ExecuteStartFirmwareUpdateAsync(string hwVaultId, string firmwareId, string? expectedVersion, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcStartFirmwareUpdateReply, HwVaultIpcRpcResult>(c => new HwVaultIpcStartFirmwareUpdateRequest(hwVaultId, firmwareId, expectedVersion, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult.Err, cancellationToken);

    /// <summary>
    /// The plan travels in the GetFirmwareUpdateTransport request and reply pair; the reply's
    /// Result is the HwVaultFirmwareUpdatePlan.
    /// </summary>
    public Task<HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>> ExecuteGetFirmwareUpdatePlanAsync(string hwVaultId, CancellationToken cancellationToken)
        => CallAsync<HwVaultIpcGetFirmwareUpdateTransportReply, HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>>(c => new HwVaultIpcGetFirmwareUpdateTransportRequest(hwVaultId, c), r => r.Context, r => r.Result, HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>.Err, cancellationToken);

    /// <summary>
    /// Gives one of four outcomes: the reply's result, a Timeout failure, an Unknown failure
    /// carrying the exception message, or an OperationCanceledException thrown to the caller when
    /// its token fires.
    /// </summary>
    private async Task<TResult> CallAsync<TReply, TResult>(
        Func<HwVaultIpcRpcContext, object> createRequest,
        Func<TReply, HwVaultIpcRpcContext> contextOf,
        Func<TReply, TResult> resultOf,
        Func<HwVaultIpcFailure, TResult> failed,
        CancellationToken cancellationToken)
    {
        // A new Guid per call lets concurrent calls of the same request type be told apart; the
        // contract version travels with it in the same context.
        var context = new HwVaultIpcRpcContext(Guid.NewGuid(), HwVaultIpcContract.CurrentVersion);
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside the bus handler that calls TrySetResult.
        var reply = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before subscribing and publishing, so a reply that comes back at once already
        // finds its waiter.
        _pending[context.CorrelationId] = reply;
        try
        {
            // The first call of a reply type runs SubscribeReplyAsync, and later calls await the
            // stored task. This await comes before the publish so that something is listening
            // before the reply can arrive.
            await _replySubscriptions.GetOrAdd(typeof(TReply), _ => new Lazy<Task>(() => SubscribeReplyAsync(contextOf))).Value;
            await _pipeClient.PublishOnServer(createRequest(context));
            // WaitAsync throws TimeoutException once _replyTimeout passes, and
            // OperationCanceledException when the token fires. The cast holds because only the
            // handler for TReply completes this id.
            return resultOf((TReply)await reply.Task.WaitAsync(_replyTimeout, cancellationToken));
        }
        catch (TimeoutException)
        {
            // A timeout carries no message, only the code.
            return failed(new HwVaultIpcFailure(HwVaultIpcErrorCode.Timeout));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Catches a failed subscribe or publish, among other errors. The filter lets
            // cancellation through, so it reaches the caller as an exception rather than as a
            // failure result.
            return failed(new HwVaultIpcFailure(HwVaultIpcErrorCode.Unknown, ex.Message));
        }
        finally
        {
            // Runs on every path, so _pending holds only calls that are still waiting.
            _pending.TryRemove(context.CorrelationId, out _);
        }
    }

    /// <summary>Once per reply type: the service forwards it to this process, where it finds its call.</summary>
    private async Task SubscribeReplyAsync<TReply>(Func<TReply, HwVaultIpcRpcContext> contextOf)
    {
        // This local handler stays registered for the object's lifetime and serves every call of
        // this reply type.
        _pipeClient.MetaPubSub.Subscribe<TReply>(r =>
        {
            // A reply with a null context, or whose id is no longer pending, is ignored.
            // TrySetResult also ignores a second reply for the same id.
            if (contextOf(r) is { } context && _pending.TryGetValue(context.CorrelationId, out var waiter))
                waiter.TrySetResult(r!);
            return Task.CompletedTask;
        });
        // Asks the service to forward this reply type over the pipe; the local handler is
        // registered first, so forwarded replies have somewhere to go.
        await _pipeClient.TrySubscribeOnServer<TReply>();
    }
}
