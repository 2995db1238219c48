using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for storage-backed TOTP code generation.
/// </summary>
public sealed class HwVaultIpcGetTotpReply
{
    /// <summary>
    /// Initializes a TOTP reply.
    /// </summary>
    public HwVaultIpcGetTotpReply(HwVaultIpcRpcContext context, HwVaultIpcRpcResult<string> result)
    {
        // The code comes back as a string, which keeps any leading zeros in the digits.
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<string> Result { get; }
}
