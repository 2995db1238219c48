/*
 * Immutable request for the provisioned pairs of one user, identified by user name and domain
 * name.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class GetProvisionedPairsMessage
    {
        public string UserName { get; }
        public string DomainName { get; }

        public GetProvisionedPairsMessage(string userName, string domainName)
        {
            UserName = userName;
            DomainName = domainName;
        }
    }
}
