/*
 * Reply holding one tenant id string, which stays settable after construction.
 */
namespace SolriRio.Common.PubSubMessages
{
    public class GetTenantIdMessageReply
    {
        public string TenantId { get; set; }

        public GetTenantIdMessageReply(string tenantId)
        {
            TenantId = tenantId;
        }
    }
}
