/*
 * Immutable request to create a logon certificate signing request for a user. It names the
 * cryptographic service provider, the reader and the PIN to use. No value is checked here.
 */
using System.Security;

namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class CreateEntraIdLogonCSRMessage
    {
        public string Username { get; }
        public string CspName { get; }
        public string ReaderName { get; }
        public string Pin { get; }

        public CreateEntraIdLogonCSRMessage(string username, string cspName, string readerName, string pin)
        {
            Username = username;
            CspName = cspName;
            ReaderName = readerName;
            Pin = pin;
        }
    }
}
