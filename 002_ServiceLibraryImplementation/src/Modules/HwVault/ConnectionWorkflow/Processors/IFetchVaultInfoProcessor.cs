using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Device.Commands.GetDeviceStatus;
using SolriRio.Common.Utils;
using SolriRio.Common.VaultStatusReport;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Hes;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IFetchVaultInfoProcessor
{
    /// <summary>
    /// Reads the vault overview over an open session.
    /// </summary>
    Task<HardwareVaultOverview> FetchVaultOverwiewAsync(IHwVaultDevice session, CancellationToken ct);
}
