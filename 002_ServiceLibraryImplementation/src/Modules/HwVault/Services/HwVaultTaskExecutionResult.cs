using SolriRio.Common.PubSubMessages.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// What one batch of server tasks did on the vault: the tasks applied (acknowledged to the server),
/// whether accounts changed, whether a bind was left incomplete or completed, and why the batch halted.
/// </summary>
internal sealed record HwVaultTaskExecutionResult(
    IReadOnlyList<string> ExecutedTaskIds,
    bool AccountsChanged,
    bool BindingIncomplete,
    bool BindCompleted)
{
    /// <summary>
    /// Nothing ran.
    /// </summary>
    public static HwVaultTaskExecutionResult Nothing { get; } = new([], false, false, false);

    public HwVaultTaskSessionGate SessionGate { get; init; } = HwVaultTaskSessionGate.Passed;

    /// <summary>
    /// Tasks the vault refused; neither acknowledged nor retried in the batch.
    /// </summary>
    public IReadOnlyList<string> RejectedTaskIds { get; init; } = [];

    /// <summary>
    /// Set when the batch carried a wipe task, which runs alone.
    /// </summary>
    public HwVaultServerWipeOutcome? ServerWipe { get; init; }
}
