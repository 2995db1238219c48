using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.BLE;

/// <summary>
/// Decides when an established, proximity-unlocked mobile session may be locked by distance to the mobile.
/// It receives only RSSI and connection-end facts; the session and workstation lock remain in the adapter.
/// </summary>
internal interface IMobileProximityLockMonitor
{
    /// <summary>A mobile band dwell has expired and the adapter must request a PC lock confirmation.</summary>
    event EventHandler<string> HeartbeatDue;

    /// <summary>
    /// Arms lock-by-distance for the device once the workstation has actually been unlocked.
    /// </summary>
    void NotifyWorkstationUnlocked(string deviceId);

    Task EvaluateRssi(string deviceId, int rssi);

    /// <summary>
    /// Ends evaluation for the device when its connection drops.
    /// </summary>
    Task EvaluateDisconnect(string deviceId);
}
