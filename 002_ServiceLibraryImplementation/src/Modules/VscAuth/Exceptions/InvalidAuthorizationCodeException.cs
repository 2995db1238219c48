/*
 * Marks an offline authorization code that could not be parsed or resolved.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions
{
    internal class InvalidAuthorizationCodeException : Exception
    {
        public InvalidAuthorizationCodeException()
        {
        }
    }
}
