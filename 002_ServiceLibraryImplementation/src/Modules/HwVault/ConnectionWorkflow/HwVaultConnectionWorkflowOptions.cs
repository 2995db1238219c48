using ZALNELIO.SDK.Client.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Per-run options for <see cref="IHwVaultConnectionWorkflow.RunAsync"/>. Not stored on the orchestrator (singleton).
/// </summary>
internal sealed class HwVaultConnectionWorkflowOptions
{
    /// <summary>
    /// When true, perform vault unlock via the credential provider (live Windows unlock).
    /// </summary>
    public bool TryUnlock { get; init; }

    /// <summary>
    /// Required ZALNELIO device handle for this run.
    /// </summary>
    public required IHwVaultDevice ExistingSession { get; init; }

    /// <summary>
    /// Logon gate for authorization/retry UI.
    /// </summary>
    public IHwVaultLogonGate LogonGate { get; init; }
}
