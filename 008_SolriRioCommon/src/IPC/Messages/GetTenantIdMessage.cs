/*
 * Holds one nullable username, set by the constructor and still publicly settable afterward.
 */
namespace SolriRio.Common.IPC.Messages
{
    public class GetTenantIdMessage
    {
        public string? Username { get; set; }

        public GetTenantIdMessage(string? username)
        {
            Username = username;
        }
    }
}
