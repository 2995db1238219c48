using ZALNELIO.FwUpdate;
using SolriRio.Common.Interfaces;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Hes;
using ServiceLibrary.Implementation.Modules.Hes.Messages;
using ServiceLibrary.Implementation.Modules.Services.Commands;
using ServiceLibrary.Implementation.Modules.Services.Messages;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

interface IHwVaultProximityUnlockProcessor
{
    /// <summary>
    /// Unlock attempts go through the trigger given at start.
    /// </summary>
    void Start(IHwVaultUnlockTrigger trigger);

    void Stop();
}
