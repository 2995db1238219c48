using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// How this process reaches the devices' USB ports: which devices are attached, and how each of a
/// device's ports is opened by name. By default the Windows enumeration and System.IO.Ports serial
/// ports; a program's start may put in other implementations before it runs a command.
/// </summary>
public static class UsbPorts
{
    public static IUsbDeviceEnumerator Enumerator { get; set; } = new WindowsUsbDeviceEnumerator();

    /// <summary>The SMP (DFU) port, as a transport.</summary>
    public static Func<string, ILogger, CancellationToken, Task<ISmpTransport>> OpenSmp { get; set; } =
        async (port, logger, ct) => await UsbSmpTransport.CreateAsync(port, logger, ct).ConfigureAwait(false);

    /// <summary>The key's command port, as a byte stream (<see cref="ZALNELIO.Protocol.UsbCommandPort"/>).</summary>
    public static Func<string, Stream> OpenCommand { get; set; } = port =>
    {
        var serial = new SerialPort(port, 115200) { DtrEnable = true, WriteTimeout = 5000 };
        serial.Open();
        return serial.BaseStream;
    };

    /// <summary>The dongle's command port, for its stored log.</summary>
    public static Func<string, ILogPageSource> OpenDongleLog { get; set; } = port => new DongleLogChannel(port);

    /// <summary>The dongle's answer to <c>version</c> on its command port.</summary>
    public static Func<string, DongleVersionReply?> ReadDongleVersion { get; set; } = port => DongleVersionReply.TryRead(port);

    /// <summary>The live log port of a beta image.</summary>
    public static Func<string, ILiveLogPort> OpenLiveLog { get; set; } = SerialLiveLogPort.Open;
}

/// <summary>
/// How this process reaches a device's SMP service over Bluetooth LE. By default the WinRT GATT
/// connector; a program's start may put in another implementation before it runs a command.
/// </summary>
public static class BluetoothPorts
{
    public static Func<ILogger?, ISmpConnector> Connector { get; set; } = logger => new WinRtSmpConnector(logger);
}

/// <summary>Opens the SMP port of one named port straight away, with no search and no settle delay.</summary>
public sealed class UsbDirectSmpConnector(string portName, ILogger? logger = null) : ISmpConnector
{
    private readonly ILogger _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    public Task<ISmpTransport> ConnectAsync(ScanOptions options, CancellationToken cancellationToken = default) =>
        UsbPorts.OpenSmp(portName, _logger, cancellationToken);
}

/// <summary>
/// Finds the device by its <see cref="UsbDeviceInfo.Handle"/>, whatever its product id, and opens its
/// SMP port; so the same device is found again after the swap reset, and after a role change too.
/// </summary>
public sealed class UsbHandleSmpConnector(string handle, ILogger? logger = null) : ISmpConnector
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private readonly ILogger _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>The product id the device had when it was last found.</summary>
    public int? LastSeenProductId { get; private set; }

    public async Task<ISmpTransport> ConnectAsync(ScanOptions options, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + options.ScanTimeout;
        while (true)
        {
            var device = UsbPorts.Enumerator.Enumerate()
                .FirstOrDefault(d => string.Equals(d.Handle, handle, StringComparison.OrdinalIgnoreCase));
            if (device?.SmpPortName is { } port)
            {
                LastSeenProductId = device.ProductId;
                _logger.LogDebug("Device {Handle} is {Identity}; SMP on {Port}.", handle, device.ProductIdentity, port);
                return await UsbPorts.OpenSmp(port, _logger, cancellationToken).ConfigureAwait(false);
            }
            if (DateTime.UtcNow >= deadline)
                throw new SmpException($"Device {handle} did not appear on USB within {options.ScanTimeout.TotalSeconds:0} s.");
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
