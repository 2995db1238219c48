using SolriRio.Common.HwVault;
using System;

namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Thrown when a storage operation fails against the vault. Carries the
    /// structured IPC error code so front-end code can map it to localized
    /// friendly text.
    /// </summary>
    public sealed class HwVaultStorageException : Exception
    {
        public HwVaultStorageException(string operation, HwVaultIpcErrorCode code)
            : base($"HwVault {operation} failed: {code}")
        {
            Code = code;
        }

        public HwVaultIpcErrorCode Code { get; }
    }
}
