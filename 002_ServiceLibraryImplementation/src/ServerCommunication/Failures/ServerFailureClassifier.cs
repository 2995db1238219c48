/*
 * Maps an exception, and optionally a connection state, to one ServerFailure value. It checks for
 * HttpRequestException first, then the supplied state, then the exception's type.
 */
using SolriRio.Common.Enums;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using System;
using System.Net;
using System.Net.Http;

namespace ServiceLibrary.Implementation.ServerCommunication.Failures
{
    internal static class ServerFailureClassifier
    {
        public static ServerFailure Classify(Exception exception, ConnectionState? connectionState = null)
        {
            ArgumentNullException.ThrowIfNull(exception);

            if (exception is HttpRequestException httpRequestException)
            {
                // Only a 401 response means NotAuthorized. Any other status, including none when
                // no response arrived, counts as the network being unavailable.
                return httpRequestException.StatusCode != HttpStatusCode.Unauthorized
                    ? ServerFailure.NetworkUnavailable
                    : ServerFailure.NotAuthorized;
            }

            // When a connection state is supplied it wins over the exception type, and every state
            // not listed maps to ServerUnavailable.
            if (connectionState.HasValue)
            {
                return connectionState.Value switch
                {
                    ConnectionState.NotApproved => ServerFailure.NotApproved,
                    ConnectionState.NotAuthorized => ServerFailure.NotAuthorized,
                    _ => ServerFailure.ServerUnavailable,
                };
            }

            // Without a state, a ServerActionException with any other error code falls through to
            // Unexpected, as does any exception type not listed.
            return exception switch
            {
                ServerActionException { ErrorCode: "workstation_not_approved" } => ServerFailure.NotApproved,
                WebApiRequestFailedException => ServerFailure.ServerUnavailable,
                TimeoutException => ServerFailure.ServerUnavailable,
                _ => ServerFailure.Unexpected,
            };
        }
    }
}
