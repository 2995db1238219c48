/*
 * Exposes one flag telling whether an HW Vault authentication is in progress.
 */
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Modules.HwVaultAuthentication;

internal interface IHwVaultAuthenticationProgress
{
    bool IsInProgress { get; }
}
