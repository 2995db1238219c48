/*
 * Holds one nullable tenant id, given to the constructor; the property stays publicly settable.
 */
namespace SolriRio.Common.IPC.Messages
{
    public class GetTenantIdMessageReply
    {
        public string? TenantId { get; set; }

        public GetTenantIdMessageReply(string? tenantId)
        {
            TenantId = tenantId;
        }   
    }
}
