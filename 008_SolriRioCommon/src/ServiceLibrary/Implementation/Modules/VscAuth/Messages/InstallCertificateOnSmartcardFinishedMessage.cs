/*
 * Carries the result of installing a certificate on a smartcard: an enrollment error code plus a
 * COM error code that defaults to zero.
 */
using SolriRio.Common.Enums;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    public sealed class InstallCertificateOnSmartcardFinishedMessage
    {
        public EnrollCertificateErrorCode ErrorCode { get; }
        public int COMErrorCode { get; }

        public InstallCertificateOnSmartcardFinishedMessage(EnrollCertificateErrorCode errorCode, int cOMErrorCode = 0)
        {
            ErrorCode = errorCode;
            COMErrorCode = cOMErrorCode;
        }
    }
}
