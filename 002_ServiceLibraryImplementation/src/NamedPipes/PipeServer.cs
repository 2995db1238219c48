/*
 * Keeps a pool of named-pipe instances on one pipe name so that several clients can connect, and
 * re-raises their events on the synchronization context captured at construction. Start creates
 * one listening instance. Each time an instance reports a connected client, another instance is
 * started to listen for the next one, and each disconnect stops and removes the instance that
 * reported it. Instances are keyed by their ServerId, which is also the ClientId in their events,
 * so WriteToClientAsync can address one client while the WriteToAll methods reach every instance.
 * Stop tears down all instances and resets the client count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace ServiceLibrary.Implementation.NamedPipes
{
    internal class PipeServer
    {
        private const int MaxNumberOfServerInstances = 32;
        private readonly ILogger _log;
        private readonly SynchronizationContext? _synchronizationContext;
        /// <summary>
        /// Holds every live instance: the connected ones plus the one currently listening. It is
        /// written from pipe callback threads, hence the concurrent dictionary.
        /// </summary>
        private readonly IDictionary<string, ICommunicationServer> _servers;
        /// <summary>
        /// An optional factory that is given the pipe name; when it is null, an InternalPipeServer
        /// is created instead.
        /// </summary>
        private readonly Func<string, ICommunicationServer>? _createServer;

        /// <summary>
        /// createServer makes one listening instance for the pipe name; by default a Windows
        /// message-mode pipe instance.
        /// </summary>
        public PipeServer(string serverId, ILogger log, Func<string, ICommunicationServer>? createServer = null)
        {
            _log = log;
            _createServer = createServer;
            ServerId = serverId;
            // Captured once here, and all three public events are posted to it, so handlers run
            // there rather than on pipe callback threads; if it is null, the events are never
            // raised.
            _synchronizationContext = AsyncOperationManager.SynchronizationContext;
            _servers = new ConcurrentDictionary<string, ICommunicationServer>();
        }

        public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

        public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        public string ServerId { get; }

        public bool IsConnected { get => ConnectedClientsCount > 0; }

        /// <summary>
        /// Example: after Start there are 0 clients and one entry. A client connects, so the count
        /// becomes 1 and a second instance starts, giving two entries. It disconnects, so the count
        /// returns to 0 and its entry is removed, leaving one listening instance.
        /// </summary>
        public int ConnectedClientsCount { get; private set; }

        public void Start()
        {
            StartNamedPipeServer();
        }

        public void Stop()
        {
            // Handlers are removed before each Stop so no late event from a closing instance
            // reaches this object; a failure is logged and the loop moves on to the remaining
            // instances.
            foreach (var server in _servers.Values)
            {
                try
                {
                    UnregisterFromServerEvents(server);
                    server.Stop();
                }
                catch (Exception)
                {
                    _log.LogError("Fialed to stop Pipe server");
                }
            }

            // After this no instance is listening, so Start must be called again to accept
            // clients.
            _servers.Clear();
            ConnectedClientsCount = 0;
        }

        public async Task WriteToAllAsync(byte[] buf)
        {
            _log.LogDebug($"WriteToAllAsync, count: {_servers.Count}");
            // The values are copied first so the loop runs over a fixed set while connect and
            // disconnect handlers add or remove entries. Writes happen one instance after another,
            // and the listening instance has no client, so it writes nothing.
            foreach (var server in _servers.Values.ToList())
            {
                await server.WriteAsync(buf);
            }
        }

        public void WriteToAll(byte[] buf)
        {
            _log.LogDebug($"WriteToAll, count: {_servers.Count}");
            foreach (var server in _servers.Values.ToList())
            {
                server.Write(buf);
            }
        }

        public async Task WriteToClientAsync(string clientId, byte[] buf)
        {
            _log.LogDebug($"WriteToClientAsync, clientId: {clientId}, count: {_servers.Count}");
            // clientId is expected to be a ClientId from an event raised by this class; an unknown
            // or already removed id only logs a warning.
            if (_servers.TryGetValue(clientId, out var value))
            {
                await value.WriteAsync(buf);
            }
            else
            {
                _log.LogWarning($"Client {clientId} not found for WriteToClientAsync");
            }
        }

        private void StartNamedPipeServer()
        {
            // The factory receives the pipe name, while the dictionary key is the instance's own
            // ServerId; for the default InternalPipeServer, that key is a GUID, and up to 32
            // instances may share the name.
            var server = _createServer?.Invoke(ServerId) ?? new InternalPipeServer(ServerId, MaxNumberOfServerInstances, _log);
            _servers[server.ServerId] = server;
            // Handlers are attached before Run so a client that connects at once is not missed.
            server.ClientConnectedEvent += ClientConnectedHandler;
            server.ClientDisconnectedEvent += ClientDisconnectedHandler;
            server.MessageReceivedEvent += MessageReceivedHandler;
            server.Run();
        }

        private void StopNamedPipeServer(string id)
        {
            // The indexer throws KeyNotFoundException if id is absent, and the catch in
            // ClientDisconnectedHandler logs it.
            UnregisterFromServerEvents(_servers[id]);
            _servers[id].Stop();
            _servers.Remove(id);
        }

        private void UnregisterFromServerEvents(ICommunicationServer server)
        {
            server.ClientConnectedEvent -= ClientConnectedHandler;
            server.ClientDisconnectedEvent -= ClientDisconnectedHandler;
            server.MessageReceivedEvent -= MessageReceivedHandler;
        }

        private void OnMessageReceived(MessageReceivedEventArgs eventArgs)
        {
            // Posting is asynchronous, so handlers run later on the captured context, possibly
            // after the instance that raised the event has been removed.
            _synchronizationContext?.Post(e =>
            {
                if (e != null)
                {
                    MessageReceivedEvent?.Invoke(this, (MessageReceivedEventArgs)e);
                }
            }, eventArgs);
        }

        private void OnClientConnected(ClientConnectedEventArgs eventArgs)
        {
            _synchronizationContext?.Post(e =>
            {
                if (e != null)
                {
                    ClientConnectedEvent?.Invoke(this, (ClientConnectedEventArgs)e);
                }
            }, eventArgs);
        }

        private void OnClientDisconnected(ClientDisconnectedEventArgs eventArgs)
        {
            _synchronizationContext?.Post(e =>
            {
                if (e != null)
                {
                    ClientDisconnectedEvent?.Invoke(this, (ClientDisconnectedEventArgs)e);
                }
            }, eventArgs);
        }

        private void ClientConnectedHandler(object? sender, ClientConnectedEventArgs eventArgs)
        {
            try
            {
                ConnectedClientsCount++;
                OnClientConnected(eventArgs);
                // Starting a new instance after each connection keeps one instance listening while
                // the others serve clients; if this fails, for example at the pipe's instance cap,
                // the catch below logs it.
                StartNamedPipeServer();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while client is connecting to handler");
            }
        }

        private void ClientDisconnectedHandler(object? sender, ClientDisconnectedEventArgs eventArgs)
        {
            try
            {
                ConnectedClientsCount--;
                OnClientDisconnected(eventArgs);
                // eventArgs.ClientId is the disconnecting instance's Id, which is also its
                // dictionary key.
                StopNamedPipeServer(eventArgs.ClientId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while client is disconnecting to handler");
            }
        }

        private void MessageReceivedHandler(object? sender, MessageReceivedEventArgs eventArgs)
        {
            try
            {
                var serverId = string.Empty;
                // The sender's ServerId is used as the ClientId when the incoming event carries
                // none.
                if (sender is ICommunicationServer server)
                {
                    serverId = server.ServerId;
                }
                // A new args object is built so the posted event always has the fallback ClientId
                // applied, without changing the source's args.
                var args = new MessageReceivedEventArgs()
                {
                    Buffer = eventArgs.Buffer,
                    ReadBytes = eventArgs.ReadBytes,
                    Message = eventArgs.Message,
                    ClientId = string.IsNullOrEmpty(eventArgs.ClientId) ? serverId : eventArgs.ClientId
                };
                OnMessageReceived(args);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while client is receiving to handler");
            }
        }
    }
}
