/*
 * Reply pairing a PUK-unlock call's RPC context with a result whose payload is
 * HwVaultIpcUnlockPukOutcomeDto. Both are stored as given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for PUK unlock.
/// </summary>
public sealed class HwVaultIpcUnlockPukReply
{
    public HwVaultIpcUnlockPukReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto> Result { get; }
}
