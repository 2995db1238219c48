/*
 * Parameterless request whose type alone asks for a server connection.
 */
namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class ConnectToServerMessage
    {
        public ConnectToServerMessage()
        {
        }
    }
}
