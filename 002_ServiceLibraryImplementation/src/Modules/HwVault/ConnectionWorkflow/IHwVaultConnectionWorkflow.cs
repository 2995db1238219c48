using System.Collections.Concurrent;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using ServiceLibrary.Implementation.ServerCommunication;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Events carry the device id as their argument.
/// </summary>
interface IHwVaultConnectionWorkflow
{
    event System.EventHandler<string> Started;
    event System.EventHandler<string> Finished;
    event System.EventHandler<string> AttemptingUnlock;
    event System.EventHandler<string> UnlockAttempted;

    /// <summary>
    /// True while the preflight or main phase of any connection workflow is running, on any device.
    /// Interactive connects read this to name the transfer that holds up the connect they asked for.
    /// </summary>
    bool IsMainWorkflowRunning { get; }

    /// <summary>
    /// The result reports which exit kind ended the run.
    /// </summary>
    Task<HwVaultConnectionWorkflowResult> RunAsync(
        HwVaultConnectionId connectionId,
        HwVaultConnectionWorkflowOptions options,
        CancellationToken cancellationToken);
}
