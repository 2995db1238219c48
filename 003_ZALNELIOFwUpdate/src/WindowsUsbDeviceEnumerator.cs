using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// CfgMgr32-backed <see cref="IUsbDeviceEnumerator"/>: live CDC-ACM function instances are
/// snapshotted from the <c>Enum\USB</c> registry subtree and grouped by composite parent.
/// </summary>
public sealed class WindowsUsbDeviceEnumerator : IUsbDeviceEnumerator
{
    private readonly int _vendorId;
    private readonly IReadOnlyList<int> _productIds;

    public WindowsUsbDeviceEnumerator(int vendorId = UsbSmpConnector.DefaultVendorId, IReadOnlyList<int>? productIds = null)
    {
        _vendorId = vendorId;
        // With no list given, every product id in Hk5UsbIds.AllProductIds is scanned.
        _productIds = productIds ?? Hk5UsbIds.AllProductIds;
    }

    public IReadOnlyList<UsbDeviceInfo> Enumerate()
    {
        var devices = new List<UsbDeviceInfo>();
        foreach (var productId in _productIds)
        {
            var instances = UsbSmpConnector.EnumerateLiveInstances(_vendorId, productId).ToList();
            // Grouping is per product id, so interfaces of different PIDs never share a device
            // entry.
            devices.AddRange(GroupIntoDevices(instances, _vendorId, productId, ResolveParent));
        }
        return devices;
    }

    /// <summary>
    /// Pure grouping half (testable off-device): each live CDC instance's device id maps to its
    /// composite parent through <paramref name="resolveParent"/>; instances whose parent can't be
    /// resolved are skipped. Groups are keyed by the parent's instance id, and each group's
    /// interfaces are ordered by interface index.
    /// </summary>
    internal static List<UsbDeviceInfo> GroupIntoDevices(
        IReadOnlyList<UsbSmpConnector.UsbCdcInstance> instances,
        int vendorId,
        int productId,
        ParentResolver resolveParent)
    {
        // Parent ids compare case-insensitively, so ids differing only in case form one group.
        var groups = new Dictionary<string, (string LocationPath, List<UsbCdcInterface> Interfaces)>(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in instances)
        {
            // Rebuilds the OS device instance id, e.g. USB\VID_1915&PID_520C&MI_00\<instance>.
            var deviceId = $@"USB\{instance.DeviceIdName}\{instance.InstanceId}";
            if (!resolveParent(deviceId, out var parentInstanceId, out var locationPath))
                continue;

            if (!groups.TryGetValue(parentInstanceId, out var group))
            {
                // The location path comes from the first instance seen for this parent.
                group = (locationPath, new List<UsbCdcInterface>());
                groups[parentInstanceId] = group;
            }
            group.Interfaces.Add(new UsbCdcInterface(instance.InterfaceIndex, instance.PortName, deviceId));
        }

        return groups.Select(kv => new UsbDeviceInfo(kv.Value.LocationPath, kv.Key, vendorId, productId,
                    new System.Collections.ObjectModel.ReadOnlyCollection<UsbCdcInterface>(
                        kv.Value.Interfaces.OrderBy(i => i.InterfaceIndex).ToList())))
            .OrderBy(d => d.Handle, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool ResolveParent(string instanceId, out string parentInstanceId, out string locationPath) =>
        CfgMgr32.TryGetCompositeParent(instanceId, out parentInstanceId, out locationPath);

    /// <summary>
    /// Has the shape of CfgMgr32.TryGetCompositeParent so tests can pass a stub resolver.
    /// </summary>
    internal delegate bool ParentResolver(string instanceId, out string parentInstanceId, out string locationPath);
}
