/*
 * Field-less request message; its type alone asks for the authenticator name.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class GetAuthenticatorNameMessage
    {
        public GetAuthenticatorNameMessage()
        {
        }
    }
}
