using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

/// <summary>
/// NoSession and RunFailed are distinct from Refused, so a caller can tell a missing session or
/// broken run from a denied logon.
/// </summary>
enum HwVaultUnlockAttemptResult
{
    Succeeded,
    RunFailed,
    NoSession,
    Refused,
}

interface IHwVaultUnlockTrigger
{
    /// <summary>
    /// <paramref name="cause"/> is the trigger to be recorded on the audit event for this attempt; <c>null</c> means the
    /// attempt is an explicit user connect and no cause is to be recorded.
    /// </summary>
    Task<HwVaultUnlockAttemptResult> TryUnlockAsync(string hwVaultId, bool activateProximityLock, WorkstationActionCause cause, CancellationToken cancellationToken);
}
