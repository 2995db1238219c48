/*
 * Immutable outcome of creating a certificate signing request. It holds an error code and the CSR
 * text, which defaults to empty when not given.
 */
using System.Security;
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class CreateEntraIdLogonCSRFinishedMessage
    {
        public EnrollCertificateErrorCode ErrorCode { get; }
        public string CSR { get; }

        public CreateEntraIdLogonCSRFinishedMessage(EnrollCertificateErrorCode errorCode, string csr = "")
        {
            ErrorCode = errorCode;
            CSR = csr;
        }
    }
}
