using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.NamedPipes
{
    public interface ICommunication
    {
        /// <summary>
        /// Launches named pipe:  Start listener for ICommunicationServer and Connection and message processing for ICommunicationClient
        /// </summary>
        void Run();
        void Stop();
    }

    /// <summary>
    /// A server adds an identity and writing; messages and client arrivals and departures come in
    /// as events.
    /// </summary>
    public interface ICommunicationServer : ICommunication
    {
        event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        string ServerId { get; }
        Task WriteAsync(byte[] buf);

        /// <summary>
        /// This is the synchronous twin of WriteAsync; both take the whole message as one byte
        /// array.
        /// </summary>
        void Write(byte[] buf);
    }
}
