// Stands in for: the USB bus on this host, for the library's seams (UsbPorts): the enumeration of
// attached devices, and each of a device's CDC-ACM ports opened by name: the SMP transport, the
// key's command port as a byte stream, the dongle's text port, and the live log port.
// Pseudo-terminals can't stand in (System.IO.Ports' DTR ioctl fails on a pty), so the ports are in-process.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZALNELIO.FwUpdate;

namespace ZalnelioDevice;

public sealed class SimulatedUsb : IUsbDeviceEnumerator
{
    public List<SimulatedDevice> Devices { get; init; } = [];

    /// <summary>A key and a dongle, each running 5.1.0 of its variant, with a few records in its log.</summary>
    public static SimulatedUsb Sample()
    {
        var usb = new SimulatedUsb
        {
            Devices =
            [
                new() { Location = "PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(3)", Serial = "ZK5-000123", Primary = McubootImageBuilder.Firmware("SECKEY", "5.1.0") },
                new() { Location = "PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(4)", Serial = "ZD5-000042", Primary = McubootImageBuilder.Firmware("DONGLE", "5.1.0") },
            ],
        };
        foreach (var d in usb.Devices)
        {
            d.AddLog($"ZALNELIO RESET power-on: running {d.Variant} {d.Version}");
            d.AddLog("ble: advertising started");
            d.AddLog([0x01, 0x00, 0xFE, 0x7F]);
            d.AddLog("ZALNELIO ERR flash: " + string.Join(" ", Enumerable.Range(0, 40).Select(i => $"page{i}=ok")));
        }
        return usb;
    }

    public IReadOnlyList<UsbDeviceInfo> Enumerate() => Devices.Where(d => d.Online).Select(Describe)
        .OrderBy(d => d.Handle, StringComparer.OrdinalIgnoreCase).ToList();

    private UsbDeviceInfo Describe(SimulatedDevice d)
    {
        var parent = $@"USB\VID_1915&PID_{d.ProductId:X4}\{d.Serial}";
        var ports = new List<UsbCdcInterface> { new(0, PortName(d, "smp"), parent + "&MI_00"), new(2, PortName(d, "cmd"), parent + "&MI_02") };
        if (d.BetaImage) ports.Add(new(4, PortName(d, "log"), parent + "&MI_04"));
        return new UsbDeviceInfo(d.Location, parent, 0x1915, d.ProductId, ports);
    }

    /// <summary>Each boot gives the ports new names, as Windows may after a reset.</summary>
    private string PortName(SimulatedDevice d, string role) => $"zal{Devices.IndexOf(d) + 1}-b{d.Boot}-{role}";

    /// <summary>The device behind a port name of its current boot; a stale or unknown name is not there.</summary>
    private (SimulatedDevice Device, int Boot) Find(string port, string role) =>
        Devices.FirstOrDefault(d => d.Online && PortName(d, role) == port) is { } device
            ? (device, device.Boot)
            : throw new FileNotFoundException($"There is no port '{port}'.");

    /// <summary>Puts this bus at the library's seams.</summary>
    public void Install()
    {
        UsbPorts.Enumerator = this;
        UsbPorts.OpenSmp = (port, _, _) =>
        {
            try { var (d, boot) = Find(port, "smp"); return Task.FromResult<ISmpTransport>(new SmpTransport(d, boot)); }
            catch (FileNotFoundException e) { throw new SmpException($"Failed to open {port}: {e.Message}", e); }
        };
        UsbPorts.OpenCommand = port => { var (d, boot) = Find(port, "cmd"); return new CommandStream(d, boot); };
        UsbPorts.OpenDongleLog = port => new DongleLogSource(Find(port, "cmd").Device);
        UsbPorts.ReadDongleVersion = port =>
        {
            try { var (d, _) = Find(port, "cmd"); return d.HandleLine("version").Where(l => l.StartsWith("OK ") && l.Contains("variant=")).Select(l => DongleVersionReply.Parse(l[3..])).FirstOrDefault(); }
            catch (FileNotFoundException) { return null; }
        };
        UsbPorts.OpenLiveLog = port => { var (d, boot) = Find(port, "log"); return new LiveLogPort(d, boot); };
    }

    // ---------- state kept between runs of the launcher ----------

    private sealed record DeviceState(string Location, string Serial, byte[] Primary, bool PrimaryConfirmed, byte[]? Secondary,
        int Boot, List<SimulatedDevice.LogRecord> Log, uint NextSeq);

    public static SimulatedUsb Load(string path)
    {
        if (!File.Exists(path)) return Sample();
        var states = JsonSerializer.Deserialize<List<DeviceState>>(File.ReadAllText(path))!;
        return new SimulatedUsb
        {
            Devices = states.Select(s => new SimulatedDevice
            {
                Location = s.Location, Serial = s.Serial, Primary = s.Primary, PrimaryConfirmed = s.PrimaryConfirmed,
                Secondary = s.Secondary, Boot = s.Boot, Log = s.Log, NextSeq = s.NextSeq,
            }).ToList(),
        };
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(Devices.Select(d =>
        new DeviceState(d.Location, d.Serial, d.Primary, d.PrimaryConfirmed, d.Secondary, d.Boot, d.Log, d.NextSeq))));

    // ---------- the ports ----------

    /// <summary>The SMP port (or a Bluetooth link's SMP characteristic): each frame written is answered as one notification; gone once the device resets.</summary>
    public sealed class SmpTransport(SimulatedDevice device, int boot) : ISmpTransport
    {
        public event EventHandler<ReadOnlyMemory<byte>>? NotificationReceived;
        public int MaxWriteSize => 1230;

        public Task SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
        {
            if (!device.Online || device.Boot != boot) throw new SmpException("USB write failed: the port is closed.");
            var reply = device.HandleSmp(frame.ToArray());
            _ = Task.Run(() => NotificationReceived?.Invoke(this, reply), CancellationToken.None);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>The key's command port as a byte stream: a whole request written is answered with one reply to read.</summary>
    private sealed class CommandStream(SimulatedDevice device, int boot) : Stream
    {
        private readonly List<byte> _request = [];
        private readonly System.Collections.Concurrent.BlockingCollection<byte> _reply = [];

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override bool CanTimeout => true;
        public override int ReadTimeout { get; set; } = Timeout.Infinite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!device.Online || device.Boot != boot) throw new IOException("The port is closed.");
            _request.AddRange(buffer.AsSpan(offset, count).ToArray());
            if (_request.Count < 3 || _request.Count < 3 + (_request[1] | _request[2] << 8)) return;
            // A key that is not one (a dongle's port) never answers the binary protocol.
            if (device.Variant != "SECKEY") { _request.Clear(); return; }
            var (status, data) = device.HandleCommand(_request[0], _request.Skip(3).ToArray());
            _request.Clear();
            foreach (var b in new[] { status, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data)) _reply.Add(b);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_reply.TryTake(out var first, ReadTimeout)) throw new TimeoutException("The key did not answer.");
            buffer[offset] = first;
            int n = 1;
            while (n < count && _reply.TryTake(out var b)) buffer[offset + n++] = b;
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>The dongle's log over its text port: the reply line read as DongleLogChannel reads it.</summary>
    private sealed class DongleLogSource(SimulatedDevice device) : ILogPageSource
    {
        public LogPageReply TryGetLogPage(uint startSeq, ushort startOffset) =>
            device.HandleLine($"log {startSeq} {startOffset}").Select(DongleLogChannel.ParseReply).FirstOrDefault(r => r is not null)
            ?? new LogPageReply(LogPageOutcome.NoAnswer, null, null);

        public void Dispose() { }
    }

    /// <summary>The live log port: the lines the running firmware prints, as they come; dead once the device resets.</summary>
    private sealed class LiveLogPort(SimulatedDevice device, int boot) : ILiveLogPort
    {
        private int _next;

        public bool IsAlive => device.Online && device.Boot == boot;

        public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            while (IsAlive)
            {
                var due = device.BootedAt + TimeSpan.FromSeconds(_next) - DateTime.UtcNow;
                if (due <= TimeSpan.Zero)
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(device.LiveLine(_next, DateTime.UtcNow - device.BootedAt));
                    _next++;
                    bytes.CopyTo(buffer);
                    return bytes.Length;
                }
                await Task.Delay(due < TimeSpan.FromMilliseconds(100) ? due : TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
            }
            return 0;
        }

        public void Dispose() { }
    }
}
