using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

// A server wipe that did not go through ends the link; the wipe task stays queued.
internal sealed class HwVaultServerWipeFailureHandler : IHwVaultServerWipeFailureHandler
{
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IHwVaultConnectionEnder _connectionEnder;
    private readonly IHwVaultHeldFailureStore _heldFailures;
    private readonly ILogger<HwVaultServerWipeFailureHandler> _log;

    public HwVaultServerWipeFailureHandler(
        IHwVaultManager hwVaultManager,
        IHwVaultConnectionEnder connectionEnder,
        IHwVaultHeldFailureStore heldFailures,
        ILogger<HwVaultServerWipeFailureHandler> log)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _connectionEnder = connectionEnder ?? throw new ArgumentNullException(nameof(connectionEnder));
        _heldFailures = heldFailures ?? throw new ArgumentNullException(nameof(heldFailures));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Only a wipe that did not complete is stored as a held failure (the processor reports a refusal
    /// or an unanswered request as not completed too); a wipe that needs sign-in just ends the connection.
    /// </summary>
    public async Task EndConnectionAsync(string hwVaultId, HwVaultServerWipeOutcome outcome)
    {
        ArgumentException.ThrowIfNullOrEmpty(hwVaultId);

        _log.LogInformation("Server wipe: ending the connection for {HwVault} — the wipe ended as {Outcome}; the task stays queued", _hwVaultManager.GetVaultId(hwVaultId), outcome);

        // Every outcome other than needing sign-in is reported as not completed.
        var reason = outcome == HwVaultServerWipeOutcome.RequiresSignIn ? "HwVault.ServerWipe.RequiresSignIn" : "HwVault.ServerWipe.NotCompleted";
        if (outcome == HwVaultServerWipeOutcome.NotCompleted)
        {
            _heldFailures.Set(hwVaultId, HwVaultHeldFailureDto.ServerWipeNotCompleted);
        }

        await _connectionEnder.EndAsync(hwVaultId, reason).ConfigureAwait(false);
    }
}
