/*
 * Immutable reply holding one provisioning token string, set once at construction.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public class GetProvisioningTokenMessageReply
    {
        public string ProvisioningToken { get; }

        public GetProvisioningTokenMessageReply(string provisioningToken)
        {
            ProvisioningToken = provisioningToken;
        }
    }
}
