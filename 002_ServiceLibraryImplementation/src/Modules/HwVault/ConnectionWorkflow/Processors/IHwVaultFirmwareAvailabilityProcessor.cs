using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using SolriRio.Common.VaultStatusReport;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Hes;
using ServiceLibrary.Implementation.Modules.Services.Messages;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect.CloudUpdate;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IHwVaultFirmwareAvailabilityProcessor
{
    /// <summary>
    /// Checks whether a firmware update is available for the connected vault.
    /// </summary>
    Task CheckAsync(IHwVaultDevice session, CancellationToken cancellationToken = default);
}
