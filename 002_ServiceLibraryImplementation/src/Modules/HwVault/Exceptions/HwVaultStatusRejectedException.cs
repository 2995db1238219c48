/*
 * Exception for a status report the server refused, exposing the server's error code as ErrorCode
 * and putting the serial number and message into its text.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault.Exceptions
{
    /// <summary>The server refused a status report.</summary>
    internal sealed class HwVaultStatusRejectedException : Exception
    {
        public string ErrorCode { get; }

        public HwVaultStatusRejectedException(string serialNumber, string errorCode, string message)
            : base($"Server rejected the status report for serial number '{serialNumber}' ({errorCode}): {message}")
        {
            ErrorCode = errorCode;
        }
    }
}
