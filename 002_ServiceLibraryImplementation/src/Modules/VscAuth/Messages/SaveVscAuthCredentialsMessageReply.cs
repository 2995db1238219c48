/*
 * Carries the outcome of saving credentials. SaveVscAuthCredentialsProc treats any code other than
 * Ok as failure.
 */
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class SaveVscAuthCredentialsMessageReply
{
    public CredentialsSavingErrorCode ErrorCode { get; }

    public SaveVscAuthCredentialsMessageReply(CredentialsSavingErrorCode errorCode)
    {
        ErrorCode = errorCode;
    }
}
