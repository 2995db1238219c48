/*
 * Reports a non-COM certificate enrollment failure as an enumerated code, with optional extra
 * text. The base message shows only the code.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;

internal class CertificateEnrollmentException : Exception
{
    public SolriRio.Common.Enums.EnrollCertificateErrorCode ErrorCode { get; }
    /// <summary>
    /// Null when no text is passed, as for the enroller unavailable and timeout cases.
    /// </summary>
    public string? ErrorMessage { get; }

    public CertificateEnrollmentException(SolriRio.Common.Enums.EnrollCertificateErrorCode errorCode, string? errorMessage = null)
        : base($"Certificate enrollment failed, error code: {errorCode}")
    {
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }
}
