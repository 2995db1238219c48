// Stand-in for Meta.Lib's pipe client, written from this product's callers: the desktop side of the service
// pipe. It keeps connecting, subscribes again on the server after each reconnect, and delivers what the
// server forwards into its own local bus.
using System.IO.Pipes;
using Meta.Lib.Modules.PubSub;

namespace Meta.Lib.Modules.PubSubPipe
{
    public interface IPubSubPipeClient
    {
        /// <summary>This process's own bus; messages forwarded by the server are published here.</summary>
        IMetaPubSub MetaPubSub { get; }
        Task<bool> TrySubscribeOnServer<TMessage>();
        Task PublishOnServer<TMessage>(TMessage message);
        Task<TResponse> ProcessOnServer<TMessage, TResponse>(TMessage message, int responseTimeoutMs);
    }

    public class PubSubPipeClient : IPubSubPipeClient, IDisposable
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ReplyMargin = TimeSpan.FromSeconds(2);

        private readonly string _pipeName;
        private readonly MetaPubSub _hub;
        private readonly HashSet<Type> _serverSubscriptions = new();
        private readonly CancellationTokenSource _stop = new();
        private TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private PipeConnection? _connection;
        private Task? _loop;

        public PubSubPipeClient(string pipeName, IMetaPubSub? hub = null)
        {
            _pipeName = pipeName;
            _hub = hub as MetaPubSub ?? (hub is null ? new MetaPubSub() : throw new ArgumentException("The pipe client works over a MetaPubSub.", nameof(hub)));
        }

        public IMetaPubSub MetaPubSub => _hub;

        public bool IsConnected => _connection is { Completion.IsCompleted: false };

        /// <summary>Raised with true on each connection, with false when it ends.</summary>
        public event EventHandler<bool>? ConnectionStateChanged;

        /// <summary>Starts the connect loop, which reconnects after every loss, and waits for the first connection.</summary>
        public Task ConnectToServer(int timeoutMs = Timeout.Infinite)
        {
            lock (_serverSubscriptions)
                _loop ??= Task.Run(ConnectLoop);
            return _connected.Task.WaitAsync(timeoutMs == Timeout.Infinite ? Timeout.InfiniteTimeSpan : TimeSpan.FromMilliseconds(timeoutMs));
        }

        public async Task<bool> TrySubscribeOnServer<TMessage>()
        {
            lock (_serverSubscriptions)
                _serverSubscriptions.Add(typeof(TMessage));
            var connection = _connection;
            if (connection is null) return false;
            try
            {
                await connection.Request(new PipeFrame { Kind = PipeFrame.Subscribe, Type = typeof(TMessage).AssemblyQualifiedName }, RequestTimeout);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task PublishOnServer<TMessage>(TMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            await Connection().Request(PipeFrame.ForMessage(PipeFrame.Publish, message), RequestTimeout);
        }

        public async Task<TResponse> ProcessOnServer<TMessage, TResponse>(TMessage message, int responseTimeoutMs)
        {
            ArgumentNullException.ThrowIfNull(message);
            var request = PipeFrame.ForMessage(PipeFrame.Process, message);
            request.ReplyType = typeof(TResponse).AssemblyQualifiedName;
            request.TimeoutMs = responseTimeoutMs;
            var reply = await Connection().Request(request, TimeSpan.FromMilliseconds(responseTimeoutMs) + ReplyMargin);
            return (TResponse)reply.ReadMessage();
        }

        private PipeConnection Connection() => _connection is { Completion.IsCompleted: false } c
            ? c
            : throw new IOException($"Not connected to the pipe server '{_pipeName}'.");

        private async Task ConnectLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                var stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await stream.ConnectAsync(1000, _stop.Token);
                }
                catch (Exception)
                {
                    await stream.DisposeAsync();
                    if (_stop.IsCancellationRequested) return;
                    await Task.Delay(500).ConfigureAwait(false);
                    continue;
                }

                var connection = new PipeConnection(stream, async request =>
                {
                    if (request.Kind != PipeFrame.Publish)
                        throw new InvalidDataException($"Unknown request '{request.Kind}'.");
                    await _hub.PublishObject(request.ReadMessage(), null);
                    return new PipeFrame { Kind = PipeFrame.Ok };
                });
                // Set first, so a subscription made from now on goes straight to this connection.
                _connection = connection;
                Type[] types;
                lock (_serverSubscriptions)
                    types = _serverSubscriptions.ToArray();
                try
                {
                    foreach (var type in types)
                        await connection.Request(new PipeFrame { Kind = PipeFrame.Subscribe, Type = type.AssemblyQualifiedName }, RequestTimeout);
                }
                catch (Exception)
                {
                    connection.Close();
                    _connection = null;
                    continue;
                }

                _connected.TrySetResult();
                ConnectionStateChanged?.Invoke(this, true);
                await connection.Completion;
                _connection = null;
                _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
                ConnectionStateChanged?.Invoke(this, false);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _connection?.Close();
        }
    }
}
