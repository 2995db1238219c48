namespace SolriRio.Common.HwVault;

/// <summary>
/// Outcome-типизированная модель результата PIN-аутентификации для IPC-границы.
/// - <c>Kind</c> → исход аутентификации;
/// - <c>RemainingBootAttempts</c>, <c>RemainingTotalAttempts</c> → nullable scalars (<c>byte?</c>).
/// </summary>
public sealed record HwVaultIpcPinAuthOutcome(
    HwVaultIpcPinAuthOutcomeKind Kind,
    byte? RemainingBootAttempts,
    byte? RemainingTotalAttempts);
