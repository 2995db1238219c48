using System.Collections.Generic;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Whether a locked-session run's ZALNELIO handle still governs anything once the attempt has ended.
/// </summary>
public enum LockedSessionDisposition
{
    /// <summary>
    /// Nothing to do after the run.
    /// </summary>
    None,

    /// <summary>
    /// Suppress the locked condition after the run without disconnecting the device.
    /// </summary>
    SuppressOnly,

    /// <summary>
    /// Disconnect the device as part of ending the attempt and suppress as in <see cref="SuppressOnly"/>.
    /// </summary>
    DisconnectAndSuppress
}

/// <summary>
/// Terminal classification for one ZALNELIO workflow exit kind relevant to the logon gate.
/// Pure domain logic (no SDK/proxy dependencies).
/// </summary>
internal static class LockedSessionDispositionPolicy
{
    /// <summary>
    /// Each exit kind maps to at most one disposition. A kind added to the exit-kind enum but not
    /// listed here makes TryGet return null; CoveredExitKinds lets a caller check that the enum is
    /// fully covered. DisconnectAndSuppress marks outcomes where the server state or the device
    /// state rules out signing in with this device: rejected or missing vault, unassigned vault,
    /// unapproved workstation, locked device, required binding reset, incompatible firmware or
    /// client, and unfinished wipes. SuppressOnly marks failed or skipped unlock and PIN attempts,
    /// timeouts and unexpected errors, where the device stays connected. None marks success,
    /// cancellation, skipped runs, unlocker connect timeouts, unfinished binding and completed
    /// wipes, where nothing is left to suppress.
    /// </summary>
    private static readonly Dictionary<HwVaultConnectionWorkflowExitKind, LockedSessionDisposition> Map =
        new()
        {
            [HwVaultConnectionWorkflowExitKind.Success] = LockedSessionDisposition.None,
            [HwVaultConnectionWorkflowExitKind.VaultStatusRejected] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.VaultNotFoundOnServer] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.VaultNotAssigned] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.ServerVerdictUnavailable] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.WorkstationNotApproved] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.DeviceLocked] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.BindingRequiresReset] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.FirmwareOutdated] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.ClientOutdated] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.ServerWipeRequiresSignIn] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.ServerWipeNotCompleted] = LockedSessionDisposition.DisconnectAndSuppress,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockFailed] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockSkipped] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockAccountNotSelected] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordNotEntered] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordRejected] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.PinOrDeviceStateFailed] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.PinChangeNotCompleted] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.DeviceInitializationTimeout] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.IdentityValidationFailed] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.UnexpectedError] = LockedSessionDisposition.SuppressOnly,
            [HwVaultConnectionWorkflowExitKind.Canceled] = LockedSessionDisposition.None,
            [HwVaultConnectionWorkflowExitKind.SkippedConcurrentWorkflow] = LockedSessionDisposition.None,
            [HwVaultConnectionWorkflowExitKind.WorkstationUnlockerConnectTimeout] = LockedSessionDisposition.None,
            [HwVaultConnectionWorkflowExitKind.BindingNotCompleted] = LockedSessionDisposition.None,
            [HwVaultConnectionWorkflowExitKind.ServerWipeCompleted] = LockedSessionDisposition.None,
        };

    /// <summary>
    /// Disposition for <paramref name="exitKind"/>, or <c>null</c> when the kind has no entry.
    /// </summary>
    public static LockedSessionDisposition? TryGet(HwVaultConnectionWorkflowExitKind exitKind) =>
        Map.TryGetValue(exitKind, out LockedSessionDisposition disposition)
            ? disposition
            : null;

    /// <summary>All exit kinds with an explicit disposition entry.</summary>
    public static IReadOnlyCollection<HwVaultConnectionWorkflowExitKind> CoveredExitKinds => Map.Keys;
}
