using System.Collections.Generic;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Enumerates physically present USB composite devices, grouped per device with their CDC-ACM
/// interfaces.
/// </summary>
public interface IUsbDeviceEnumerator
{
    /// <summary>
    /// Returns a snapshot taken at call time; devices attached later need another call.
    /// </summary>
    IReadOnlyList<UsbDeviceInfo> Enumerate();
}
