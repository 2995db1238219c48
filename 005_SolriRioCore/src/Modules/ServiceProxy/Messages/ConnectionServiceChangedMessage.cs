namespace SolriRio.Core.Modules.ServiceProxy.Messages
{
    /// <summary>
    /// Published on the desktop's own bus when its connection to the service is made or lost.
    /// </summary>
    public sealed class ConnectionServiceChangedMessage
    {
        public ConnectionServiceChangedMessage(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }
}
