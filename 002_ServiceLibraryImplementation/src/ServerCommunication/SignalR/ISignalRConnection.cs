/*
 * Starts a SignalR connection to an address and stops it, reports state changes and activity
 * through events, exposes its state, and sends TransferDataObject messages to a recipient id.
 */
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.ServerCommunication.SignalR
{
    internal interface ISignalRConnection
    {
        event EventHandler<EventArgs>? HubConnectionStateChanged;
        event EventHandler<EventArgs>? SignalRActivity;

        ConnectionState State { get; }

        string? GetConnectionId();

        Task StartAsync(string address);

        Task Stop();

        Task SendMessage(string recipientId, TransferDataObject msg);
    }
}
