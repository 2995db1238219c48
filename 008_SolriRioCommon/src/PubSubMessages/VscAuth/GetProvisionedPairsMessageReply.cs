/*
 * Immutable reply that echoes the user and domain names alongside their ProvisionedPair array. The
 * array reference is stored as passed, not copied.
 */
using SolriRio.Common.Modules.VscAuth;
using System.Security;

namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class GetProvisionedPairsMessageReply
    {
        public string UserName { get; }
        public string DomainName { get; }
        public ProvisionedPair[] ProvisionedPairs { get; }

        public GetProvisionedPairsMessageReply(string userName, string domainName, ProvisionedPair[] provisionedPairs)
        {
            UserName = userName;
            DomainName = domainName;
            ProvisionedPairs = provisionedPairs;
        }
    }
}
