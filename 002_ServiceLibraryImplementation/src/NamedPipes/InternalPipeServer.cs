/*
 * Wraps one Windows named-pipe instance in message mode and turns its asynchronous callbacks into
 * three events: connected, message received and disconnected. Run starts an asynchronous wait.
 * When a client connects, WaitForConnectionCallBack raises the connected event and starts a read
 * loop in which each EndReadCallBack raises a message event and queues the next read. A zero-byte
 * read ends the loop, raises the disconnected event and stops the instance, which is then closed
 * and disposed and cannot be reused. The _isStopping flag, checked under _lockingObject, keeps
 * callbacks that fire during or after Stop from touching the closed stream.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Unicode;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.NamedPipes
{
    /// <summary>
    /// ClientId in these event args carries the Id of the pipe instance that raised the event, not
    /// a value sent by the client.
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; } = string.Empty;
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; } = string.Empty;
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// When raised by InternalPipeServer, Buffer is a fresh 8192-byte array, and only its first
        /// ReadBytes bytes hold received data.
        /// </summary>
        public byte[]? Buffer { get; set; }

        public int ReadBytes { get; set; }

        /// <summary>
        /// InternalPipeServer leaves Message empty; the received bytes are only in Buffer.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        public string ClientId { get; set; } = string.Empty;
    }

    internal class InternalPipeServer : ICommunicationServer
    {
        private readonly ILogger _log;
        /// <summary>
        /// The single server stream for this instance; it serves one client at a time and is
        /// disposed by Stop.
        /// </summary>
        private readonly NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Guards _isStopping so that Stop and the connection or disconnect callbacks do not
        /// interleave.
        /// </summary>
        private readonly object _lockingObject = new();
        private bool _isStopping = false;

        /// <summary>
        /// Size of both pipe buffers and of each read, so a message longer than this arrives across
        /// several reads and several message events.
        /// </summary>
        private const int BufferSize = 8192;

        /// <summary>
        /// A random GUID string, used as ClientId in every event this instance raises and as the
        /// key PipeServer stores it under.
        /// </summary>
        public readonly string Id;

        public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

        public InternalPipeServer(string pipeName, int maxNumberOfServerInstances, ILogger log)
        {
            _log = log;
            // Built-in Users may read, write and wait on the pipe, and LocalSystem gets full
            // control; no other accounts get rules here.
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // maxNumberOfServerInstances caps how many instances may share pipeName, and message
            // mode keeps each client write a distinct message.
            _pipeServer = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, maxNumberOfServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous, BufferSize, BufferSize, pipeSecurity);
            Id = Guid.NewGuid().ToString();
        }

        public string ServerId => Id;

        public void Run()
        {
            try
            {
                // Returns at once; WaitForConnectionCallBack runs later on a callback thread when
                // a client connects.
                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while running");
                throw;
            }
        }

        public void Stop()
        {
            lock (_lockingObject)
            {
                // Setting the flag first, under the lock, makes any callback that runs afterwards
                // skip EndWaitForConnection and the disconnect path.
                _isStopping = true;
            }
            try
            {
                // Disconnect applies only to a connected stream; a still-listening instance goes
                // straight to Close.
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while stoping");
                throw;
            }
            finally
            {
                // Runs even when Disconnect throws, so the handle is released before the exception
                // is rethrown.
                _pipeServer.Close();
                _pipeServer.Dispose();
            }
        }

        public Task WriteAsync(byte[] buf)
        {
            if (_pipeServer.IsConnected)
            {
                return _pipeServer.WriteAsync(buf, 0, buf.Length);
            }

            // With no client connected, nothing is written and a completed task is returned, so
            // callers can await every instance the same way.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Blocks until the bytes are written, and writes nothing when no client is connected.
        /// </summary>
        public void Write(byte[] buf)
        {
            if (_pipeServer.IsConnected)
            {
                _pipeServer.Write(buf, 0, buf.Length);
            }
        }

        private void BeginRead(byte[] buffer)
        {
            try
            {
                // The buffer doubles as the async state, so EndReadCallBack can find the array
                // that was filled.
                _pipeServer.BeginRead(buffer, 0, BufferSize, EndReadCallBack, buffer);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "while begining to read");
                throw;
            }
        }

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            // The unlocked check skips the lock once stopping has begun; the second check, under
            // the lock, is the one that decides.
            if (!_isStopping)
            {
                // Lock here to ensure no race condition leads to the startup of a broken server
                lock (_lockingObject)
                {
                    if (!_isStopping)
                    {
                        // Must come before OnConnected and BeginRead, because reading before the
                        // connection is completed would fail.
                        _pipeServer.EndWaitForConnection(result);
                        OnConnected();
                        // Each read gets a new array, so a buffer handed to a message handler is
                        // never overwritten by the next read.
                        BeginRead(new byte[BufferSize]);
                    }
                }
            }
        }

        private void EndReadCallBack(IAsyncResult result)
        {
            int readBytes;
            try
            {
                readBytes = _pipeServer.EndRead(result);
            }
            catch (Exception) when (_isStopping)
            {
                return;
            }
            // A positive count is a chunk of data; zero means the client closed its end.
            if (readBytes > 0)
            {
                if (result.AsyncState != null)
                {
                    var buffer = (byte[])result.AsyncState;
                    OnMessageReceived(buffer, readBytes);
                }

                BeginRead(new byte[BufferSize]);
            }
            else if (!_isStopping)
            {
                // This repeats the double check from WaitForConnectionCallBack. Stop takes the
                // same lock again, which Monitor allows on the same thread.
                lock (_lockingObject)
                {
                    if (!_isStopping)
                    {
                        // Subscribers learn of the disconnect before Stop closes the stream.
                        OnDisconnected();
                        Stop();
                    }
                }
            }

        }

        private void OnMessageReceived(byte[] buffer, int readBytes)
        {
            var eventArgs = new MessageReceivedEventArgs()
            {
                Buffer = buffer,
                ReadBytes = readBytes,
                ClientId = Id
            };

            MessageReceivedEvent?.Invoke(this, eventArgs);
        }

        private void OnConnected()
        {
            var eventArgs = new ClientConnectedEventArgs()
            {
                ClientId = Id
            };

            ClientConnectedEvent?.Invoke(this, eventArgs);
        }

        private void OnDisconnected()
        {
            var eventArgs = new ClientDisconnectedEventArgs()
            {
                ClientId = Id
            };

            ClientDisconnectedEvent?.Invoke(this, eventArgs);
        }
    }
}
