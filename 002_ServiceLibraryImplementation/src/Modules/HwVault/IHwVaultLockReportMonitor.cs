using ZALNELIO.FwUpdate;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Reports vault status when the workstation locks.
/// </summary>
interface IHwVaultLockReportMonitor
{
    /// <summary>
    /// Start begins monitoring and Stop ends it.
    /// </summary>
    void Start();

    void Stop();

    /// <summary>
    /// Resolves once no lock report for this device is in flight. The proximity
    /// unlock path calls this before it takes the device, so a report still
    /// reading it cannot have that transport removed mid-read. Callers cap the wait.
    /// </summary>
    Task WaitForInFlightReportAsync(string windowsDeviceId);
}
