using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// SMP transport over USB CDC-ACM.
///
/// Finding the port: the device's CDC-ACM interfaces are those <see cref="UsbPorts.Enumerator"/> lists;
/// on Windows they are discovered through the <c>SYSTEM\CurrentControlSet\Enum\USB</c> registry tree. The registry can also hold stale
/// instances; those don't match the live set of OS COM ports
/// (<see cref="System.IO.Ports.SerialPort.GetPortNames"/>) and are ignored. When several live ports
/// match, the lowest USB <c>MI_n</c> wins and the candidates are named in a debug line.
/// </summary>
public sealed class UsbSmpConnector : ISmpConnector
{
        /// <summary>Default USB vendor id of the device.</summary>
        public const int DefaultVendorId = 0x1915;

        /// <summary>Default USB product id of the device.</summary>
        public const int DefaultProductId = 0x520C;

        /// <summary>How long to wait between polls while looking for the port.</summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>Wait before touching the port, giving the device time to re-enumerate after a reset.</summary>
        private static readonly TimeSpan PostResetSettleDelay = TimeSpan.FromSeconds(5);

        private readonly int _vendorId;
        private readonly int _productId;
        /// <summary>
        /// Null means no fixed port, so ConnectAsync searches the attached devices; a set name skips the
        /// search entirely.
        /// </summary>
        private readonly string? _portName;
        private readonly ILogger _logger;

        /// <summary>A CDC-ACM function interface found in the USB enumeration tree.</summary>
        internal readonly record struct UsbCdcInstance(int InterfaceIndex, string InstanceId, string PortName, string DeviceIdName = "");

    public UsbSmpConnector(int vendorId = DefaultVendorId, int productId = DefaultProductId, ILogger? logger = null, string? portName = null)
    {
        _vendorId = vendorId;
        _productId = productId;
        _portName = portName;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Waits for the device to settle, resolves the port (the configured one, or the first match
    /// found before the scan timeout) and opens the transport on it.
    /// </summary>
    public async Task<ISmpTransport> ConnectAsync(ScanOptions options, CancellationToken cancellationToken = default)
    {
        // The settle delay runs even when a port name is given, so every connect takes at least
        // five seconds.
        await Task.Delay(PostResetSettleDelay, cancellationToken).ConfigureAwait(false);
        var port = _portName ?? await FindPortAsync(options.ScanTimeout, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Using DFU CDC-ACM interface on {Port}.", port);
        return await UsbPorts.OpenSmp(port, _logger, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Polls for a matching live port until <paramref name="timeout"/> runs out; lowest MI_n wins.</summary>
    private async Task<string> FindPortAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The do/while means at least one scan happens even with a zero or negative timeout.
        var deadline = DateTime.UtcNow + timeout;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sorting by interface index puts the preferred port first; a malformed MI_ parses to
            // int.MaxValue and so sorts last.
            var matches = FindMatchingPorts(_vendorId, _productId).OrderBy(p => p.InterfaceIndex).ToList();
            if (matches.Count == 1)
                return matches[0].Port;

            if (matches.Count > 1)
            {
                _logger.LogDebug(
                    "{Count} CDC-ACM ports match VID_{Vid:X4}&PID_{Pid:X4} ({All}); using the lowest interface, {Port} (MI_{Mi:D2}).",
                    matches.Count, _vendorId, _productId,
                    string.Join(", ", matches.Select(p => $"{p.Port}=MI_{p.InterfaceIndex:D2}")),
                    matches[0].Port, matches[0].InterfaceIndex);
                return matches[0].Port;
            }

            // Cancellation during the poll delay surfaces as OperationCanceledException, not
            // SmpException.
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
        while (DateTime.UtcNow < deadline);

        // Reached only after the deadline passes with no live match on any scan.
        throw new SmpException(
            $"No CDC-ACM port found for VID_{_vendorId:X4}&PID_{_productId:X4}. Confirm the device is " +
            "connected by USB (not just the DK's J-Link debug cable) and that it was built with CONFIG_ZALNELIO_USB_DFU.", null);
    }

    /// <summary>Every live USB port that currently matches the product, with its interface index.</summary>
    private static IEnumerable<(int InterfaceIndex, string Port)> FindMatchingPorts(int vendorId, int productId) =>
        AttachedInstances(vendorId, productId).Select(i => (i.InterfaceIndex, i.PortName));

    /// <summary>Number of distinct devices currently attached for the configured VID/PID.</summary>
    public int CountAttachedDevices() => CountDistinctDevices(AttachedInstances(_vendorId, _productId));

    /// <summary>The CDC-ACM interfaces of the product's devices that <see cref="UsbPorts.Enumerator"/> lists, each under its device's id.</summary>
    private static IEnumerable<UsbCdcInstance> AttachedInstances(int vendorId, int productId) =>
        UsbPorts.Enumerator.Enumerate().Where(d => d.VendorId == vendorId && d.ProductId == productId)
            .SelectMany(d => d.Interfaces.Select(i => new UsbCdcInstance(i.InterfaceIndex, d.ParentInstanceId, i.PortName)));

    /// <summary>
    /// Counts the distinct instances that sit on the lowest interface index among the given live
    /// CDC-ACM instances.
    /// </summary>
    internal static int CountDistinctDevices(IEnumerable<UsbCdcInstance> instances)
    {
        // Reuses the caller's list when it already is one, so the sequence is enumerated once for
        // both Min and the count.
        var list = instances as IReadOnlyList<UsbCdcInstance> ?? instances.ToList();
        if (list.Count == 0) return 0;

        // Counting only the lowest interface index gives one entry per physical device, since each
        // device's instance appears once per interface. For example, two devices exposing MI_00
        // and MI_02 give four instances, and counting MI_00 alone yields 2.
        var lowest = list.Min(i => i.InterfaceIndex);
        return list.Where(i => i.InterfaceIndex == lowest)
            .Select(i => i.InstanceId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// CDC-ACM instances in the enumeration tree that are "live": their committed PortName
    /// (<c>...&amp;MI_NN\&lt;instance&gt;\Device Parameters</c>) is among the ports the OS currently lists.
    /// </summary>
    internal static IEnumerable<UsbCdcInstance> EnumerateLiveInstances(int vendorId, int productId)
    {
        // A stale instance's PortName lingers in Device Parameters, but its port name won't be in
        // SerialPort.GetPortNames().
        var live = new HashSet<string>(System.IO.Ports.SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
        // X4 formatting gives four upper-case hex digits, e.g. 0x1915 becomes "1915", matching the
        // registry key spelling.
        var prefix = $@"VID_{vendorId:X4}&PID_{productId:X4}";

        // If the key can't be opened, the result is empty rather than an error.
        using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if (usb is null) yield break;

        foreach (var device in usb.GetSubKeyNames())
        {
            // The prefix match also keeps composite children such as "...&MI_00" for the same
            // VID/PID.
            if (!device.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            using var deviceKey = usb.OpenSubKey(device);
            if (deviceKey is null) continue;

            // Parsed once per device key; every instance under it shares the same interface index.
            var interfaceIndex = ParseInterfaceIndex(device);
            foreach (var instanceId in deviceKey.GetSubKeyNames())
            {
                using var instanceKey = deviceKey.OpenSubKey(instanceId + @"\Device Parameters");
                // Instances with no Device Parameters key, or a missing, non-string or empty
                // PortName, are skipped.
                if (instanceKey?.GetValue("PortName") is not string committed || committed.Length == 0) continue;
                if (!live.Contains(committed)) continue;

                yield return new UsbCdcInstance(interfaceIndex, instanceId, committed, device);
            }
        }
    }

    /// <summary>
    /// Hex <c>MI_XX</c> parsed to its integer value. Missing → interface 0; malformed →
    /// <see cref="int.MaxValue"/> (least preferred).
    /// </summary>
    private static int ParseInterfaceIndex(string deviceIdName)
    {
        var marker = deviceIdName.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
        // A name ending "&MI_" with nothing after it fails TryParse and becomes int.MaxValue, not
        // 0.
        if (marker < 0) return 0; // no MI_ suffix = plain device; treat it as interface 0
        return int.TryParse(deviceIdName.AsSpan(marker + "&MI_".Length), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var idx) ? idx : int.MaxValue;
    }
}
