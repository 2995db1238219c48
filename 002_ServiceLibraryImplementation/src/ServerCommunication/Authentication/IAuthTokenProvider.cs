/*
 * Manages an authorization token for each server address, along with a refresh timer that can be
 * stopped separately from revoking.
 */
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.ServerCommunication.Authentication
{
    internal interface IAuthTokenProvider
    {
        Task UpdateAuthorization(string serverAddress);

        Task<string> GetToken(string serverAddress);

        void Revoke();

        void StopRefreshTimer();
    }
}
