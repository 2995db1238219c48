/*
 * Request to switch to another server address. The string is passed through as given, with no
 * validation here.
 */
namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class ChangeServerAddressMessage
    {
        public string ServerAddress { get; set; }

        public ChangeServerAddressMessage(string serverAddress)
        {
            ServerAddress = serverAddress;
        }
    }
}
