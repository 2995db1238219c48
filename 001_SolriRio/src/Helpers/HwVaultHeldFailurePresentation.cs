using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Helpers;

public static class HwVaultHeldFailurePresentation
{
    /// <summary>The resource key of the message shown for a held failure; null when nothing is held.</summary>
    public static string? MessageKey(HwVaultHeldFailureDto failure) =>
        failure == HwVaultHeldFailureDto.None ? null : $"HwVaultHeldFailure_{failure}";
}
