/*
 * Lists how a hardware vault connection workflow can end: one success kind and failure kinds for
 * each stage. The stages cover device setup, identity and PIN, workstation unlock, binding, server
 * checks, firmware and client versions, and server wipe.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

enum HwVaultConnectionWorkflowExitKind
{
	Success,
	Canceled,
	DeviceInitializationTimeout,
	IdentityValidationFailed,
	VaultNotAssigned,
	PinOrDeviceStateFailed,
	PinChangeNotCompleted,
	DeviceLocked,
	UnexpectedError,
	SkippedConcurrentWorkflow,
	WorkstationUnlockerConnectTimeout,
	WorkstationUnlockSkipped,
	WorkstationUnlockFailed,
	WorkstationUnlockAccountNotSelected,
	WorkstationUnlockPasswordNotEntered,
	WorkstationUnlockPasswordRejected,
	BindingRequiresReset,
	BindingNotCompleted,
	VaultStatusRejected,
	VaultNotFoundOnServer,
	ServerVerdictUnavailable,
	WorkstationNotApproved,
	FirmwareOutdated,
	ClientOutdated,
	ServerWipeCompleted,
	ServerWipeNotCompleted,
	ServerWipeRequiresSignIn,

	/// <summary>
	/// The firmware package for the vault could not be used.
	/// </summary>
	FirmwarePackageInvalid,
}
