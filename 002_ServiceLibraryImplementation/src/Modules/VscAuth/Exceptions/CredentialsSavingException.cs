/*
 * Reports that saving credentials failed, carrying the enumerated reason, which also appears in
 * the message text.
 */
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;

internal class CredentialsSavingException : Exception
{
    public CredentialsSavingErrorCode ErrorCode { get; }

    public CredentialsSavingException(CredentialsSavingErrorCode errorCode) : base($"Credentials saving failed, error code: {errorCode}")
    {
        ErrorCode = errorCode;
    }
}
