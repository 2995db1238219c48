using System.Collections.Concurrent;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

/// <summary>
/// Locks the workstation when the watched vault moves out of range.
/// </summary>
interface IHwVaultProximityLockMonitor
{
    void Start();

    void Stop();

    /// <summary>The vault currently being watched for proximity-driven locking; <c>null</c> while nothing is tracked.</summary>
    string TrackedVaultId { get; }

    /// <summary>
    /// Called once the workstation is actually unlocked. The first out-of-range event may
    /// have fired while the screen was still locked (no transport), in which case it could
    /// not lock the workstation; arming from here guarantees the next one will.
    /// </summary>
    void NotifyWorkstationUnlocked(string hwVaultId);
}
