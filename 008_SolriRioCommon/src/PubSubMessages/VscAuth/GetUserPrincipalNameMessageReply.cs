/*
 * Reply holding one user principal name string, which stays settable after construction.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public class GetUserPrincipalNameMessageReply
    {
        public string UserPrincipalName { get; set; }

        public GetUserPrincipalNameMessageReply(string userPrincipalName)
        {
            UserPrincipalName = userPrincipalName;
        }
    }
}
