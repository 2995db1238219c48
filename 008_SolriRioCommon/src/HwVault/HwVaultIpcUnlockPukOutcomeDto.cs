namespace SolriRio.Common.HwVault;

/// <summary>
/// Outcome-типизированная модель результата разблокировки по PUK для IPC-границы.
/// - <c>Kind</c> → исход разблокировки;
/// - <c>ErrorStatus</c> → nullable scalar (<c>byte?</c>).
/// </summary>
public sealed record HwVaultIpcUnlockPukOutcomeDto(
    HwVaultIpcUnlockPukOutcomeKind Kind,
    byte? ErrorStatus);
