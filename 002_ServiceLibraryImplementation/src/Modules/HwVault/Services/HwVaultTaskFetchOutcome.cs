using SolriRio.Common.Enums;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Whether the vault's task queue was read from the server; <see cref="Failure"/> says why not.
/// </summary>
internal sealed record HwVaultTaskFetchOutcome(ServerFailure? Failure)
{
    public static HwVaultTaskFetchOutcome Succeeded { get; } = new((ServerFailure?)null);

    public static HwVaultTaskFetchOutcome Failed(ServerFailure failure) => new(failure);
}
