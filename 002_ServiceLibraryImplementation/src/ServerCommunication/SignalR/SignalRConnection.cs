using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;
using System.Net;

namespace ServiceLibrary.Implementation.ServerCommunication.SignalR
{
    /// <summary>
    /// The workstation's hub connection, under the token from IAuthTokenProvider. Messages from
    /// phones arrive as TransferDataObjects and go to IServerMessagesHandler; outgoing ones are
    /// relayed by the server to the recipient's connection id.
    /// </summary>
    internal sealed class SignalRConnection : ISignalRConnection
    {
        internal const string HubPath = "hubs/workstation";
        internal const string SendMethod = "SendMessage";
        internal const string ReceiveMethod = "ReceiveMessage";

        readonly IAuthTokenProvider _authTokenProvider;
        readonly IServerMessagesHandler _serverMessagesHandler;
        readonly ILogger<SignalRConnection> _log;
        HubConnection? _hub;

        public event EventHandler<EventArgs>? HubConnectionStateChanged;
        public event EventHandler<EventArgs>? SignalRActivity;

        public ConnectionState State { get; private set; }

        public SignalRConnection(IAuthTokenProvider authTokenProvider, IServerMessagesHandler serverMessagesHandler, ILogger<SignalRConnection> log)
        {
            _authTokenProvider = authTokenProvider;
            _serverMessagesHandler = serverMessagesHandler;
            _log = log;
        }

        public string? GetConnectionId() => _hub?.ConnectionId;

        /// <summary>
        /// A workstation the server has not approved ends in NotApproved (the ServerActionException
        /// is rethrown), a refused token in NotAuthorized (the 401 HttpRequestException is rethrown).
        /// </summary>
        public async Task StartAsync(string address)
        {
            if (_hub != null && _hub.State != HubConnectionState.Disconnected)
                throw new ConnectionAlreadyStartedException();

            if (_hub != null)
                await _hub.DisposeAsync();

            var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(new Uri(address.EndsWith('/') ? address : address + "/"), HubPath),
                         options => options.AccessTokenProvider = () => _authTokenProvider.GetToken(address)!)
                .WithAutomaticReconnect()
                .Build();
            hub.On<TransferDataObject>(ReceiveMethod, OnMessageReceived);
            // A connection being re-established is not announced: the announcement is its return.
            hub.Reconnecting += _ => { State = ConnectionState.Reconnecting; return Task.CompletedTask; };
            hub.Reconnected += _ => SetState(ConnectionState.Connected);
            hub.Closed += _ => SetState(ConnectionState.Closed);
            _hub = hub;

            State = ConnectionState.Connecting;
            try
            {
                await hub.StartAsync();
                State = ConnectionState.Connected;
                _log.LogInformation("Connected to server hub, connection id {ConnectionId}", hub.ConnectionId);
            }
            catch (ServerActionException ex) when (ex.ErrorCode == "workstation_not_approved")
            {
                State = ConnectionState.NotApproved;
                throw;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                State = ConnectionState.NotAuthorized;
                throw;
            }
            catch
            {
                State = ConnectionState.Error;
                throw;
            }
        }

        public async Task Stop()
        {
            if (_hub != null)
                await _hub.StopAsync();
            State = ConnectionState.Disconnected;
        }

        public async Task SendMessage(string recipientId, TransferDataObject msg)
        {
            if (_hub == null || _hub.State != HubConnectionState.Connected)
                throw new ServerNotConnectedException();

            await _hub.InvokeAsync(SendMethod, recipientId, msg);
            SignalRActivity?.Invoke(this, EventArgs.Empty);
        }

        async Task OnMessageReceived(TransferDataObject obj)
        {
            SignalRActivity?.Invoke(this, EventArgs.Empty);
            try
            {
                await _serverMessagesHandler.Handle(obj);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to handle server message {DataType}", obj.DataType);
            }
        }

        Task SetState(ConnectionState state)
        {
            State = state;
            HubConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
