namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Identifies a HW Vault connection by its Windows device ID.
/// </summary>
internal readonly record struct HwVaultConnectionId(string WindowsDeviceId);
