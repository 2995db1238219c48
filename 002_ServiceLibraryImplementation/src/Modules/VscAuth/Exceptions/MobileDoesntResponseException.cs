/*
 * Exception with no data, only the default message and type.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;

internal class MobileDoesntResponseException : Exception
{
    public MobileDoesntResponseException()
    {
    }
}
