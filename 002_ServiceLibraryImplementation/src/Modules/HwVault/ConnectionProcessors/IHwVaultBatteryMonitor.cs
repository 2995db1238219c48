/*
 * Contract for a hardware vault battery monitor that exposes only start and stop and returns no
 * results through this interface.
 */
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

interface IHwVaultBatteryMonitor
{
    void Start();
    void Stop();
}
