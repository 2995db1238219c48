/*
 * Error code strings in the form they appear in server responses, matched against the text the
 * server sends.
 */
namespace ServiceLibrary.Implementation.ServerCommunication.Models.Response
{
    internal static class ValvavanErrorCode
    {
        public const string Unknown = "unknown";
        public const string RequestInvalid = "request_invalid";
        public const string CredentialsInvalid = "credentials_invalid";
        public const string MobileAttestationFailed = "mobile_attestation_failed";
        public const string WorkstationNotFound = "workstation_not_found";
        /// <summary>
        /// Differs from WorkstationNotFound: here the workstation is known but not yet approved.
        /// </summary>
        public const string WorkstationNotApproved = "workstation_not_approved";
        public const string HardwareVaultNotFound = "hardwarevault_not_found";
        /// <summary>
        /// Differs from HardwareVaultNotFound: here the vault exists but has no assignment.
        /// </summary>
        public const string HardwareVaultNotAssigned = "hardwarevault_not_assigned";
    }
}
