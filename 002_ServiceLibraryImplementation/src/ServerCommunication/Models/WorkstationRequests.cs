namespace ServiceLibrary.Implementation.ServerCommunication.Models
{
    /// <summary>
    /// Sign-up body: the workstation's details and its public certificate (base64 DER), which the
    /// server keeps to check the signed challenge later.
    /// </summary>
    public sealed class WorkstationSignUpRequest
    {
        public string Id { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string OsName { get; set; } = string.Empty;
        public string Certificate { get; set; } = string.Empty;
    }

    /// <summary>
    /// Token body: the challenge as received and its signature (base64) by the certificate's key.
    /// </summary>
    public sealed class WorkstationJwtRequest
    {
        public string Id { get; set; } = string.Empty;
        public string Challenge { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        public WorkstationInfoRequest Info { get; set; } = new();
    }

    public sealed class WorkstationInfoRequest
    {
        public string AppVersion { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string OsName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A queued vault task; Type is one of HardwareVaultTaskType, Data its payload as text.
    /// </summary>
    public sealed class HardwareVaultTaskResponse
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string? Data { get; set; }
    }

    public sealed class HardwareVaultOverview
    {
        public bool IsUserAssigned { get; set; }
        public string? UserName { get; set; }
        public string? UserEmail { get; set; }
    }
}
