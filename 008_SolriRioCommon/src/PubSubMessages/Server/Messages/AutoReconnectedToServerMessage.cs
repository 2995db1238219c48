/*
 * Notice of an automatic reconnection to the server. It carries the new server connection id as a
 * string that is set at construction and stays settable.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class AutoReconnectedToServerMessage
    {
        public string NewServerConnectionId { get; set; }

        public AutoReconnectedToServerMessage(string newServerConnectionId)
        {
            NewServerConnectionId = newServerConnectionId;
        }
    }
}
