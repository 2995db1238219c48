/*
 * Parameterless exception with no message; only its type tells callers what failed.
 */
using System;

namespace ServiceLibrary.Implementation.Security.Exceptions
{
    class FileCorruptOrPasswordIncorrectException : Exception
    {
        public FileCorruptOrPasswordIncorrectException()
        { }
    }
}
