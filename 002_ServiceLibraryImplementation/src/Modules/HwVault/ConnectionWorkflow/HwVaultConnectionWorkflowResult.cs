namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Describes how an attempted connection workflow ended (not exceptions thrown out of <see cref="IHwVaultConnectionWorkflow.RunAsync"/>).
/// </summary>
internal sealed class HwVaultConnectionWorkflowResult
{
    /// <summary>
    /// Shared instance; results are init-only, so sharing it cannot leak state between runs.
    /// </summary>
    public static HwVaultConnectionWorkflowResult Succeeded { get; } = new()
    {
        Kind = HwVaultConnectionWorkflowExitKind.Success
    };

    /// <summary>
    /// A workflow run after <see cref="IHwVaultConnectionWorkflow.RunAsync"/> has already entered and still owns the run slot.
    /// </summary>
    public static HwVaultConnectionWorkflowResult SkippedConcurrent { get; } = new()
    {
        Kind = HwVaultConnectionWorkflowExitKind.SkippedConcurrentWorkflow
    };

    /// <summary>
    /// Required, so every result carries an explicit exit kind and none silently defaults to the
    /// enum's first value.
    /// </summary>
    public required HwVaultConnectionWorkflowExitKind Kind { get; init; }

    /// <summary>
    /// True when the workstation session was locked during the run.
    /// </summary>
    public bool WasWorkstationLocked { get; init; }

    /// <summary>
    /// Such a result is reported as reached even when the run was later cancelled.
    /// </summary>
    public bool SurvivesCancellation { get; init; }

    /// <summary>
    /// Secondary display text for the failure; null when there is none.
    /// Taken from the shared user-authorization failure text map.
    /// </summary>
    public string FailureText { get; init; }

    /// <summary>
    /// Only Success counts as success; SkippedConcurrentWorkflow is neither success nor failure and
    /// is checked through WasSkipped.
    /// </summary>
    public bool IsSuccess => Kind == HwVaultConnectionWorkflowExitKind.Success;

    public bool WasSkipped => Kind == HwVaultConnectionWorkflowExitKind.SkippedConcurrentWorkflow;
}
