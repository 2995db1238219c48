using SolriRio.Common.Collections;
using SolriRio.Common.Interfaces;
using SolriRio.Common.WinAPI;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using ServiceLibrary.Implementation.Modules.Services.Events;
using ServiceLibrary.Implementation.Modules.Services.Messages;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

/// <summary>
/// Watches battery levels of connected vaults.
/// </summary>
interface IHwVaultBatteryMonitor
{
    void Start();
    void Stop();
}
