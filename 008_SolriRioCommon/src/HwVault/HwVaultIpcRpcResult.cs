namespace SolriRio.Common.HwVault;

/// <summary>
/// Generic envelope <c>HwVaultIpcRpcResult&lt;T&gt;</c> для IPC-методов: результат возвращается
/// в этом envelope, а не через exception.
/// <para>
/// Создавать через <see cref="Ok"/> / <see cref="Err"/>.
/// </para>
/// </summary>
public readonly record struct HwVaultIpcRpcResult<T>
{
    /// <summary>
    /// <c>true</c> — RPC завершился без transport-failure; результат лежит в
    /// <see cref="Value"/>. <c>false</c> — transport-failure (<see cref="Failure"/>).
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Holds default(T) after Err; check IsSuccess first.
    /// </summary>
    public T Value { get; init; }

    /// <summary>
    /// A default-constructed struct has IsSuccess false yet Failure null, so don't assume a failure
    /// is present.
    /// </summary>
    public HwVaultIpcFailure? Failure { get; init; }

    /// <summary>
    /// Omitting value leaves Value at default(T), which is null for reference types.
    /// </summary>
    public static HwVaultIpcRpcResult<T> Ok(T value = default!)
    {
        return new HwVaultIpcRpcResult<T> { IsSuccess = true, Value = value };
    }

    public static HwVaultIpcRpcResult<T> Err(HwVaultIpcFailure failure)
    {
        return new HwVaultIpcRpcResult<T> { IsSuccess = false, Failure = failure };
    }
}

/// <summary>
/// Envelope без значения: <c>IsSuccess=true</c> → команда успешна;
/// <c>IsSuccess=false</c> + <c>Failure</c> → transport-failure.
/// </summary>
public readonly record struct HwVaultIpcRpcResult
{
    /// <summary>
    /// Default instances read as failed with no Failure.
    /// </summary>
    public bool IsSuccess { get; init; }

    public HwVaultIpcFailure? Failure { get; init; }

    public static HwVaultIpcRpcResult Ok()
    {
        return new HwVaultIpcRpcResult { IsSuccess = true };
    }

    public static HwVaultIpcRpcResult Err(HwVaultIpcFailure failure)
    {
        return new HwVaultIpcRpcResult { IsSuccess = false, Failure = failure };
    }
}
