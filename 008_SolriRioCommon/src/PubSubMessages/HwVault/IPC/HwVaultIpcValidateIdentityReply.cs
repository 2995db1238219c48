/*
 * Reply pairing an identity-validation call's RPC context with a result carrying a bool payload.
 * Both are stored unchanged and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for identity validation.
/// </summary>
public sealed class HwVaultIpcValidateIdentityReply
{
    public HwVaultIpcValidateIdentityReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<bool> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<bool> Result { get; }
}
