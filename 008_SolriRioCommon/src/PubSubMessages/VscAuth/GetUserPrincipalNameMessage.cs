/*
 * Request naming the user principal name being asked for. The value stays settable after
 * construction.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public class GetUserPrincipalNameMessage
    {
        public string RequestedUserPrincipalName { get; set; }

        public GetUserPrincipalNameMessage(string requestedUserPrincipalName)
        {
            RequestedUserPrincipalName = requestedUserPrincipalName;
        }
    }
}
