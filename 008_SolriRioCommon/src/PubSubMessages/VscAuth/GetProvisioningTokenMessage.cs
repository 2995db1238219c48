/*
 * Parameterless request whose type alone asks for a provisioning token.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public class GetProvisioningTokenMessage
    {
        public GetProvisioningTokenMessage()
        {
        }
    }
}
