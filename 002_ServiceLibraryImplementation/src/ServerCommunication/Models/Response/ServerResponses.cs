using SolriRio.Common.HwVault;

namespace ServiceLibrary.Implementation.ServerCommunication.Models.Response
{
    /// <summary>
    /// The body of a failed call; ErrorCode is one of ValvavanErrorCode.
    /// </summary>
    public sealed class ValvavanErrorResponse
    {
        public string ErrorCode { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Status is one of VersionCompatibilityType.
    /// </summary>
    public sealed class VersionCompatibilityResponse
    {
        public string Status { get; set; } = string.Empty;
    }

    public sealed class FirmwareSummary
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Variant { get; set; } = string.Empty;
        public FirmwareReleaseStage ReleaseStage { get; set; }
    }

    public sealed class WorkstationProfileSummary
    {
        public WorkstationHardwareVaultProfileSummary? HardwareVault { get; set; }
        public WorkstationValvavanAuthenticatorProfileSummary? ValvavanAuthenticator { get; set; }
    }
}
