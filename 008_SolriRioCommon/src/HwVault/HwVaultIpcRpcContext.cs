namespace SolriRio.Common.HwVault;

/// <summary>
/// Контекст RPC-вызова: <c>CorrelationId</c> связывает log-записи на обеих сторонах
/// IPC для диагностики, <c>ContractVersion</c> фиксирует версию схемы контракта.
/// </summary>
/// <param name="CorrelationId">Уникальный идентификатор вызова для корреляции log-ов на обеих сторонах IPC.</param>
/// <param name="ContractVersion">Версия IPC-контракта.</param>
public sealed record HwVaultIpcRpcContext(
    System.Guid CorrelationId,
    int ContractVersion);
