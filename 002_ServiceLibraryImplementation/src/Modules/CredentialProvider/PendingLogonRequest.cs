/*
 * Holds one waiting logon: the requesting client id and username, plus a completion source whose
 * bool result finishes it.
 */
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    internal class PendingLogonRequest
    {
        public string ClientId { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public TaskCompletionSource<bool> TaskCompletionSource { get; set; }
    }
}
