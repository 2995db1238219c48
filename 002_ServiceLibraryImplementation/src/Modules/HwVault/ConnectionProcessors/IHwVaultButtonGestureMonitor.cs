using System.Net.NetworkInformation;
using ZALNELIO.SDK.Client.Device;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

/// <summary>
/// Detects the vault button gesture.
/// </summary>
interface IHwVaultButtonGestureMonitor
{
    void Start();
    void Stop();

    /// <summary>
    /// Evidence for detecting the button while logon messages are not yet available.
    /// The stored logon send path reports the first successful credential-submission
    /// workflow after every earlier approach was exhausted.
    /// </summary>
    void NotifyWorkflowSucceeded(string windowsDeviceId);
}
