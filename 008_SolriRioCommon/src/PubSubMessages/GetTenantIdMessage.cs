/*
 * Request holding a user principal name. GetTenantIdMessageReply in this namespace holds a
 * TenantId string.
 */
using System.Security.Policy;

namespace SolriRio.Common.PubSubMessages
{
    public class GetTenantIdMessage
    {
        public string UserPrincipalName { get; set; }

        public GetTenantIdMessage(string userPrincipalName)
        {
            UserPrincipalName = userPrincipalName;
        }
    }
}
