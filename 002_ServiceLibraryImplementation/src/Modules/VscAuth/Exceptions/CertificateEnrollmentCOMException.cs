/*
 * Wraps the numeric COM error code of a failed certificate enrollment, exposing it raw and as hex
 * text.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;

internal class CertificateEnrollmentCOMException : Exception
{
    public int ErrorCode { get; }

    /// <summary>
    /// Uppercase hex with no padding, so 255 gives "0xFF" and -1 gives "0xFFFFFFFF".
    /// </summary>
    public string HexErrorCode => $"0x{ErrorCode:X}";

    public CertificateEnrollmentCOMException(int errorCode) : base($"Certificate enrollment failed, COM error code: 0x{errorCode:X}")
    {
        ErrorCode = errorCode;
    }
}
