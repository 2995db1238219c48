namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

using SolriRio.Common.PubSubMessages.HwVault;

/// <summary>
/// The observable result of delivering one HW-task batch.
/// Carries everything <c>IHwVaultModule.OnHwVaultTasksBatch</c> needs in order to acknowledge —
/// matching SMCM <c>RemoteNotificationHandler.OnRemoteAppTasksBatch</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>There is deliberately no "all succeeded" case.</b> HWTASK has no per-task results; see
/// <see cref="ProcessBatchResult"/>. What we can say about a batch is what we executed
/// (<see cref="AnyExecuted"/>), what the server resolved (<see cref="ServerWipe"/>) and whether
/// the vault's shape changed (<see cref="AccountsChanged"/>).
/// </para>
/// <para>
/// <b>Ack-on-LockRequired is SMCM parity.</b> SMCM acks on every delivery and defers only
/// notification display. But the natural gate is a last line of defence, already satisfied
/// server-side: the app refuses to <i>start</i> the RFID tasks when the base connection requires
/// PIN. Once started they run to completion, so acking cannot lose a committed change — and
/// because the gate runs <b>after the whole batch</b>, an unlock cannot punch through mid-way.
/// </para>
/// </remarks>
/// <param name="BindingIncomplete">A host binding RPC failed, so one or more executed tasks were not persisted in-RAM.</param>
/// <param name="AnyExecuted">At least one task executed. Not "changed": CreatePassword writes nothing and deletes nothing.</param>
/// <param name="AccountsChanged">
/// Any executed task was DELETE-FROM-STORE or REPLACE-LSDB-BSON-META — the only ones that
/// shrink or rebuild the vault.
/// Tracked per task instead of being derived from the task list: CREATE-FROM-STORE,
/// RESTORE-ACCOUNT-BLOB and IMPORT-BLOB arrive as plain ADD-ACCOUNT ops over an empty
/// in-RAM vault, so none of them is distinguishable from a login-added account.
/// </param>
/// <param name="SessionGate">The gate decision, carried for logging.</param>
/// <param name="RejectedTasks">
/// Tasks the server declared but the app could not start — see
/// <see cref="IHwVaultTasksCallback.GetTasksAsync"/>.
/// </param>
/// <param name="ServerWipe">
/// The server-side wipe outcome, if any. Deliberately NOT derived from
/// GET-ACCOUNTS-COUNT — an unlocked vault can read 0 against a non-empty bundle, which would
/// misreport a failed wipe.
/// </param>
internal readonly record struct HwVaultTaskDeliveryOutcome(
    bool BindingIncomplete,
    bool AnyExecuted = false,
    bool AccountsChanged = false,
    HwVaultTaskSessionGate SessionGate = HwVaultTaskSessionGate.Passed,
    int RejectedTasks = 0,
    HwVaultServerWipeOutcome? ServerWipe = null)
{
    /// <summary>
    /// Baseline outcome: no binding failure, nothing executed, no account change, gate Passed, zero
    /// rejected tasks and no server wipe. It is built through the constructor so the parameter
    /// defaults apply. default(HwVaultTaskDeliveryOutcome) skips them and zeroes every field,
    /// SessionGate included, whatever enum member zero happens to be. Being a record struct,
    /// comparing an outcome to Delivered uses value equality over all six members. Any single set
    /// flag, rejected count or wipe result therefore makes it unequal. Callers wanting a variant
    /// should derive it with a with-expression from this instance, so the remaining members keep
    /// their defaults.
    /// </summary>
    public static readonly HwVaultTaskDeliveryOutcome Delivered = new(false);
}
