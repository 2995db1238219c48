using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Device.Commands.GetDeviceStatus;
using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Services.Messages;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IHwVaultDeviceInitializationProcessor
{
    /// <summary>
    /// Waits until the device finishes initializing; cancellation stops the wait.
    /// </summary>
    Task WaitInitializationAsync(HwVaultConnectionId connectionId, IHwVaultDevice session, CancellationToken cancellationToken);
}
