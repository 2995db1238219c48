/*
 * Certificate enrollment results, with Ok as the default zero value.
 */
namespace SolriRio.Common.Enums;

public enum EnrollCertificateErrorCode
{
    Ok,
    EnrollerUnavailable,
    EnrollerTimeout,
    CAConfigNotFound,
    CertNotIssued,
    COMError,
    UnknownError
}
