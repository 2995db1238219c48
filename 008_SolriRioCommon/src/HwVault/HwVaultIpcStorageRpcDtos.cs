using System.Collections.Generic;

namespace SolriRio.Common.HwVault;

/// <summary>
/// DTO для storage-RPC. Значения записей передаются как <c>byte[]</c>.
/// </summary>
public sealed record HwVaultIpcStorageEnumeratedRecordDto(
    ushort RecordId,
    byte[] Value);

public sealed record HwVaultIpcStorageWriteResultDto(
    ushort RecordId,
    bool IsCreated);

/// <summary>
/// Equality compares Records and each Value array by reference, never by their contents.
/// </summary>
public sealed record HwVaultIpcStorageEnumerateResultDto(
    IReadOnlyList<HwVaultIpcStorageEnumeratedRecordDto> Records);
