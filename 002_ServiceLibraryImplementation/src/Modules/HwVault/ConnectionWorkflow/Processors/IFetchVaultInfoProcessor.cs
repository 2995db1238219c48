/*
 * Contract for reading a HardwareVaultOverview from a connected vault session; the read can be
 * cancelled through the token.
 */
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IFetchVaultInfoProcessor
{
    Task<HardwareVaultOverview> FetchVaultOverwiewAsync(IHwVaultDevice session, CancellationToken ct);
}
