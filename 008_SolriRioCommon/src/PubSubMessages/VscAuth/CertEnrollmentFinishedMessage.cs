/*
 * Immutable outcome of certificate enrollment. It holds an EnrollCertificateErrorCode plus two
 * optional details: a COM error code that defaults to 0 and an error message that defaults to null
 * when the sender omits them.
 */
using System.Security;
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class CertEnrollmentFinishedMessage
    {
        public EnrollCertificateErrorCode ErrorCode { get; }
        public int COMErrorCode { get; }
        public string ErrorMessage { get; }

        public CertEnrollmentFinishedMessage(EnrollCertificateErrorCode errorCode, int comErrorCode = 0, string errorMessage = null)
        {
            ErrorCode = errorCode;
            COMErrorCode = comErrorCode;
            ErrorMessage = errorMessage;
        }
    }
}
