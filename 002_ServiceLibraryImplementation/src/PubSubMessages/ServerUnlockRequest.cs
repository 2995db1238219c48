/*
 * An immutable request naming an authenticator and an unlock request by id; the constructor throws
 * ArgumentNullException for either null argument, while empty strings are accepted.
 */
using System;

namespace ServiceLibrary.Implementation.PubSubMessages
{
    internal sealed class ServerUnlockRequest
    {
        public ServerUnlockRequest(string authenticatorId, string unlockRequestId)
        {
            AuthenticatorId = authenticatorId ?? throw new ArgumentNullException(nameof(authenticatorId));
            UnlockRequestId = unlockRequestId ?? throw new ArgumentNullException(nameof(unlockRequestId));
        }

        public string AuthenticatorId { get; }
        public string UnlockRequestId { get; }
    }
}
