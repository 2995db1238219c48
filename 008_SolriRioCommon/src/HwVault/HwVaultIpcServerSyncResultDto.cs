using SolriRio.Common.Enums;

namespace SolriRio.Common.HwVault;

/// <summary>
/// IPC-форма результата синхронизации с сервером.
/// Выражает success / authentication-required / pin-change-required / failure.
/// </summary>
public sealed class HwVaultIpcServerSyncResultDto
{
    /// <summary>
    /// Исход синхронизации. <c>null</c>, если синхронизация не завершилась успехом.
    /// </summary>
    public HwVaultServerSyncOutcome? Outcome { get; set; }

    /// <summary>
    /// Ошибка сервера. <c>null</c> для success / control-flow исходов.
    /// </summary>
    public SolriRio.Common.Enums.ServerFailure? Failure { get; set; }

    /// <summary>
    /// Control-flow signal: требуется повторная аутентификация.
    /// </summary>
    public bool AuthenticationRequired { get; set; }

    /// <summary>
    /// Control-flow signal: требуется смена PIN перед продолжением синхронизации.
    /// </summary>
    public bool PinChangeRequired { get; set; }

    /// <summary>
    /// Количество изменений с сервера, отклонённых при синхронизации.
    /// </summary>
    public int RejectedTasks { get; set; }

    /// <summary>
    /// Each factory sets exactly one signal and leaves the others null, false or zero, so consumers
    /// can test them in any order.
    /// </summary>
    public static HwVaultIpcServerSyncResultDto Succeeded(HwVaultServerSyncOutcome outcome, int rejectedTasks = 0)
        => new() { Outcome = outcome, RejectedTasks = rejectedTasks };

    /// <summary>
    /// RejectedTasks stays zero here; only Succeeded reports rejected changes.
    /// </summary>
    public static HwVaultIpcServerSyncResultDto Failed(SolriRio.Common.Enums.ServerFailure failure)
        => new() { Failure = failure };

    /// <summary>
    /// Outcome and Failure both stay null, so check the flags before treating a missing Outcome as
    /// a failure.
    /// </summary>
    public static HwVaultIpcServerSyncResultDto NeedsAuthentication()
        => new() { AuthenticationRequired = true };

    public static HwVaultIpcServerSyncResultDto NeedsPinChange()
        => new() { PinChangeRequired = true };
}
