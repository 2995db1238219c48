/*
 * Parameterless request whose type alone asks to disconnect from the server.
 */
namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class DisconnectFromServerMessage
    {
        public DisconnectFromServerMessage()
        {
        }
    }
}
