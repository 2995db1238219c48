/*
 * Contract for the manual, tap-driven connection path. Start supplies the unlock trigger and the
 * working-status source. StartTapConnectionAsync handles a tap for one Windows device id, and Stop
 * ends processing.
 */
using ZALNELIO.FwUpdate;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils;
using Meta.Lib;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

interface IHwVaultManualConnectionProcessor
{
    void Start(IHwVaultUnlockTrigger trigger, IHwVaultWorkingStatus workingStatus);

    void Stop();

    /// <summary>The user tapped the reader's gravity well.</summary>
    Task StartTapConnectionAsync(string windowsDeviceId);
}
