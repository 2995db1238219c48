/*
 * Contract for waiting until a vault session, named by its connection id, has finished
 * initializing; the wait can be cancelled.
 */
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IHwVaultDeviceInitializationProcessor
{
    Task WaitInitializationAsync(HwVaultConnectionId connectionId, IHwVaultDevice session, CancellationToken cancellationToken);
}
