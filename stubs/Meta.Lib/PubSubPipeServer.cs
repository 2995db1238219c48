// Stand-in for Meta.Lib's pipe server, written from this product's callers: it joins pipe clients to the
// service's bus. A client's subscription becomes a forwarding subscriber on the bus (so it counts as a
// subscriber), and ends when the client goes.
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Meta.Lib.Modules.PubSub;

namespace Meta.Lib.Modules.PubSubPipe
{
    public interface IPubSubPipeServer
    {
        /// <summary>Starts accepting clients on the named pipe; returns at once.</summary>
        void StartServer(string pipeName);
    }

    public class PubSubPipeServer : IPubSubPipeServer, IDisposable
    {
        private readonly MetaPubSub _hub;
        private readonly CancellationTokenSource _stop = new();
        private readonly HashSet<PipeConnection> _connections = new();

        public PubSubPipeServer(IMetaPubSub hub)
        {
            _hub = hub as MetaPubSub ?? throw new ArgumentException("The pipe server works over a MetaPubSub.", nameof(hub));
        }

        public void StartServer(string pipeName)
        {
            ArgumentException.ThrowIfNullOrEmpty(pipeName);
            _ = Task.Run(() => AcceptLoop(pipeName));
        }

        private async Task AcceptLoop(string pipeName)
        {
            while (!_stop.IsCancellationRequested)
            {
                var stream = CreateStream(pipeName);
                try
                {
                    await stream.WaitForConnectionAsync(_stop.Token);
                }
                catch (Exception)
                {
                    await stream.DisposeAsync();
                    if (_stop.IsCancellationRequested) return;
                    await Task.Delay(200);
                    continue;
                }
                Serve(stream);
            }
        }

        private static NamedPipeServerStream CreateStream(string pipeName)
        {
            if (OperatingSystem.IsWindows())
            {
                // The service runs as SYSTEM; the desktop client of a signed-in user must be able to connect.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            }
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void Serve(Stream stream)
        {
            var forwarders = new Dictionary<Type, Func<object, Task>>();
            PipeConnection? connection = null;
            connection = new PipeConnection(stream, async request =>
            {
                switch (request.Kind)
                {
                    case PipeFrame.Subscribe:
                        var type = PipeFrame.ResolveType(request.Type);
                        lock (forwarders)
                        {
                            if (!forwarders.ContainsKey(type))
                            {
                                // Publishing on the bus waits for the client to have handled the message.
                                Func<object, Task> forward = m => connection!.Request(PipeFrame.ForMessage(PipeFrame.Publish, m), Timeout.InfiniteTimeSpan);
                                forwarders[type] = forward;
                                _hub.Add(type, forward, _ => true, forward);
                            }
                        }
                        return new PipeFrame { Kind = PipeFrame.Ok };
                    case PipeFrame.Publish:
                        await _hub.PublishObject(request.ReadMessage(), null);
                        return new PipeFrame { Kind = PipeFrame.Ok };
                    case PipeFrame.Process:
                        var reply = await _hub.ProcessObject(request.ReadMessage(), PipeFrame.ResolveType(request.ReplyType), request.TimeoutMs, null);
                        return PipeFrame.ForMessage(PipeFrame.Ok, reply);
                    default:
                        throw new InvalidDataException($"Unknown request '{request.Kind}'.");
                }
            });
            lock (_connections)
                _connections.Add(connection);
            connection.Completion.ContinueWith(_ =>
            {
                lock (_connections)
                    _connections.Remove(connection);
                lock (forwarders)
                {
                    foreach (var (type, forward) in forwarders)
                        _hub.Remove(type, forward);
                    forwarders.Clear();
                }
            });
        }

        /// <summary>Stops accepting and ends the clients' connections, as the service's process ending would.</summary>
        public void Dispose()
        {
            _stop.Cancel();
            lock (_connections)
                foreach (var connection in _connections.ToArray())
                    connection.Close();
        }
    }
}
