/*
 * Uploads stored audit events to the server and deletes them from the store once the server
 * accepts the batch. Start runs one flush at once, then creates a TimeProvider timer that flushes
 * every FlushInterval (5 minutes); both calls are fire-and-forget. FlushAsync uses _isFlushing as
 * an interlocked flag, so a call that overlaps a running flush returns at once instead of sending
 * the same events twice. A missing address, a missing token, a rejected batch or any thrown
 * exception leaves the stored events in place for the next flush.
 */
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;

namespace ServiceLibrary.Implementation.Modules.Audit;

internal sealed class EventSender : IEventSender, IDisposable
{
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);

    private readonly IEventStore _store;
    private readonly IWebApiClient _apiClient;
    private readonly IAuthTokenProvider _tokenProvider;
    private readonly IServerAddressProvider _serverAddress;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EventSender> _logger;
    private ITimer _timer;
    /// <summary>
    /// 0 while idle and 1 while a flush runs. It is only changed through Interlocked, so a timer
    /// callback and a direct FlushAsync call cannot both enter FlushCoreAsync.
    /// </summary>
    private int _isFlushing;

    public EventSender(IEventStore store,
                       IWebApiClient apiClient,
                       IAuthTokenProvider tokenProvider,
                       IServerAddressProvider serverAddress,
                       TimeProvider timeProvider,
                       ILogger<EventSender> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _serverAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        // The task can be discarded because FlushAsync catches and logs every exception thrown by
        // FlushCoreAsync.
        _ = FlushAsync();
        _timer = _timeProvider.CreateTimer(_ => _ = FlushAsync(),
                                           state: null,
                                           FlushInterval,
                                           FlushInterval);
    }

    public async Task FlushAsync()
    {
        // Swaps 0 for 1. A nonzero result means another flush holds the flag, so this call returns
        // without sending anything, and the caller is not told that its flush was skipped.
        if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0)
            return;
        try
        {
            await FlushCoreAsync();
        }
        catch (Exception ex)
        {
            // Best-effort delivery: any failure (unreadable store, token, network) just leaves the queue for the next flush.
            _logger.LogWarning(ex, "Audit event flush failed; events are retained for the next flush.");
        }
        finally
        {
            Interlocked.Exchange(ref _isFlushing, 0);
        }
    }

    private async Task FlushCoreAsync()
    {
        var events = _store.ReadAll();
        if (events.Count == 0)
            return;

        var serverUrl = _serverAddress.Address;
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            _logger.LogDebug("Server address unavailable; retaining {Count} audit events.", events.Count);
            return;
        }

        var bearerToken = await _tokenProvider.GetToken(serverUrl);
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            _logger.LogDebug("Bearer token unavailable; retaining {Count} audit events.", events.Count);
            return;
        }

        // Events saved after ReadAll are not in this batch and stay stored until a later flush.
        var batch = events.ToArray();
        var sent = await _apiClient.SendEventsAsync(serverUrl, batch, bearerToken);
        if (!sent)
        {
            _logger.LogWarning("Server rejected the audit batch; retaining {Count} events.", batch.Length);
            return;
        }

        // Deletes only the events that were sent, by id, so events saved during the upload keep
        // their files.
        foreach (var ev in batch)
            _store.Delete(ev.EventId);

        _logger.LogInformation("Delivered {Count} audit events.", batch.Length);
    }

    /// <summary>
    /// Stops future timer flushes; a flush that is already running is not cancelled.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
