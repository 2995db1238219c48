using System.Collections.Concurrent;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Interfaces;
using SolriRio.Common.Utils;
using SolriRio.Common.VaultStatusReport;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.BLE;
using ServiceLibrary.Implementation.Modules.Hes;
using ServiceLibrary.Implementation.Modules.Hes.Messages;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;
using ServiceLibrary.Implementation.Modules.Services.Messages;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Watches for vault sessions that have expired.
/// </summary>
interface IHwVaultSessionExpiryMonitor
{
    void Start();

    void Stop();
}
