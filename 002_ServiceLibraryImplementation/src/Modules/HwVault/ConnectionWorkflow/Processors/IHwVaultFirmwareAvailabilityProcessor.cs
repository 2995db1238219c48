/*
 * Contract for a firmware check on a connected vault session; the cancellation token is optional.
 */
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IHwVaultFirmwareAvailabilityProcessor
{
    Task CheckAsync(IHwVaultDevice session, CancellationToken cancellationToken = default);
}
