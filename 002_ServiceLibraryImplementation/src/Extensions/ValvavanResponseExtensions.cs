/*
 * Turns a server error response into an exception by always throwing ServerActionException with
 * the response's error code and message.
 */
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;

namespace ServiceLibrary.Implementation.Extensions;

internal static class ValvavanResponseExtensions
{
    public static void ThrowException(this ValvavanErrorResponse response)
    {
        throw new ServerActionException(response.ErrorCode, response.ErrorMessage);
    }
}
