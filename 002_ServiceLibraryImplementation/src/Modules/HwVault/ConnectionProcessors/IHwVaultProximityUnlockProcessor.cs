/*
 * Contract for proximity-driven unlocking: Start supplies the unlock trigger and Stop ends
 * processing.
 */
using ZALNELIO.FwUpdate;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

interface IHwVaultProximityUnlockProcessor
{
    void Start(IHwVaultUnlockTrigger trigger);

    void Stop();
}
