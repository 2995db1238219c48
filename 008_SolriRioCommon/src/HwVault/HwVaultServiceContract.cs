
namespace SolriRio.Common.HwVault
{
    /// <summary>Structured change-PIN result for Desktop consumers.</summary>
    /// <remarks>Must NEVER carry PIN material.</remarks>
    public sealed record HwVaultIpcChangePinOutcomeDto(
        HwVaultIpcChangePinOutcomeKind Kind,
        byte? RemainingBootAttempts,
        byte? RemainingTotalAttempts);

    /// <summary>
    /// Structured IPC failure for application-level error branching (e.g. retry limit vs wrong UID).
    ///
    /// <para>Must NEVER carry PIN material in <see cref="Detail"/>.</para>
    /// </summary>
    public sealed record HwVaultIpcFailure(HwVaultIpcErrorCode Code, string Detail = null);
}
