/*
 * Contract for unlocking the workstation with credentials from a connected vault, through the
 * given IWorkstationUnlocker. The outcome tells apart missing credentials, a rejected logon, an
 * abandoned account choice, an abandoned password prompt, a rejected password and success.
 */
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.CredentialProvider;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

enum HwVaultWorkstationUnlockOutcome
{
    NoCredentials,
    LogonRejected,
    SelectionAbandoned,
    PasswordPromptAbandoned,
    PasswordRejected,
    LogonSucceeded,
}

interface IHwVaultWorkstationUnlockProcessor
{
    Task<HwVaultWorkstationUnlockOutcome> UnlockWorkstation(string vaultId, IHwVaultDevice device, IWorkstationUnlocker unlocker, CancellationToken cancellationToken);
}
