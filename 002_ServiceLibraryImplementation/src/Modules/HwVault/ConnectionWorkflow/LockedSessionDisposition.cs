namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

enum LockedSessionDisposition
{
	/// <summary>
	/// Windows is unlocked: ordinary device ownership rules apply.
	/// </summary>
	None,

	/// <summary>
	/// Windows is locked before device selection. Do not claim or connect.
	/// </summary>
	SuppressOnly,

	/// <summary>
	/// Windows is locked after device selection but before profile use.
	/// </summary>
	DisconnectAndSuppress,
}
