/*
 * Contract for a hardware vault session expiry monitor; callers can only start and stop it, and it
 * reports nothing back through this interface.
 */
using System.Collections.Concurrent;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.BLE;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

namespace ServiceLibrary.Implementation.Modules.HwVault;

interface IHwVaultSessionExpiryMonitor
{
    void Start();

    void Stop();
}
